/*
 * Appends messages to log files kept in a folder beside the executing assembly, or in the folder
 * named by the PrivateFolder app setting. Each WriteData call builds a file name from the host
 * name, the managed thread id and the current date, then opens the file in append mode, writes one
 * line and closes it, so no handle is kept between calls.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;

namespace LogProxyServer.DAL
{
    internal class FileStore
    {
        static string _basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\data\";
        [ThreadStatic]
        static string _dataFileName;

        private FileStore()
        { }

        public static string GetFileCachePath()
        {
            // GetDirectoryName on a path that ends in a separator returns the same path without
            // that separator, so the default is the private folder under data.
            string privateFolderPath = Path.GetDirectoryName(_basePath + @"\private\");
            // A configured PrivateFolder replaces the default completely.
            if (ConfigurationManager.AppSettings["PrivateFolder"] != null)
            {
                privateFolderPath = ConfigurationManager.AppSettings["PrivateFolder"];
            }
            return privateFolderPath;
        }

        public static void WriteData(string message)
        {
            string privateFolderPath = GetFileCachePath();

            if (!Directory.Exists(privateFolderPath))
            {
                Directory.CreateDirectory(privateFolderPath);
            }

            string hostName = System.Environment.MachineName;
            // One file per host, thread and day, for example HOST_12_20240101.log, so concurrent
            // workers append to different files. _dataFileName is static with one value per
            // thread.
            _dataFileName = string.Format(@"{0}\{1}_{2}_{3}.log", privateFolderPath, hostName, Thread.CurrentThread.ManagedThreadId, DateTime.Now.ToString("yyyyMMdd"));

            // FileShare.ReadWrite lets other handles read and write the same file while this
            // append is in progress.
            FileStream fs = new FileStream(_dataFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            StreamWriter sw = new StreamWriter(fs);

            try
            {
                sw.WriteLine(message);
            }
            finally
            {
                if (sw != null)
                {
                    // Disposing the writer flushes the buffered line to the file.
                    sw.Dispose();
                }
            }
            fs.Close();
        }
    }
}
