/*
 * Downloads a URL into a local file, resuming from the file's current size with an HTTP Range
 * request and appending each chunk of up to 1 MiB that the server sends. A certificate check that
 * accepts only connections with no policy errors is added to the process-wide ServicePointManager
 * for the duration of the call and removed in finally. Every exception is logged and swallowed, so
 * the call itself gives the caller no sign of success or failure.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Welletec.AU.CacheProxyServer
{
	public static class HttpDownloader
	{
		public static void GetPatch(string PatchURI, string PatchLocal, WebProxy Proxy)
		{
			WebResponse response = null;
			// Starts at the size already on disk, so a 5000-byte partial file asks for bytes from
			// 5000 on; a new or empty file leaves it at zero and asks for the whole body.
			long Length = 0;
			FileStream writeStream = null;
			System.IO.FileInfo fi;
			string LockPath = Path.Combine(Path.GetDirectoryName(PatchLocal), "locked");
			NLog.LogManager.GetCurrentClassLogger().Info($"Кэшируем {PatchLocal}");
			try
			{
				ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateServerCertificate);
				fi = new System.IO.FileInfo(PatchLocal);
				if (File.Exists(PatchLocal))
				{
					if (fi.Length > 0)
						Length = fi.Length;
				}
				else
				{
					DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(fi.FullName));
					if (!di.Exists)
						di.Create();
					File.WriteAllBytes(fi.FullName, new byte[0]);
				}
				writeStream = new FileStream(PatchLocal, FileMode.Append);
				// The marker file in the target folder is written once this call holds the file for
				// writing, before the request is sent, and is removed in the finally block whether the
				// download succeeds or fails; a call that cannot open the file leaves it alone.
				if (File.Exists(LockPath) is false)
					File.WriteAllBytes(LockPath, new byte[0]);
				byte[] buffer = new byte[1048576];
				// Only braces are escaped, so {a} becomes %7ba%7d; every other character reaches
				// WebRequest.Create unchanged.
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(PatchURI.Replace("{", "%7b").Replace("}", "%7d"));
				request.Method = "GET";
				request.Proxy = Proxy;
				request.ContentType = "application/x-www-form-urlencoded";
				request.AddRange(Length);
				response = request.GetResponse();
				using (Stream responseStream = response.GetResponseStream())
				{
					int bytesRead;
					while ((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
					{
						try
						{
							writeStream.Write(buffer, 0, bytesRead);
							Length += bytesRead;
						}
						catch (Exception ex)
						{
							NLog.LogManager.GetCurrentClassLogger().Error(ex);
							// The write error is logged here, then logged again by the outer
							// catch, which ends the download.
							throw new TaskCanceledException();
						}
					}
				}
			}
			catch (Exception ex)
			{
				NLog.LogManager.GetCurrentClassLogger().Error(ex);
			}
			finally
			{
				writeStream?.Close();
				writeStream?.Dispose();
				response?.Close();
				ServicePointManager.ServerCertificateValidationCallback -= new RemoteCertificateValidationCallback(ValidateServerCertificate);
				// A non-null stream means this call got far enough to create the marker, so only
				// such a call deletes it.
				if (writeStream != null && File.Exists(LockPath))
					File.Delete(LockPath);
			}
		}

		public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == SslPolicyErrors.None;
		}
	}
}
