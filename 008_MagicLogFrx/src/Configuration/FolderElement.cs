/*
 * Describes one folder entry of the folderSection for System.Configuration. When the section is
 * read, FolderElementCollection creates a FolderElement for each add entry and keys it by its
 * name. Each property reads or writes its attribute through the element's indexer and falls back
 * to its declared DefaultValue when the attribute is left out. FileFormatEnum gives the values the
 * fileFormat attribute may take.
 */
using System.Configuration;
using System.IO;

namespace MagicLogFrx.Configuration
{
    /// <summary>
    /// Format of the files of a folder; any other than EVTX and XEL is read as text lines.
    /// </summary>
    public enum FileFormatEnum
    {
        /// <summary>
        /// As the first member, TEXT is 0, the value an unset FileFormatEnum field holds; EVTX is 1
        /// and XEL is 2.
        /// </summary>
        TEXT,
        EVTX,
        XEL
    }

    /// <summary>
    /// One folder whose files are tailed: an "add" entry of the folderSection, keyed by Name.
    /// </summary>
    public class FolderElement : ConfigurationElement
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

        /// <summary>
        /// The attribute is converted by enum name, TopDirectoryOnly or AllDirectories, and a name
        /// that SearchOption does not define makes reading the section fail.
        /// </summary>
        [ConfigurationProperty("searchOption", DefaultValue = SearchOption.TopDirectoryOnly)]
        public SearchOption SearchOption
        {
            get { return (SearchOption)this["searchOption"]; }
            set { this["searchOption"] = value; }
        }

        /// <summary>
        /// The same conversion applies here: the attribute must name TEXT, EVTX or XEL, or reading
        /// the section fails.
        /// </summary>
        [ConfigurationProperty("fileFormat", DefaultValue = FileFormatEnum.TEXT)]
        public FileFormatEnum FileFormat
        {
            get { return (FileFormatEnum)this["fileFormat"]; }
            set { this["fileFormat"] = value; }
        }

        /// <summary>
        /// Physical lines are joined until one ends with this text; empty ends every line.
        /// </summary>
        [ConfigurationProperty("lineEndsWith", DefaultValue = "")]
        public string LineEndsWith
        {
            get { return (string)this["lineEndsWith"]; }
            set { this["lineEndsWith"] = value; }
        }

        [ConfigurationProperty("ignoreLineStartsWith", DefaultValue = "#")]
        public string IgnoreLineStartsWith
        {
            get { return (string)this["ignoreLineStartsWith"]; }
            set { this["ignoreLineStartsWith"] = value; }
        }

        [ConfigurationProperty("parser0")]
        public string Parser0
        {
            get { return (string)this["parser0"]; }
            set { this["parser0"] = value; }
        }

        [ConfigurationProperty("selectParserGroup0")]
        public string SelectParserGroup0
        {
            get { return (string)this["selectParserGroup0"]; }
            set { this["selectParserGroup0"] = value; }
        }

        [ConfigurationProperty("parser")]
        public string Parser
        {
            get { return (string)this["parser"]; }
            set { this["parser"] = value; }
        }

        [ConfigurationProperty("selectParserGroups")]
        public string SelectParserGroups
        {
            get { return (string)this["selectParserGroups"]; }
            set { this["selectParserGroups"] = value; }
        }

        [ConfigurationProperty("separator")]
        public string Separator
        {
            get { return (string)this["separator"]; }
            set { this["separator"] = value; }
        }

        [ConfigurationProperty("eventPrefix")]
        public string EventPrefix
        {
            get { return (string)this["eventPrefix"]; }
            set { this["eventPrefix"] = value; }
        }

        [ConfigurationProperty("senderTag")]
        public string SenderTag
        {
            get { return (string)this["senderTag"]; }
            set { this["senderTag"] = value; }
        }

        [ConfigurationProperty("senderTagPathPosList")]
        public string SenderTagPathPosList
        {
            get { return (string)this["senderTagPathPosList"]; }
            set { this["senderTagPathPosList"] = value; }
        }

        [ConfigurationProperty("facility")]
        public string Facility
        {
            get { return (string)this["facility"]; }
            set { this["facility"] = value; }
        }

        /// <summary>
        /// Kept as text, so a value that is not a number is not rejected when the section is read.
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

        /// <summary>
        /// This flag and deleteWhenFinished are read as booleans and are off when the attribute is
        /// left out of the entry.
        /// </summary>
        [ConfigurationProperty("sendingSecure", DefaultValue = false)]
        public bool SendingSecure
        {
            get { return (bool)this["sendingSecure"]; }
            set { this["sendingSecure"] = value; }
        }

        [ConfigurationProperty("deleteWhenFinished", DefaultValue = false)]
        public bool DeleteWhenFinished
        {
            get { return (bool)this["deleteWhenFinished"]; }
            set { this["deleteWhenFinished"] = value; }
        }

        /// <summary>
        /// Hours since the last write before a finished file is deleted; 0 deletes it at once.
        /// </summary>
        [ConfigurationProperty("deleteIfOlderThan", DefaultValue = 0)]
        public int DeleteIfOlderThan
        {
            get { return (int)this["deleteIfOlderThan"]; }
            set { this["deleteIfOlderThan"] = value; }
        }
    }

    /// <summary>
    /// Maps the add entries of the section to FolderElement objects; because they are keyed by
    /// Name, two entries with the same name are not both kept.
    /// </summary>
    public class FolderElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            // The configuration system calls this for every add entry, before that entry's
            // attributes are read into the new element.
            return new FolderElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // The key for lookup, remove entries and duplicate detection is the name attribute as
            // written, so entries must differ in name even when their folder paths match.
            return ((FolderElement)element).Name;
        }
    }
}
