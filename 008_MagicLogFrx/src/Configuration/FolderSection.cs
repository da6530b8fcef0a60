/*
 * Defines the "folderSection" configuration section, whose "elements" collection holds
 * FolderElement entries edited with add, clear and remove tags; Settings and ConfigHelper cast
 * GetSection results to this type.
 */
using System.Configuration;
namespace MagicLogFrx.Configuration
{
    public class FolderSection : ConfigurationSection
    {
        private FolderElement element;
        public FolderSection()
            : base()
        {
            this.element = new FolderElement();
        }
        [ConfigurationPropertyAttribute("elements", IsDefaultCollection = false), ConfigurationCollection(typeof(FolderElementCollection), AddItemName="add", ClearItemsName="clear", RemoveItemName="remove")]
        public FolderElementCollection Elements
        {
            get
            {
                return (FolderElementCollection)base["elements"];
            }
        }
    }
}
