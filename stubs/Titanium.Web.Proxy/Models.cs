// Stand-in for Titanium.Web.Proxy, which is not served here: the types that CacheProxy and DiskCache
// use, with only the members that they call. See ProxyServer.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Titanium.Web.Proxy.Http;
using Titanium.Web.Proxy.Http.Responses;
using Titanium.Web.Proxy.Models;

namespace Titanium.Web.Proxy.Models
{
	public class ExplicitProxyEndPoint
	{
		public IPAddress IpAddress { get; }
		public int Port { get; }
		public bool DecryptSsl { get; }
		internal System.Net.Sockets.TcpListener Listener;

		public ExplicitProxyEndPoint(IPAddress ipAddress, int port, bool decryptSsl)
		{
			IpAddress = ipAddress;
			Port = port;
			DecryptSsl = decryptSsl;
		}
	}

	public class ExternalProxy
	{
		public string HostName { get; set; }
		public int Port { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }

		public ExternalProxy(string hostName, int port)
		{
			HostName = hostName;
			Port = port;
		}

		public ExternalProxy(string hostName, int port, string userName, string password) : this(hostName, port)
		{
			UserName = userName;
			Password = password;
		}
	}

	public class HttpHeader
	{
		public string Name { get; }
		public string Value { get; }

		public HttpHeader(string name, string value)
		{
			Name = name;
			Value = value;
		}
	}
}

namespace Titanium.Web.Proxy.Http
{
	public class HeaderCollection : IEnumerable<HttpHeader>
	{
		readonly List<HttpHeader> headers = new List<HttpHeader>();

		public void AddHeader(string name, string value) => headers.Add(new HttpHeader(name, value));

		internal string this[string name] => headers.FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

		public IEnumerator<HttpHeader> GetEnumerator() => headers.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public override string ToString() => string.Concat(headers.Select(h => $"{h.Name}: {h.Value}\r\n"));
	}

	public class Request
	{
		public Uri RequestUri { get; internal set; }
		public string Method { get; internal set; }
		public bool IsHttps => RequestUri.Scheme == Uri.UriSchemeHttps;
		public Version HttpVersion { get; internal set; }
		public HeaderCollection Headers { get; internal set; }
		internal byte[] Body;

		public override string ToString() => $"{Method} {RequestUri.PathAndQuery} HTTP/{HttpVersion}\r\n{Headers}";
	}

	public class Response
	{
		public Version HttpVersion { get; set; } = new Version(1, 1);
		public int StatusCode { get; set; }
		public string StatusDescription { get; set; }
		public HeaderCollection Headers { get; internal set; } = new HeaderCollection();
		internal byte[] Body;
	}

	public class HttpWebClient
	{
		public Request Request { get; internal set; }
		internal Response Response;
	}
}

namespace Titanium.Web.Proxy.Http.Responses
{
	public class OkResponse : Response
	{
		public OkResponse(byte[] body)
		{
			StatusCode = 200;
			StatusDescription = "OK";
			Body = body;
		}
	}
}

namespace Titanium.Web.Proxy.EventArguments
{
	public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs e);

	public class SessionEventArgs
	{
		public HttpWebClient HttpClient { get; } = new HttpWebClient();
		public IPEndPoint ClientRemoteEndPoint { get; internal set; }
		internal Response Answer;
		internal IDisposable ServerConnection;
		internal Func<byte[]> ReadResponseBody;

		/// <summary>
		/// Always decodes as UTF-8, whereas Titanium takes the encoding from the charset in
		/// Content-Type.
		/// </summary>
		public Task<string> GetRequestBodyAsString() => Task.FromResult(Encoding.UTF8.GetString(HttpClient.Request.Body));

		/// <summary>
		/// The token is not used: the body is read synchronously on the first call and kept in
		/// Response.Body, and it is decoded as UTF-8 rather than by the response's charset as in
		/// Titanium.
		/// </summary>
		public Task<string> GetResponseBodyAsString(CancellationToken cancellationToken)
		{
			var response = HttpClient.Response;
			if (response.Body == null)
				response.Body = ReadResponseBody();
			return Task.FromResult(Encoding.UTF8.GetString(response.Body));
		}

		/// <summary>
		/// Encodes as UTF-8 whatever the response's charset, unlike Titanium, which uses the
		/// response's encoding.
		/// </summary>
		public void SetResponseBodyString(string body) => HttpClient.Response.Body = Encoding.UTF8.GetBytes(body);

		/// <summary>Answers 200 with the html written one byte per character (ISO-8859-1). Raised before
		/// the request is sent, so there is no server connection to close yet.</summary>
		public void Ok(string html, HeaderCollection headers, bool closeServerConnection) =>
			Answer = new OkResponse(Encoding.GetEncoding("ISO-8859-1").GetBytes(html)) { Headers = headers };

		public void Respond(Response response) => Answer = response;

		public void TerminateServerConnection() => ServerConnection?.Dispose();
	}

	public class CertificateValidationEventArgs
	{
		public bool IsValid { get; set; }
		public SslPolicyErrors SslPolicyErrors { get; internal set; }
	}

	public class CertificateSelectionEventArgs
	{
	}
}
