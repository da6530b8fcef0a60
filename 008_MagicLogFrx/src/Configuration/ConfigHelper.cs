using System.Collections.Generic;
using System.Configuration;
namespace MagicLogFrx.Configuration
{
    public class ConfigHelper
    {
        /// <summary>
        /// Returns null when the "folderSection" section or its collection is absent, and an empty
        /// list when every entry lacks a name, so callers must handle both.
        /// </summary>
        public static List<MagicLogFrx.Configuration.FolderElement> GetFolderList()
        {
            List<MagicLogFrx.Configuration.FolderElement> list = null;
            MagicLogFrx.Configuration.FolderSection folderSection = null;
            folderSection = (MagicLogFrx.Configuration.FolderSection)ConfigurationManager.GetSection("folderSection");
            if (folderSection != null && folderSection.Elements != null)
            {
                list = new List<MagicLogFrx.Configuration.FolderElement>();
                 
                foreach (MagicLogFrx.Configuration.FolderElement elem in folderSection.Elements)
                {
                    // Entries with a null or empty Name are skipped rather than rejected.
                    if (elem.Name != null && elem.Name != "")
                    {
                        list.Add(elem);
                    }
                }
            }
            return list;
        }
    }
}
