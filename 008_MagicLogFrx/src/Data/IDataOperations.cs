using System.Collections.Generic;

namespace MagicLogFrx.Data
{
    /// <summary>
    /// The stored reading state of log files: one row per file id in the files table.
    /// </summary>
    public interface IDataOperations
    {
        void Insert(string fileId, string fileName, long position, bool fileContinue);
        void UpdateByFileId(string fileId, string fileName, long position, bool fileContinue);
        void UpdateByFileId(LogFileStateItem logFileStateItem);
        int DeleteAll();
        int DeleteByFileId(string fileId);
        int DeleteByFileName(string fileName);
        LogFileStateItem GetDataByFileId(string fileId);
        LogFileStateItem GetDataByFileName(string fileName);
        List<LogFileStateItem> GetAll();
        void RestoreDatabaseFromResource(bool overwrite);
    }
}
