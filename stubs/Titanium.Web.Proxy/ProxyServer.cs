// Stand-in for Titanium.Web.Proxy, which is not served here: a small explicit HTTP/HTTPS proxy with
// only the members that CacheProxy calls. One request per connection, "Connection: close" both ways
// (answers also carry "Proxy-Connection: close", the header that Mono's client reads from a proxy).
// Kept but without effect here: the constructor's trust flags, TcpTimeWaitSeconds, EnableConnectionPool,
// ForwardToUpstreamGateway, CertificateManager.CertificateEngine and CreateRootCertificate's argument.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.Http;
using Titanium.Web.Proxy.Models;
using Titanium.Web.Proxy.Network;

namespace Titanium.Web.Proxy
{
	public class ProxyServer : IDisposable
	{
		static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
		static readonly string[] HopHeaders = { "Connection", "Proxy-Connection", "Proxy-Authorization", "Keep-Alive", "Transfer-Encoding", "Content-Length", "Expect" };
		readonly List<ExplicitProxyEndPoint> endPoints = new List<ExplicitProxyEndPoint>();

		public CertificateManager CertificateManager { get; } = new CertificateManager();
		public int TcpTimeWaitSeconds { get; set; }
		public int ConnectionTimeOutSeconds { get; set; }
		public bool ReuseSocket { get; set; }
		public bool EnableConnectionPool { get; set; }
		public bool ForwardToUpstreamGateway { get; set; }
		public ExternalProxy UpStreamHttpProxy { get; set; }
		public ExternalProxy UpStreamHttpsProxy { get; set; }
		public Action<Exception> ExceptionFunc { get; set; }

		public event AsyncEventHandler<SessionEventArgs> BeforeRequest;
		public event AsyncEventHandler<SessionEventArgs> BeforeResponse;
		public event AsyncEventHandler<SessionEventArgs> AfterResponse;
		public event AsyncEventHandler<CertificateValidationEventArgs> ServerCertificateValidationCallback;
		public event AsyncEventHandler<CertificateSelectionEventArgs> ClientCertificateSelectionCallback;

		public ProxyServer(bool userTrustRootCertificate, bool machineTrustRootCertificate, bool trustRootCertificateAsAdmin)
		{
		}

		public void AddEndPoint(ExplicitProxyEndPoint endPoint) => endPoints.Add(endPoint);

		public void Start()
		{
			foreach (var endPoint in endPoints)
			{
				endPoint.Listener = new TcpListener(endPoint.IpAddress, endPoint.Port);
				endPoint.Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, ReuseSocket);
				endPoint.Listener.Start();
				Task.Run(() => Accept(endPoint));
			}
		}

		public void Stop()
		{
			endPoints.ForEach(e => e.Listener?.Stop());
			endPoints.Clear();
		}

		public void Dispose() => Stop();

		async Task Accept(ExplicitProxyEndPoint endPoint)
		{
			var listener = endPoint.Listener;
			while (true)
			{
				TcpClient client;
				try { client = await listener.AcceptTcpClientAsync(); }
				catch (Exception) { return; } // the listener is stopped
				var _ = Task.Run(() => Handle(client, endPoint));
			}
		}

		async Task Handle(TcpClient client, ExplicitProxyEndPoint endPoint)
		{
			Stream stream = client.GetStream(), server = null;
			bool answered = false;
			try
			{
				client.ReceiveTimeout = client.SendTimeout = ConnectionTimeOutSeconds * 1000;
				var parts = ReadLine(stream)?.Split(' ');
				if (parts == null)
					return;
				var headers = ReadHeaders(stream);
				var origin = "";
				if (parts[0] == "CONNECT")
				{
					var authority = parts[1].Split(':');
					server = endPoint.DecryptSsl ? null : OpenTunnel(authority[0], int.Parse(authority[1]));
					Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
					if (server != null)
					{
						await Task.WhenAny(stream.CopyToAsync(server), server.CopyToAsync(stream));
						return;
					}
					var ssl = new SslStream(stream);
					// Clients are offered TLS 1.2 only, whereas Titanium takes the protocols from
					// its SupportedSslProtocols setting.
					ssl.AuthenticateAsServer(CertificateManager.CertificateFor(authority[0]), false, SslProtocols.Tls12, false);
					stream = ssl;
					origin = "https://" + parts[1];
					parts = ReadLine(stream)?.Split(' ');
					if (parts == null)
						return;
					headers = ReadHeaders(stream);
				}
				if (headers["Expect"]?.ToLower() == "100-continue")
					Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
				var body = new MemoryStream();
				CopyBody(stream, body, headers, false);
				var e = new SessionEventArgs { ClientRemoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint };
				var request = e.HttpClient.Request = new Request
				{
					Method = parts[0],
					RequestUri = new Uri(origin + parts[1]),
					HttpVersion = new Version(parts[2].Substring(5)),
					Headers = headers,
					Body = body.ToArray()
				};
				await Raise(BeforeRequest, e);
				if (e.Answer == null)
				{
					e.ServerConnection = server = Send(request);
					var status = ReadLine(server).Split(new[] { ' ' }, 3);
					var response = e.HttpClient.Response = new Response
					{
						HttpVersion = new Version(status[0].Substring(5)),
						StatusCode = int.Parse(status[1]),
						StatusDescription = status.Length > 2 ? status[2] : "",
						Headers = ReadHeaders(server)
					};
					bool hasBody = request.Method != "HEAD" && response.StatusCode >= 200 && response.StatusCode != 204 && response.StatusCode != 304;
					e.ReadResponseBody = () =>
					{
						var responseBody = new MemoryStream();
						if (hasBody)
							CopyBody(server, responseBody, response.Headers, true);
						return responseBody.ToArray();
					};
					await Raise(BeforeResponse, e);
					if (e.Answer == null && response.Body == null)
					{
						var length = response.Headers["Content-Length"];
						WriteHead(stream, response, length == null ? (long?)null : long.Parse(length));
						answered = true;
						if (hasBody)
							CopyBody(server, stream, response.Headers, true);
					}
				}
				if (!answered)
				{
					var answer = e.Answer ?? e.HttpClient.Response;
					WriteHead(stream, answer, answer.Body.Length);
					answered = true;
					stream.Write(answer.Body, 0, answer.Body.Length);
				}
				stream.Flush();
				await Raise(AfterResponse, e);
			}
			catch (Exception ex)
			{
				ExceptionFunc?.Invoke(ex);
				if (!answered)
					try { Write(stream, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\nProxy-Connection: close\r\n\r\n"); } catch (Exception) { }
			}
			finally
			{
				server?.Dispose();
				stream.Dispose();
				client.Close();
			}
		}

		/// <summary>Opens the connection for the request and sends it: over TLS for https, through the
		/// upstream proxy when one is set.</summary>
		Stream Send(Request request)
		{
			var uri = request.RequestUri;
			var target = uri.PathAndQuery;
			var authorization = "";
			Stream server;
			if (request.IsHttps)
			{
				var ssl = new SslStream(OpenTunnel(uri.Host, uri.Port), false, ValidateServerCertificate, SelectClientCertificate);
				ssl.AuthenticateAsClient(uri.Host);
				server = ssl;
			}
			else if (UpStreamHttpProxy != null)
			{
				server = Open(UpStreamHttpProxy.HostName, UpStreamHttpProxy.Port);
				target = uri.AbsoluteUri;
				authorization = Authorization(UpStreamHttpProxy);
			}
			else
				server = Open(uri.Host, uri.Port);
			var head = new StringBuilder($"{request.Method} {target} HTTP/1.1\r\n{authorization}");
			foreach (var h in request.Headers.Where(h => !HopHeaders.Contains(h.Name, StringComparer.OrdinalIgnoreCase)))
				head.Append($"{h.Name}: {h.Value}\r\n");
			if (request.Body.Length > 0)
				head.Append($"Content-Length: {request.Body.Length}\r\n");
			Write(server, head + "Connection: close\r\n\r\n");
			server.Write(request.Body, 0, request.Body.Length);
			server.Flush();
			return server;
		}

		/// <summary>A connection to host:port, through CONNECT at UpStreamHttpsProxy when it is set.</summary>
		Stream OpenTunnel(string host, int port)
		{
			var proxy = UpStreamHttpsProxy;
			if (proxy == null)
				return Open(host, port);
			var stream = Open(proxy.HostName, proxy.Port);
			Write(stream, $"CONNECT {host}:{port} HTTP/1.1\r\nHost: {host}:{port}\r\n{Authorization(proxy)}\r\n");
			var status = ReadLine(stream) ?? "";
			ReadHeaders(stream);
			if (status.Split(' ').ElementAtOrDefault(1) != "200")
				throw new IOException($"{proxy.HostName}:{proxy.Port} CONNECT {host}:{port}: {status}");
			return stream;
		}

		Stream Open(string host, int port)
		{
			var tcp = new TcpClient(host, port);
			tcp.ReceiveTimeout = tcp.SendTimeout = ConnectionTimeOutSeconds * 1000;
			return tcp.GetStream();
		}

		static string Authorization(ExternalProxy proxy) => string.IsNullOrEmpty(proxy.UserName) ? "" :
			"Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(proxy.UserName + ":" + proxy.Password)) + "\r\n";

		bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
		{
			var e = new CertificateValidationEventArgs { SslPolicyErrors = errors, IsValid = errors == SslPolicyErrors.None };
			Raise(ServerCertificateValidationCallback, e).Wait();
			return e.IsValid;
		}

		/// <summary>
		/// No client certificate is ever returned, so a ClientCertificateSelectionCallback handler
		/// cannot supply one; in Titanium the handler sets the certificate on the event arguments,
		/// and the server is sent that certificate.
		/// </summary>
		X509Certificate SelectClientCertificate(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
		{
			if (acceptableIssuers?.Length > 0)
				Raise(ClientCertificateSelectionCallback, new CertificateSelectionEventArgs()).Wait();
			return null;
		}

		async Task Raise<T>(AsyncEventHandler<T> handlers, T e)
		{
			foreach (var handler in handlers?.GetInvocationList() ?? new Delegate[0])
				await ((AsyncEventHandler<T>)handler)(this, e);
		}

		static void WriteHead(Stream stream, Response response, long? length)
		{
			var head = new StringBuilder($"HTTP/{response.HttpVersion} {response.StatusCode} {response.StatusDescription}\r\n");
			foreach (var h in response.Headers.Where(h => !HopHeaders.Contains(h.Name, StringComparer.OrdinalIgnoreCase)))
				head.Append($"{h.Name}: {h.Value}\r\n");
			if (length != null)
				head.Append($"Content-Length: {length}\r\n");
			Write(stream, head + "Connection: close\r\nProxy-Connection: close\r\n\r\n");
		}

		static void Write(Stream stream, string text)
		{
			var bytes = Latin1.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>Reads a line up to LF, without CR LF; null at the end of the stream.</summary>
		static string ReadLine(Stream stream)
		{
			var line = new MemoryStream();
			int b;
			while ((b = stream.ReadByte()) != '\n')
			{
				if (b < 0 && line.Length == 0)
					return null;
				if (b < 0)
					throw new EndOfStreamException();
				line.WriteByte((byte)b);
			}
			return Latin1.GetString(line.ToArray()).TrimEnd('\r');
		}

		static HeaderCollection ReadHeaders(Stream stream)
		{
			var headers = new HeaderCollection();
			string line;
			while (!string.IsNullOrEmpty(line = ReadLine(stream)))
			{
				var pair = line.Split(new[] { ':' }, 2);
				headers.AddHeader(pair[0].Trim(), pair.Length > 1 ? pair[1].Trim() : "");
			}
			return headers;
		}

		/// <summary>Copies a body delimited by chunks, by Content-Length or, when toEnd, by the end of the
		/// connection; chunked bodies are written without their chunk framing.</summary>
		static void CopyBody(Stream from, Stream to, HeaderCollection headers, bool toEnd)
		{
			var length = headers["Content-Length"];
			if (headers["Transfer-Encoding"]?.ToLower().Contains("chunked") == true)
			{
				long size;
				while ((size = Convert.ToInt64(ReadLine(from).Split(';')[0].Trim(), 16)) > 0)
				{
					CopyBytes(from, to, size);
					ReadLine(from);
				}
				ReadHeaders(from);
			}
			else if (length != null)
				CopyBytes(from, to, long.Parse(length));
			else if (toEnd)
				from.CopyTo(to);
		}

		static void CopyBytes(Stream from, Stream to, long count)
		{
			var buffer = new byte[81920];
			int read;
			for (; count > 0; count -= read)
			{
				if ((read = from.Read(buffer, 0, (int)Math.Min(buffer.Length, count))) <= 0)
					throw new EndOfStreamException();
				to.Write(buffer, 0, read);
			}
		}
	}
}
