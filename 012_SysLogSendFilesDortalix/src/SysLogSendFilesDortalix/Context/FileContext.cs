/*
 * Keeps per-file processing state (name, read position, last processing time, continue flag) and
 * stores it as XML in a sidecar file. The constructor sets defaults. LoadContext replaces them
 * only when the sidecar exists, SaveContext writes the current state, and DeleteContext removes
 * the sidecar.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using CYRINO.Common;
using CYRINO.Common.XML;

namespace SysLogSendFilesDortalix.Context
{
	public class FileItem
	{
		[XmlAttribute]
		public string FileName;
		[XmlAttribute]
		public Int64 Position;
		[XmlAttribute]
		public DateTime LastTimeProcessed;
		[XmlAttribute]
		public bool Continue;
	}

	public class FileContext
	{
		string _fileContext;
		public FileItem Context;

		public FileContext(string file)
		{
			// The sidecar path appends .cfx, so app.log maps to app.log.cfx.
			_fileContext = string.Format("{0}.cfx", file);
			Context = new FileItem();
			Context.Continue = true;
			Context.FileName = file;
		}

		public void LoadContext()
		{
			// Read from .cfx file if exist
			if (File.Exists(_fileContext))
				Context = ObjectXMLSerializer<FileItem>.Load(_fileContext);
		}

		public void SaveContext()
		{
			if (Context != null)
			{
				// Save to .cfx file
				ObjectXMLSerializer<FileItem>.Save(Context, _fileContext);
			}
		}

		public void DeleteContext()
		{
			if (File.Exists(_fileContext))
				File.Delete(_fileContext);
		}
	}
}
