/*
 * Keeps one row per log file in the SQLite table files, keyed by a string file id. The by-name
 * methods turn a path into that id through LowLevelFileOperations.GetFileUniqueID. Each public
 * call opens and closes its own connection, using the static connection string that the
 * constructor sets. RestoreDatabaseFromResource puts the embedded database file in place when none
 * exists, or when overwrite is asked for. The queries expect the files table to have five columns
 * in the order id, name, position, continue, processed time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using MagicLogFrx.Utils.Disk;

namespace MagicLogFrx.Data
{
    public class DataOperationsDb : IDataOperations
    {
        /// <summary>
        /// This is static, yet every constructor rewrites it; since the path is computed the same
        /// way each time, the value stays the same.
        /// </summary>
        private static string _connectionString = "";

        /// <summary>
        /// Values are inserted by position, so the table's column order must be fileid, filename,
        /// position, continue, lasttimeprocessed. ReadItem reads them by index in that same order.
        /// SQLite's datetime() stores the current UTC time as text.
        /// </summary>
        private static string insertQuery = "INSERT INTO files VALUES (@fileId, @fileName, @position, @continue, datetime());";
        private static string updateQuery = "UPDATE files SET FileName=@fileName, position=@position, continue=@continue, lasttimeprocessed = datetime() WHERE fileid = @fileId;";
        private static string deleteQuery = "DELETE FROM files WHERE fileid = @fileId;";
        private static string deleteAllQuery = "DELETE FROM files;";
        private static string selectQuery = "SELECT * FROM files WHERE fileid = @fileId;";
        private static string selectAllQuery = "SELECT * FROM files;";

        public DataOperationsDb()
        {
            _connectionString = string.Format("Data Source={0};New=False;", GetDatabasePath());
        }

        #region Public methods
        public void Insert(string fileId, string fileName, long position, bool fileContinue)
        {

            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

#pragma warning disable IDE0017 // Simplify object initialization
                SQLiteCommand cmd = new SQLiteCommand(conn);
#pragma warning restore IDE0017 // Simplify object initialization
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = insertQuery;
                // Null becomes the empty string, so a null id is stored and looked up under the
                // empty key. Position and flag are stored as text: for example, 1024 becomes
                // "1024" and true becomes "True", and ReadItem parses them back.
                cmd.Parameters.AddWithValue("@fileId", fileId ?? string.Empty);
                cmd.Parameters.AddWithValue("@fileName", fileName ?? string.Empty);
                cmd.Parameters.AddWithValue("@position", position.ToString());
                cmd.Parameters.AddWithValue("@continue", fileContinue.ToString());

                cmd.ExecuteNonQuery();
            }

        }

        /// <summary>
        /// This is an upsert: it tries an UPDATE first and inserts only when no row matched. The
        /// first connection is closed before Insert opens its own.
        /// </summary>
        public void UpdateByFileId(string fileId, string fileName, long position, bool fileContinue)
        {
            bool needToInsert = false;

            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                SQLiteCommand cmd = new SQLiteCommand(conn);
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = updateQuery;
                cmd.Parameters.AddWithValue("@fileName", fileName ?? string.Empty);
                cmd.Parameters.AddWithValue("@position", position.ToString());
                cmd.Parameters.AddWithValue("@continue", fileContinue.ToString());
                cmd.Parameters.AddWithValue("@fileId", fileId ?? string.Empty);

                int rowsAffected = cmd.ExecuteNonQuery();
                // Zero rows means no row exists yet for this id. For example, the first save of a
                // file at position 500 runs the UPDATE, matches nothing, and then inserts (id,
                // name, "500", "True").
                needToInsert = rowsAffected == 0;
            }

            if (needToInsert)
            {
                Insert(fileId, fileName, position, fileContinue);
            }
        }

        public void UpdateByFileId(LogFileStateItem logFileStateItem)
        {
            UpdateByFileId(logFileStateItem.FileId, logFileStateItem.FileName, logFileStateItem.Position, logFileStateItem.Continue);
        }

        public int DeleteAll()
        {
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                var cmd = new SQLiteCommand(conn);
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = deleteAllQuery;

                // This is the number of rows removed; an empty table gives 0.
                int rowsAffected = cmd.ExecuteNonQuery();
                return rowsAffected;
            }
        }

        public int DeleteByFileId(string fileId)
        {
            int totalRowsAffected = 0;
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

#pragma warning disable IDE0017 // Simplify object initialization
                var cmd = new SQLiteCommand(conn);
#pragma warning restore IDE0017 // Simplify object initialization
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = deleteQuery;
                cmd.Parameters.AddWithValue("@fileId", fileId ?? string.Empty);
                totalRowsAffected = cmd.ExecuteNonQuery();
            }

            return totalRowsAffected;
        }

        public int DeleteByFileName(string fileName)
        {
            int totalRowsAffected = 0;
            var fileId = LowLevelFileOperations.GetFileUniqueID(fileName);

            // An id of 0 or less counts as unresolved, so nothing is deleted and the method
            // returns 0.
            if (fileId > 0)
            {
                totalRowsAffected = DeleteByFileId(fileId.ToString());
            }

            return totalRowsAffected;
        }

        public LogFileStateItem GetDataByFileId(string fileId)
        {
            LogFileStateItem fileStateItem = null;
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                SQLiteCommand cmd = new SQLiteCommand(conn);
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = selectQuery;
                cmd.Parameters.AddWithValue("@fileId", fileId ?? string.Empty);

                // The reader is closed here: left open, it keeps the database locked, so that
                // every later write fails.
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    // Only the first matching row is used; when there is none, the result stays
                    // null.
                    if (r.Read())
                    {
                        fileStateItem = ReadItem(r);
                    }
                }
            }
            return fileStateItem;
        }

        /// <summary>
        /// Every row of the files table, for example to find the rows of files that are gone.
        /// </summary>
        public List<LogFileStateItem> GetAll()
        {
            var fileStateItems = new List<LogFileStateItem>();
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                SQLiteCommand cmd = new SQLiteCommand(conn);
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = selectAllQuery;

                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        fileStateItems.Add(ReadItem(r));
                    }
                }
            }
            return fileStateItems;
        }

        /// <summary>
        /// Unlike DeleteByFileName, this does not check the id: whatever GetFileUniqueID returns, 0
        /// included, is looked up. When no row matches, a new item with only FileId set comes back,
        /// so callers never get null and start reading at position 0.
        /// </summary>
        public LogFileStateItem GetDataByFileName(string fileName)
        {
            LogFileStateItem fileStateItem = null;
            var fileId = LowLevelFileOperations.GetFileUniqueID(fileName);

            fileStateItem = GetDataByFileId(fileId.ToString());

            if (fileStateItem == null)
            {
                fileStateItem = new LogFileStateItem();
                fileStateItem.FileId = fileId.ToString();
            }
            return fileStateItem;
        }

        /// <summary>
        /// Copies the embedded resource MagicLogFrx.Data.data.db to the database path. When
        /// overwrite is false, an existing file is kept; when true, the file is replaced. If the
        /// resource is not found, nothing is written and no error is raised.
        /// </summary>
        public void RestoreDatabaseFromResource(bool overwrite)
        {
            var dataBasePath = GetDatabasePath();

            if (File.Exists(dataBasePath) && !overwrite)
            {
                return;
            }

            using (var ins = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("{0}.{1}", "MagicLogFrx.Data", "data.db")))
            {
                if (ins != null)
                {
                    byte[] data = new byte[ins.Length];
                    // The whole resource is read with a single Read call into a buffer sized by
                    // the stream's Length.
                    ins.Read(data, 0, data.Length);

                    // The folder chain under common application data may not exist on a fresh
                    // machine, so it is created before the file is opened.
                    if (!Directory.Exists(Path.GetDirectoryName(dataBasePath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dataBasePath));
                    }

                    // FileMode.Create truncates an existing file, so an overwrite leaves no
                    // trailing bytes from the old database.
                    using (BinaryWriter bw = new BinaryWriter(File.Open(dataBasePath, FileMode.Create)))
                    {
                        bw.Write(data);
                        BelraLia.Logging.Extended.ExtendedLogger.Write(string.Format("DataOperationsDB: Database restored to {0}", dataBasePath), System.Diagnostics.EventLogEntryType.Information);
                    }

                }
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Reads by column index: 0 id, 1 name, 2 position, 3 continue, 4 time. A position that
        /// does not parse becomes 0, but a continue value other than true/false text makes
        /// bool.Parse throw.
        /// </summary>
        private static LogFileStateItem ReadItem(SQLiteDataReader r)
        {
            var fileStateItem = new LogFileStateItem();
            fileStateItem.FileId = r.GetString(0);
            fileStateItem.FileName = r.GetString(1);
            long position = 0;
            long.TryParse(r.GetString(2), out position);
            fileStateItem.Position = position;
            fileStateItem.Continue = bool.Parse(r.GetString(3));
            fileStateItem.LastTimeProcessed = r.GetDateTime(4);
            return fileStateItem;
        }

        private string GetDatabasePath()
        {
            // The database sits under the machine-wide common application data folder, which all
            // users share, and the path is joined with backslash separators.
            var commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return string.Format("{0}\\{1}\\{2}\\{3}", commonAppDataPath, "fabrikam", "MagicLog", "data.db");
        }
        #endregion
    }
}
