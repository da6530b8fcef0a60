/*
 * Declares ntdll's NtQueryInformationFile and the structures it fills for FileInternalInformation
 * (class 6). Given an open handle, a buffer the size of the struct and that size, the call writes
 * the file's 64-bit index number and returns an NTSTATUS, 0 on success.
 */
using System;
using System.Runtime.InteropServices;

namespace UniqueFileIdMagicLogFrx.WinAPI
{
    /// <summary>
    /// NtQueryInformationFile of ntdll.dll, which gives a file's unique id (its index number).
    /// </summary>
    internal static class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct IO_STATUS_BLOCK
        {
            public IntPtr Status;
            public UIntPtr Information;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct _FILE_INTERNAL_INFORMATION
        {
            public ulong IndexNumber;
        }

        public enum FILE_INFORMATION_CLASS
        {
            FileInternalInformation = 6
        }

        [DllImport("ntdll.dll", SetLastError = true)]
        public static extern uint NtQueryInformationFile(IntPtr fileHandle, ref IO_STATUS_BLOCK ioStatusBlock,
            IntPtr fileInformation, uint length, FILE_INFORMATION_CLASS fileInformationClass);
    }
}
