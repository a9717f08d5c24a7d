/*
 * Holds a patch code and a file name, and joins them into a relative path under that patch code.
 */
namespace Welletec.AU.CacheProxyServer
{
    public struct CacheFileInfo
    {
        private string FileName { get; set; }
        private string PatchCode { get; set; }
        private string DirectoryPart { get { return System.IO.Path.Combine(PatchCode, FileName); } }
    }
}
