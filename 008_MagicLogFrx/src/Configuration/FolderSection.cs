using System.Configuration;
namespace MagicLogFrx.Configuration
{
    /// <summary>
    /// Read through the "folderSection" name; entries use add, clear and remove tags inside an
    /// "elements" block.
    /// </summary>
    public class FolderSection : ConfigurationSection
    {
        private MagicLogFrx.Configuration.FolderElement element;
        public FolderSection()
            : base()
        {
            this.element = new MagicLogFrx.Configuration.FolderElement();
        }
        [ConfigurationPropertyAttribute("elements", IsDefaultCollection = false), ConfigurationCollection(typeof(MagicLogFrx.Configuration.FolderElementCollection), AddItemName="add", ClearItemsName="clear", RemoveItemName="remove")]
        public MagicLogFrx.Configuration.FolderElementCollection Elements
        {
            get
            {
                // The configuration system builds and fills this collection from the file.
                return (MagicLogFrx.Configuration.FolderElementCollection)base["elements"];
            }
        }
    }
}
