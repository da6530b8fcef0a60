/*
 * Base for readers that present a log file as a sequence of FileLineItem. Progress for each file
 * lives in a LogFileStateItem that the constructor loads from the database and UpdateDb writes
 * back. Create chooses the concrete reader from the format, or from an explicit assembly-qualified
 * type name, and builds it by reflection.
 */
using System;
using System.Collections.Generic;
using BelraLia.Logging.Extended;
using MagicLogFrx.Data;
using System.Diagnostics;
using MagicLogFrx.Configuration;

namespace MagicLogFrx.ContextReaders
{
    public abstract class NContextReader:
        IEnumerable<FileLineItem>, System.Collections.IEnumerable, IDisposable
    {
        protected string _file;
        protected string _lineEndsWith = String.Empty;
        protected FileFormatEnum _fileFormat;
        protected LogFileStateItem _fileContextLine;
        public NContextReader(string file, string fileName, string LineEndsWith, FileFormatEnum fileFormat)
        {
            this._file = file;
            this._fileFormat = fileFormat;
            // The state is loaded before Initialize runs, so subclasses can use it there;
            // Initialize is called before the derived constructor body runs, though derived field
            // initializers have already run.
            this._fileContextLine = DBLogFileStateOperations.GetDataByFileName(this._file);
            this._fileContextLine.FileName = this._file;
            this._lineEndsWith = LineEndsWith;
            Initialize();

        }
        public abstract void Initialize();

       public abstract IEnumerator<FileLineItem> GetEnumerator();
 
        public abstract void UpdatePosition();

        /// <summary>
        /// The non-generic enumerator simply forwards to the typed one.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public void Dispose()
        {
       
        }


           public static NContextReader Create(string file, string fileName, string LineEndsWith, FileFormatEnum fileFormat, string fileFormatType = null)
        {

            string fullyQualifiedName = fileFormatType;
            // An explicit type name always wins; otherwise every format other than EVTX and XEL
            // maps to the text reader.
            if(String.IsNullOrEmpty(fullyQualifiedName))
            {
                
            switch (fileFormat)
            {
                case FileFormatEnum.EVTX:
                    fullyQualifiedName = "MagicLogFrx.ContextReaders.NContextEvtReaderImpl, MagicLogFrx, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";
                    break;
                case FileFormatEnum.XEL:
                    fullyQualifiedName = "MagicLogFrx.ContextReaders.NContextXelReaderImpl, MagicLogFrx, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";
                    break;
                default:
                    fullyQualifiedName = "MagicLogFrx.ContextReaders.NContextTextReaderImpl2, MagicLogFrx, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";
                    break;
            }
            }
            NContextReader cr = null;
            if (!String.IsNullOrEmpty(fullyQualifiedName))
            {
                object[] arg = {file,  fileName, LineEndsWith, fileFormat };
                // Reflection needs a constructor taking (string, string, string, FileFormatEnum)
                // in this order, matching arg.
                cr = (NContextReader)Activator.CreateInstance(Type.GetType(fullyQualifiedName), arg);

               
            }
            return  cr;
        }
        public void UpdateDb()
        {
            // This persists the position and the Continue flag accumulated during reading.
            DBLogFileStateOperations.UpdateByFileId(_fileContextLine);
            ExtendedLogger.Write(string.Format("Update LogFileStateItem: {0}", _fileContextLine.ToString()), EventLogEntryType.Information);
        }

        /// <summary>
        /// Continue lives in the shared state item, so UpdateDb persists it.
        /// </summary>
        public bool Continue
        {
            get { return this._fileContextLine.Continue; }
            set { this._fileContextLine.Continue = value; }
        }
    }
}
