/*
 * Reads the file system's internal index number for a path by opening the file read-only and
 * passing its handle to the native NtQueryInformationFile with FileInternalInformation. A missing
 * file, a failed query or any caught exception yields 0, and exceptions are logged rather than
 * rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using BelraLia.Logging.Extended;
using UniqueFileIdMagicLogFrx.WinAPI;
using NativeMethods = UniqueFileIdMagicLogFrx.WinAPI.NativeMethods;

namespace MagicLogFrx.Utils.Disk
{
    public class LowLevelFileOperations
    {
        #region public Methods

        /// <summary>
        /// Callers cannot tell a missing file from a failed query, since both give 0.
        /// </summary>
        internal static ulong GetFileUniqueID(string filePath)
        {
            // A file deleted after this check makes Open throw, and the catch below turns that
            // into 0 as well.
            if (!File.Exists(filePath))
            {
                return 0;
            }

            NativeMethods.IO_STATUS_BLOCK statusBlock = new NativeMethods.IO_STATUS_BLOCK();
            NativeMethods._FILE_INTERNAL_INFORMATION info = new NativeMethods._FILE_INTERNAL_INFORMATION();
            // Declared outside the try so that finally can tell whether a buffer was ever
            // allocated.
            IntPtr infoPtr = IntPtr.Zero;
            try
            {
                FileInfo fi = new FileInfo(filePath);
                // FileShare.ReadWrite lets the open succeed while other handles are reading or
                // writing the file. The handle must stay open until the native call returns.
                using (var fs = fi.Open(FileMode.Open,
                                        FileAccess.Read,
                                        FileShare.ReadWrite))
                {
                    // The buffer size comes from the marshaled struct layout, and the same size is
                    // passed to the native call.
                    int infoSize = Marshal.SizeOf(info);
                    infoPtr = Marshal.AllocHGlobal(infoSize);
                    // Copy the native buffer into the managed struct here, because finally frees
                    // it; a failed query (a status other than 0) leaves the default id 0.
                    if (NativeMethods.NtQueryInformationFile(fs.SafeFileHandle.DangerousGetHandle(),
                                                         ref statusBlock, infoPtr, (uint)infoSize,
                                                         NativeMethods.FILE_INFORMATION_CLASS.FileInternalInformation) == 0)
                    info =
                        (NativeMethods._FILE_INTERNAL_INFORMATION)
                        Marshal.PtrToStructure(infoPtr, typeof(NativeMethods._FILE_INTERNAL_INFORMATION));
                }
            }
            catch (Exception ex)
            {
                // Message, source and stack trace go out as three separate error entries, and the
                // exception is not rethrown.
                ExtendedLogger.Write(string.Format("Error: Message: {0}", ex.Message), EventLogEntryType.Error);
                ExtendedLogger.Write(string.Format("Error: Source: {0}", ex.Source), EventLogEntryType.Error);
                ExtendedLogger.Write(string.Format("Error: StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
            }
            finally
            {
                // Zero here means the allocation never happened, for example because the open
                // failed first.
                if (infoPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(infoPtr);
                }
            }
            // After a failure, info is still the default-constructed struct, so 0 comes back, as
            // for a missing file.
            return info.IndexNumber;
        }
        #endregion public Methods
    }
}
