/*
 * One reader output line with its file, shared per-file state and byte count.
 */
using MagicLogFrx.Data;
namespace MagicLogFrx
{
    public class FileLineItem
    {
        public string FileName;
        public string Line;
        public bool IsEnd;
        public LogFileStateItem LocalContext;
        public long BytesReaded;
    }
}
