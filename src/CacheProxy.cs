/*
 * Runs an HTTP(S) proxy that lets through only a fixed set of hosts and answers every other
 * request with a blocking page. For allowed hosts it watches patch-length exchanges. A request
 * body naming a patch starts a background download when the disk copy is incomplete and not
 * locked. A server reply records the patch's expected size. GET requests for .msp paths are then
 * answered from DiskCache once the cached file reaches the recorded size, starting at the Range
 * offset if one is given. Start attaches the handlers before the server listens, and Stop detaches
 * them before disposing it.
 */
using NLog;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Titanium.Web.Proxy;
using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.Http;
using Titanium.Web.Proxy.Http.Responses;
using Titanium.Web.Proxy.Models;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Titanium.Web.Proxy.Network;
using System.IO;
using System.Reflection;

namespace Welletec.AU.CacheProxyServer
{
    public class CacheProxy
    {
        public ProxyServer proxyServer;
        private ExplicitProxyEndPoint explicitEndPoint;
        private DiskCache diskCache = new DiskCache();

        public CacheProxy()
        {
            proxyServer = new ProxyServer(false, true, false);
            
            proxyServer.CertificateManager.CertificateEngine = CertificateEngine.DefaultWindows;
            // A root certificate is generated first and then replaced by the one loaded from the
            // pfx file next to the assembly; the X509Certificate2 constructor throws if that file
            // cannot be read.
            proxyServer.CertificateManager.CreateRootCertificate(false);
            proxyServer.CertificateManager.RootCertificate = new X509Certificate2(
                    Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "asconcacheproxy.pfx"),
                    "<pfx-password>", X509KeyStorageFlags.UserKeySet);
            proxyServer.TcpTimeWaitSeconds = 10;
            proxyServer.ConnectionTimeOutSeconds = 15;
            proxyServer.ReuseSocket = true;
            proxyServer.EnableConnectionPool = true;
            proxyServer.ForwardToUpstreamGateway = true;
            LogManager.GetCurrentClassLogger().Info("Сервер инициализирован");
        }

        public void Start()
        {
            // With an empty part this resolves to the Cache folder itself, so the search below
            // covers every patch directory.
            var cachefolder = diskCache.CalculateFileCacheDir("");
            if (cachefolder.Exists)
            {
                // Leftover locked markers are removed because OnRequest starts no download in a
                // directory that holds one. A file that cannot be deleted is logged, and the
                // remaining files are still tried.
                var lockedfiles = cachefolder.GetFiles("locked", SearchOption.AllDirectories).ToList();

                lockedfiles.ForEach(l =>
                {
                    try
                    {
                        System.IO.File.Delete(l.FullName);
                    }
                    catch(Exception ex)
                    {
                        LogManager.GetCurrentClassLogger().Error($"Не удалось удалить файл {l.FullName}: {ex.Message}");
                    }
                });
            }

            proxyServer.BeforeRequest += OnRequest;
            proxyServer.BeforeResponse += OnResponse;
            proxyServer.AfterResponse += AfterResponse;

            proxyServer.ServerCertificateValidationCallback += OnCertificateValidation;
            proxyServer.ClientCertificateSelectionCallback += OnCertificateSelection;

            // Without loaded settings the proxy listens on port 7280 and uses no upstream proxy.
            var isConfigured = ServiceConfig.GetConfiguration();

            explicitEndPoint = new ExplicitProxyEndPoint(IPAddress.Any, (isConfigured ? Convert.ToInt32(ServiceConfig.ServicePort) : 7280), true);

            if (isConfigured)
            {
                ExternalProxy proxy = null;
                // The same upstream proxy serves both HTTP and HTTPS, with credentials only when
                // the configuration asks for them; if IsUseProxy is not true, no upstream is set.
                if (ServiceConfig.IsUseProxy == true && ServiceConfig.IsUseCredentials == true)
                {
                    proxy = new ExternalProxy(ServiceConfig.Address, Convert.ToInt32(ServiceConfig.Port), ServiceConfig.UserName, ServiceConfig.Password);
                }
                else if (ServiceConfig.IsUseProxy == true && ServiceConfig.IsUseCredentials == false)
                {
                    proxy = new ExternalProxy(ServiceConfig.Address, Convert.ToInt32(ServiceConfig.Port));
                }

                if (proxy != null)
                {
                    proxyServer.UpStreamHttpProxy = proxy;
                    proxyServer.UpStreamHttpsProxy = proxy;
                }
            }

            proxyServer.ExceptionFunc = exception =>
            {
                LogManager.GetCurrentClassLogger().Error((exception.InnerException ?? exception).Message);
            };

            proxyServer.AddEndPoint(explicitEndPoint);
            proxyServer.Start();

            LogManager.GetCurrentClassLogger().Info("Сервер запущен");
        }

        public void Stop()
        {
            proxyServer.BeforeRequest -= OnRequest;
            proxyServer.BeforeResponse -= OnResponse;
            proxyServer.AfterResponse -= AfterResponse;

            proxyServer.ServerCertificateValidationCallback -= OnCertificateValidation;
            proxyServer.ClientCertificateSelectionCallback -= OnCertificateSelection;

            proxyServer.Stop();
            proxyServer.Dispose();
            LogManager.GetCurrentClassLogger().Info("Сервер остановлен");
        }

        private Task OnCertificateValidation(object sender, CertificateValidationEventArgs e)
        {
            // Upstream server certificates are accepted only when the TLS check reported no policy
            // error at all.
            e.IsValid = e.SslPolicyErrors == SslPolicyErrors.None;
            return Task.CompletedTask;
        }

        private Task OnCertificateSelection(object sender, CertificateSelectionEventArgs e)
        {
            return Task.CompletedTask;
        }

        private async Task OnRequest(object sender, SessionEventArgs e)
        {
            // A host outside the allow list (one exact host name plus three domain suffixes) gets
            // the blocking page below. Allowed requests go on to the server unchanged.
            if (e.HttpClient.Request.RequestUri.Host.Equals("ru.ru", StringComparison.InvariantCultureIgnoreCase) ||
                e.HttpClient.Request.RequestUri.Host.ToLower().EndsWith("vendor.example") ||
                e.HttpClient.Request.RequestUri.Host.ToLower().EndsWith("product.example") ||
                    e.HttpClient.Request.RequestUri.Host.ToLower().EndsWith("partner.example")) 
            {
                if (e.HttpClient.Request.Method.Equals("POST", StringComparison.InvariantCultureIgnoreCase) &&
                               e.GetRequestBodyAsString().Result.Contains("GetPatchLenght"))
                {
                    // The patch name is the value of the third &-separated field, with %7B and %7D
                    // turned back into braces. For example, the body A=1&B=2&C=%7Babc%7D/p.msp
                    // becomes REQUEST={abc}/p.msp=-1, and -1 keeps the stored size. A true result
                    // means the cached copy is already complete.
                    if (!diskCache.PrepareCacheFile("REQUEST=" + e.GetRequestBodyAsString().Result.Split(new char[] {'&'})[2].Split(new char[] { '=' })[1].Replace("%7B", "{").Replace("%7D","}") + "=-1"))
                    {
                        // The download URL appends the still percent-encoded name to the request's
                        // full URI, while the local path uses the decoded name.
                        var urimsp = e.HttpClient.Request.RequestUri.AbsoluteUri + "patchstorage/" + 
                            e.GetRequestBodyAsString().Result.Split(new char[] { '&' })[2].Split(new char[] { '=' })[1];
                        var localmsp = diskCache.CalculateFileCacheFile(
                            e.GetRequestBodyAsString().Result.Split(new char[] { '&' })[2].Split(new char[] { '=' })[1].Replace("%7B", "{").Replace("%7D", "}"));
                        if(!System.IO.File.Exists(Path.Combine(Path.GetDirectoryName(localmsp.FullName), "locked")))
                        {
                            WebProxy proxy = null;
                            // Upstream settings are copied into a WebProxy for the downloader only
                            // when both upstream proxies are set. The address always uses the http
                            // scheme, and credentials are added only for a non-empty user name.
                            if (proxyServer.UpStreamHttpProxy != null && proxyServer.UpStreamHttpsProxy != null)
                            {
                                proxy = new WebProxy();
                                var thisproxy = e.HttpClient.Request.IsHttps ? (ExternalProxy)proxyServer.UpStreamHttpsProxy : (ExternalProxy)proxyServer.UpStreamHttpProxy;
                                proxy.Address = new UriBuilder(
                                    "http", thisproxy.HostName, thisproxy.Port).Uri;
                                if (!string.IsNullOrEmpty(thisproxy.UserName))
                                {
                                    proxy.Credentials = new NetworkCredential(thisproxy.UserName, thisproxy.Password);
                                }
                            }
                            // The download runs in the background, and the request continues to
                            // the server without waiting for it.
                            Task.Run(() => { HttpDownloader.GetPatch(urimsp, localmsp.FullName, proxy); });
                        }
                    }
                }
            }
            else
            {
                // Each UTF-8 byte of the Cyrillic text becomes one char, so the text's UTF-8 bytes
                // are carried one per character in the body.
                var httpHeaders = new HeaderCollection();
                httpHeaders.AddHeader("Accept-Charset", "utf-8");
                e.Ok(
                     "<!DOCTYPE html>" +
                     "<html><head>" +
                     "<meta charset=\"utf-8\">" +
                     "</head>" +
                     "<body>" +
                     "<h1>" + new string(Encoding.UTF8.GetBytes("Сайт блокирован").Select(b => (char)b).ToArray()) + "</h1>" +
                     "<p>" + new string(Encoding.UTF8.GetBytes("Извините, но доступ разрешен только к ресурсам ВЕКТОРСОФТ.").Select(b => (char)b).ToArray()) + "</p>" +
                     "</body>" +
                     "</html>",
                     httpHeaders, true);
            }
        }

        private async Task OnResponse(object sender, SessionEventArgs e) //ответ от сервера
        {
            // A POST reply starting with GetPatchLenght carries the patch name and its size, which
            // PrepareCacheFile stores.
            if (e.HttpClient.Request.Method.Equals("POST", StringComparison.InvariantCultureIgnoreCase) && e.GetResponseBodyAsString(default).Result.StartsWith("GetPatchLenght"))
            {
                if(!diskCache.PrepareCacheFile(e.GetResponseBodyAsString(default).Result))
                {
                    // While the cached copy is incomplete, the client gets this placeholder body
                    // instead of the server's answer.
                    e.SetResponseBodyString(" = =-1");
                }
            }
            else if(e.HttpClient.Request.Method.Equals("GET", StringComparison.InvariantCultureIgnoreCase) && e.HttpClient.Request.ToString().ToLower().Contains(".msp"))
            {
                // The cache path comes from the URL path, and the expected size comes from the
                // lenght file beside it; a missing size reads as 0.
                var cachefile = diskCache.GetCacheFile(e.HttpClient.Request);
                long serverlenght = diskCache.GetCacheFileActualLenght(e.HttpClient.Request);

                // Only a complete cached file is served; otherwise the server's own response is
                // passed on.
                if (cachefile.Exists && cachefile.Length == serverlenght)
                {
                    LogManager.GetCurrentClassLogger().Info($"Отдаем {e.ClientRemoteEndPoint.Address} из {cachefile}");
                    // The Range start offset decides how much is sent. For example, a 1000-byte
                    // file with Range bytes=400- reads 600 bytes from offset 400 and answers 206
                    // with Content-Range bytes 400-999/1000.
                    var range = GetRangeHeader(e.HttpClient.Request.Headers);
                    byte[] bytearray = new byte[serverlenght - range];
                    try
                    {
                        using (System.IO.FileStream fileStream = System.IO.File.Open(
                            cachefile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            fileStream.Seek(range, System.IO.SeekOrigin.Begin);
                            fileStream.Read(bytearray, 0, bytearray.Length);
                        }
                        var okResult = new OkResponse(bytearray);
                        okResult.HttpVersion = e.HttpClient.Request.HttpVersion;
                        if (range > 0)
                        {
                            okResult.StatusCode = (int)HttpStatusCode.PartialContent;
                            okResult.StatusDescription = "Partial Content";
                            okResult.Headers.AddHeader("Content-Range", $"bytes {range}-{serverlenght - 1}/{serverlenght}");
                        }
                        // Respond replaces the server's answer, so the server connection, whose
                        // response is no longer used, is closed.
                        e.Respond(okResult);
                        e.TerminateServerConnection();
                    }
                    catch (Exception ex)
                    {
                        LogManager.GetCurrentClassLogger().Error($"Ошибка чтения данных из файла:{cachefile.FullName} смещение:{range}\r\n{ex.Message}");
                    }
                    finally
                    {
                        bytearray = null;
                    }                   
                }
            }
        }

        private Task AfterResponse(object sender, SessionEventArgs e)
        {
            // A forced full collection follows each GET for an .msp path, the kind of request that
            // may have loaded a whole cached file into memory in OnResponse.
            if (e.HttpClient.Request.Method.Equals("GET", StringComparison.InvariantCultureIgnoreCase) && e.HttpClient.Request.ToString().ToLower().Contains(".msp"))
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            return Task.CompletedTask;
        }

        private long GetRangeHeader(HeaderCollection headers)
        {
            // Returns the start offset of a Range header, e.g. bytes=400-999 gives 400. A parse
            // failure, such as the suffix form bytes=-500, ends the scan and keeps the value found
            // so far, which is 0 if none. With several Range headers, the last parsed one wins.
            long result = 0;
            try
            {
                headers.ToList().ForEach(h =>
                {
                    if (h.Name.Equals("Range", StringComparison.InvariantCultureIgnoreCase))
                    {
                        result = Convert.ToInt64(h.Value.Split(new char[] { '=' })[1].Split(new char[] { '-' })[0]);
                    }
                });
            }
            catch
            {

            }
            return result;
        }
    }
}
