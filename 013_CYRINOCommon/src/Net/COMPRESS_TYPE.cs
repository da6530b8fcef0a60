namespace CYRINO.Common.Net
{
    /// <summary>
    /// Compression of sent messages; the CompressType setting is cast to it.
    /// </summary>
    public enum COMPRESS_TYPE
    {
        NONE = 0,
        GZIP = 1,
        DEFLATE = 2
    }

    /// <summary>
    /// An HTTP proxy that connections are tunnelled through with CONNECT.
    /// </summary>
    public class ProxySettings
    {
        public string Address { get; set; }
        public int Port { get; set; }
    }
}
