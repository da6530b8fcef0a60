/*
 * Describes one folder entry of the sending configuration. CustomeElementCollection creates a
 * CustomElement for each add entry of the section and keys it by name. Each property reads or
 * writes its attribute through the element's indexer and uses its declared DefaultValue when the
 * attribute is left out. Besides the folder and the file pattern, an entry holds a tag, facility,
 * port, server name, a secure flag and an isCache flag.
 */
using System.Configuration;

namespace SysLogSendFilesDortalix.Configuration
{
    /// <summary>
    /// One folder whose files are sent: an "add" entry of the folderSection, keyed by Name.
    /// </summary>
    public class CustomElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsKey = true)]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        [ConfigurationProperty("folderPath")]
        public string FolderPath
        {
            get { return (string)this["folderPath"]; }
            set { this["folderPath"] = value; }
        }

        [ConfigurationProperty("filePattern", DefaultValue = "*.log")]
        public string FilePattern
        {
            get { return (string)this["filePattern"]; }
            set { this["filePattern"] = value; }
        }

        [ConfigurationProperty("senderTag")]
        public string SenderTag
        {
            get { return (string)this["senderTag"]; }
            set { this["senderTag"] = value; }
        }

        [ConfigurationProperty("facility")]
        public string Facility
        {
            get { return (string)this["facility"]; }
            set { this["facility"] = value; }
        }

        /// <summary>
        /// Kept as text rather than a number, so a value such as abc passes when the section is
        /// read.
        /// </summary>
        [ConfigurationProperty("port")]
        public string Port
        {
            get { return (string)this["port"]; }
            set { this["port"] = value; }
        }

        [ConfigurationProperty("belraLiaServer")]
        public string BelraLiaServer
        {
            get { return (string)this["belraLiaServer"]; }
            set { this["belraLiaServer"] = value; }
        }

        [ConfigurationProperty("sendingSecure", DefaultValue = false)]
        public bool SendingSecure
        {
            get { return (bool)this["sendingSecure"]; }
            set { this["sendingSecure"] = value; }
        }

        [ConfigurationProperty("isCache", DefaultValue = false)]
        public bool IsCache
        {
            get { return (bool)this["isCache"]; }
            set { this["isCache"] = value; }
        }
    }

    public class CustomeElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new CustomElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // Entries are keyed by the name attribute, so two add entries with the same name are
            // not both kept.
            return ((CustomElement)element).Name;
        }
    }
}
