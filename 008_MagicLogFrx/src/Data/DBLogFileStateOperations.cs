/*
 * Static shortcuts over DataOperationsDb for the saved read state of each log file. Each call
 * builds a new DataOperationsDb, which sets the shared connection string again and opens its own
 * connection, then passes the arguments on unchanged. LogFileStateItem holds one stored row: file
 * id, name, read position, continue flag and last processed time.
 */
using System;

namespace MagicLogFrx.Data
{
    public class DBLogFileStateOperations
    {
        public DBLogFileStateOperations()
        {
        }

        public static void Insert(string fileId, string fileName, long position, bool fileContinue)
        {
            new DataOperationsDb().Insert(fileId, fileName, position, fileContinue);
        }

        /// <summary>
        /// This updates the row for fileId; when no row matches, the database layer inserts one
        /// instead.
        /// </summary>
        public static void UpdateByFileId(string fileId, string fileName, long position, bool fileContinue)
        {
            new DataOperationsDb().UpdateByFileId(fileId, fileName, position, fileContinue);
        }

        public static void UpdateByFileId(LogFileStateItem logFileStateItem)
        {
            new DataOperationsDb().UpdateByFileId(logFileStateItem.FileId, logFileStateItem.FileName, logFileStateItem.Position, logFileStateItem.Continue);
        }

        public static int DeleteAll()
        {
            return new DataOperationsDb().DeleteAll();
        }

        public static int DeleteByFileId(string fileId)
        {
            return new DataOperationsDb().DeleteByFileId(fileId);
        }

        /// <summary>
        /// The name is turned into a file id first; when no id can be found, nothing is deleted and
        /// 0 comes back.
        /// </summary>
        public static int DeleteByFileName(string fileName)
        {
            return new DataOperationsDb().DeleteByFileName(fileName);
        }

        public static LogFileStateItem GetDataByFileId(string fileId)
        {
            return new DataOperationsDb().GetDataByFileId(fileId);
        }

        public static LogFileStateItem GetDataByFileName(string fileName)
        {
            return new DataOperationsDb().GetDataByFileName(fileName);
        }
    }

    public class LogFileStateItem
    {
        /// <summary>
        /// These defaults describe a file never seen before: empty id and name, position 0, and
        /// DateTime.MinValue as the last processed time. GetDataByFileName returns such an item,
        /// with only FileId set, when no row exists.
        /// </summary>
        public string FileId = string.Empty;
        public string FileName = string.Empty;
        public long Position = 0;
        public bool Continue;
        public DateTime LastTimeProcessed = DateTime.MinValue;

        public override string ToString()
        {
            return string.Format("FileId: {0} | FileName: {1} | Position: {2} | Continue: {3} | LastTimeProcessed: {4}", FileId, FileName, Position, Continue, LastTimeProcessed);
        }
    }
}
