/*
 * Maps patch names and request URL paths to files under a Cache folder beside the assembly. Each
 * cached patch shares its directory with a lenght file holding its expected size. A copy counts as
 * complete only when its byte length equals that size.
 */
using System;
using System.IO;
using System.Reflection;
using Titanium.Web.Proxy.Http;

namespace Welletec.AU.CacheProxyServer
{
    public class DiskCache
    {
        public bool Add(Request FileRequest)
        {
            return false;
        }

        public bool PrepareCacheFile(string FileLenghtResponce)
        {
            try
            {
                // Expects exactly three =-separated parts: a prefix, the patch name and its size,
                // e.g. GetPatchLenght={abc}/p.msp=1000, where a size of -1 keeps the stored value.
                // Any failure is logged and gives false.
                var cachinfo = FileLenghtResponce.Split(new char[] { '=' });
                if (cachinfo.Length == 3)
                {
                    FileInfo cachefile = CalculateFileCacheFile(cachinfo[1]);
                    DirectoryInfo cachedir = cachefile.Directory;
                    if (!cachedir.Exists)
                        cachedir.Create();
                    if (!cachefile.Exists)
                        File.WriteAllBytes(cachefile.FullName, new byte[0]);
                    // FileInfo keeps the state read before the empty file was written, so Refresh
                    // is needed for Length to see the file that now exists.
                    cachefile.Refresh();
                    if (!cachinfo[2].Equals("-1"))
                        File.WriteAllText(System.IO.Path.Combine(cachedir.FullName, "lenght"), cachinfo[2]);

                    if (cachefile.Length == Convert.ToInt64(System.IO.File.ReadAllText(System.IO.Path.Combine(cachedir.FullName, "lenght"))))
                        return true;
                }
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(FileLenghtResponce + "\r\n" + ex.Message);
            }
            return false;
        }

        public DirectoryInfo CalculateFileCacheDir(string FileNamePart)
        {
            // GetDirectoryName drops the last segment, so an empty part yields the Cache folder
            // itself.
            return new DirectoryInfo(Path.GetDirectoryName(
                Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Cache", "patchstorage", FileNamePart)));
        }

        public FileInfo CalculateFileCacheFile(string FileNamePart)
        {
            return new FileInfo(ResolveInside(
                Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Cache", "patchstorage"), FileNamePart));
        }

        public FileInfo GetCacheFile(Request FileRequest)
        {
            // The URL path minus its leading slash, e.g. /patchstorage/{abc}/p.msp, lands on the
            // same file CalculateFileCacheFile builds for that name, because LocalPath is already
            // unescaped.
            return new FileInfo(ResolveInside(Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Cache"), FileRequest.RequestUri.LocalPath.Substring(1)));
        }

        private static string ResolveInside(string baseDir, string relativePath)
        {
            // The trailing separator stops a sibling folder whose name merely starts with the base
            // name from passing the prefix test. Any .. segments are resolved by GetFullPath
            // before the check.
            var root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(baseDir, relativePath));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"Путь выходит за пределы каталога кэша: {relativePath}");
            return full;
        }

        public long GetCacheFileActualLenght(Request FileRequest)
        {
            // Any failure, such as a missing lenght file, is logged and returns 0.
            long result = 0;
            try
            {
                result = Convert.ToInt64(System.IO.File.ReadAllText(System.IO.Path.Combine(Path.GetDirectoryName(
                              Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Cache", FileRequest.RequestUri.LocalPath.Substring(1))), "lenght")));
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error($"{FileRequest}\r\n{ex.Message}");
            }
            return result;
        }
    }
}
