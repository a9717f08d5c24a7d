/*
 * Drives a running CacheProxy through its listening port with real clients. Plain HTTP to a site
 * such as example.org returns the block page. A CONNECT tunnel is answered with TLS whose host
 * certificate is issued by the root in the pfx beside the assembly. An unreachable upstream proxy
 * yields 502. Each test starts its own CacheProxy and stops it in finally, so the ports are free
 * for the next test.
 */
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Security;
using StandIns;
using Welletec.AU.CacheProxyServer;
using Xunit;

namespace CacheProxyServer.Tests
{
	public class ProxyTests
	{
		const string Blocked = "Сайт блокирован";

		[Fact]
		public void OtherSitesGetTheBlockPageAgainAfterStopAndStart()
		{
			Setup.Unconfigure();
			var service = new CacheProxy();
			service.Start();
			try
			{
				Assert.Contains(Blocked, Setup.Client(7280).DownloadString("http://example.org/"));
				// Stop followed by Start on the same instance must bring the listener back, so the
				// block page is checked again.
				service.Stop();
				service.Start();
				Assert.Contains(Blocked, Setup.Client(7280).DownloadString("http://example.org/"));
			}
			finally
			{
				service.Stop();
			}
		}

		[Fact]
		public void HttpsToOtherSitesIsDecryptedWithAHostCertificateFromTheShippedRoot()
		{
			Setup.Unconfigure();
			var service = new CacheProxy();
			service.Start();
			try
			{
				using (var tcp = new TcpClient("127.0.0.1", 7280))
				{
					var stream = tcp.GetStream();
					var connect = Encoding.ASCII.GetBytes("CONNECT example.org:443 HTTP/1.1\r\nHost: example.org:443\r\n\r\n");
					stream.Write(connect, 0, connect.Length);
					var answer = "";
					// Reading one byte at a time up to the blank line leaves the TLS handshake
					// bytes unread for SslStream.
					while (!answer.EndsWith("\r\n\r\n"))
						answer += (char)stream.ReadByte();
					Assert.StartsWith("HTTP/1.1 200", answer);
					// Any certificate is accepted here because its issuer and signature are
					// checked by hand below.
					var ssl = new SslStream(stream, false, (s, certificate, c, e) => true);
					ssl.AuthenticateAsClient("example.org");
					var get = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: example.org\r\n\r\n");
					ssl.Write(get, 0, get.Length);
					Assert.Contains(Blocked, new StreamReader(ssl, Encoding.UTF8).ReadToEnd());

					// The root is converted to a BouncyCastle certificate so its DN and public key
					// can be compared with the host certificate's.
					var root = DotNetUtilities.FromX509Certificate(new X509Certificate2(Path.Combine(Setup.Folder, "asconcacheproxy.pfx"), "<pfx-password>"));
					var host = DotNetUtilities.FromX509Certificate(ssl.RemoteCertificate);
					Assert.Equal(root.SubjectDN, host.IssuerDN);
					// Verify throws, failing the test, if the host certificate was not signed with
					// the root's key.
					host.Verify(root.GetPublicKey());
					// The value of the first subject alternative name must name the requested
					// host.
					Assert.Contains("example.org", host.GetSubjectAlternativeNames()[0][1].ToString());
				}
			}
			finally
			{
				service.Stop();
			}
		}

		[Fact]
		public void AnUnreachableUpstreamProxyGivesBadGateway()
		{
			// Starting and then stopping the server gives a port that nothing listens on.
			var closed = new UpdateServer(0, ".");
			closed.Start();
			closed.Stop();
			Setup.Configure(closed, "user", "secret");
			var service = new CacheProxy();
			service.Start();
			try
			{
				// WebClient throws WebException for the 502, and its Response carries the status
				// code.
				var error = Assert.Throws<WebException>(() => Setup.Client(Setup.ConfiguredPort).DownloadString("http://updates.vendor.example/"));
				Assert.Equal(HttpStatusCode.BadGateway, ((HttpWebResponse)error.Response).StatusCode);
			}
			finally
			{
				service.Stop();
				Setup.Unconfigure();
			}
		}
	}
}
