/*
 * Reads the folderSection configuration section and returns its elements, skipping any whose Name
 * is null or empty.
 */
using System.Configuration;
using System.Collections.Generic;

namespace SysLogSendFilesDortalix.Configuration
{
	public class ConfigHelper
	{
		public static List<CustomElement> GetFolderList()
		{
			// Stays null when the section or its collection is absent, so callers get null rather
			// than an empty list.
			List<CustomElement> flist = null;
			//Reading config section
			FolderSection section = (FolderSection)ConfigurationManager.GetSection("folderSection");

			if (section != null && section.Elements != null)
			{
				flist = new List<CustomElement>();

				foreach (CustomElement element in section.Elements)
				{
					if (element.Name == null || element.Name == "")
						continue;

					flist.Add(element);
				}
			}

			return flist;
		}
	}
}
