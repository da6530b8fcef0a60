/*
 * Plain holder pairing a configured folder element with a file name.
 */
namespace MagicLogFrx
{
    internal class FileLogConfig
    {
        public Configuration.FolderElement ConfigFolderLog;
        public string FileName;

    }
}
