/*
 * Collects the entries of the default configuration's "folderSection" that have a non-empty Name.
 * It returns null when the section or its collection is missing, and an empty list when entries
 * exist but none has a name.
 */
using System.Collections.Generic;
using System.Configuration;
namespace MagicLogFrx.Configuration
{
    public class ConfigHelper
    {
        public static List<FolderElement> GetFolderList()
        {
            List<FolderElement> list = null;
            FolderSection folderSection = (FolderSection)ConfigurationManager.GetSection("folderSection");
            if (folderSection != null && folderSection.Elements != null)
            {
                list = new List<FolderElement>();
                 
                foreach (FolderElement elem in folderSection.Elements)
                {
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
