/*
 * Configuration section type that ConfigHelper reads, exposing a collection managed with add,
 * clear and remove entries.
 */
using System.Configuration;


namespace SysLogSendFilesDortalix.Configuration
{
	public class FolderSection : ConfigurationSection
	{
		private CustomElement element;

		public FolderSection()
		{
			element = new CustomElement();
		}

		/// <summary>
		/// The collection is read through the base indexer, so the configuration system fills it
		/// from the config file.
		/// </summary>
		[ConfigurationProperty("elements", IsDefaultCollection = false)]
		[ConfigurationCollection(typeof(CustomeElementCollection), AddItemName = "add",
			ClearItemsName = "clear", RemoveItemName = "remove")]
		public CustomeElementCollection Elements
		{
			get
			{
				return (CustomeElementCollection)base["elements"];
			}
		}
	}

}
