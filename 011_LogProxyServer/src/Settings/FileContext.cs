/*
 * Holds one FileItem record (file name, position, last-processed time and continue flag) for a
 * given file and loads, saves or deletes it as XML in a companion file named after that file.
 */
using System;
using System.IO;

using System.Xml.Serialization;
using CYRINO.Common.XML;

namespace LogProxyServer.Settings
{
    public class FileItem
    {
        [XmlAttribute]
        public string FileName;

        [XmlAttribute]
        public long Position;

        [XmlAttribute]
        public DateTime LastTimeProcessed;

        [XmlAttribute]
        public bool Continue;
    }

    public class FileContext
    {
        private string _fileContext = "";
        public FileItem Context;
  
        public FileContext(string file) 
        {
            // For the file "app.log" the context file is "app.log.cfx", in the same directory.
            _fileContext = String.Format("{0}.cfx", file);
            Context = new FileItem();
        }

        public void LoadContext()
        {
            // With no context file, Context keeps the empty FileItem from the constructor.
            if (File.Exists(_fileContext))
            {
                Context = ObjectXMLSerializer<FileItem>.Load(_fileContext);
            }
        }

        public void SaveContext()
        {
            if (Context != null)
            {
                ObjectXMLSerializer<FileItem>.Save(Context, _fileContext);
            }
        }

        public void DeleteContext()
        {
            if (File.Exists(_fileContext))
            {
                File.Delete(_fileContext);
            }
        }
    }

}
