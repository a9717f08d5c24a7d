// Stand-in for the vendor's update server and the internet proxy in front of it, which can't be had
// here. It plays the service's upstream HTTP proxy and answers the update requests itself from a
// folder of patch files; it never connects anywhere. One request per connection.
// Run: mono UpdateServer.exe PORT FOLDER [USER PASSWORD]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StandIns
{
	public class UpdateServer
	{
		readonly TcpListener listener;
		readonly string folder, credentials;

		public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

		public UpdateServer(int port, string folder, string userName = null, string password = null)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			this.folder = folder;
			if (!string.IsNullOrEmpty(userName))
				credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
		}

		public static void Main(string[] args)
		{
			var server = new UpdateServer(int.Parse(args[0]), args[1], args.ElementAtOrDefault(2), args.ElementAtOrDefault(3));
			server.Start();
			Console.WriteLine($"Update server stand-in on 127.0.0.1:{server.Port}, files from {args[1]}");
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			listener.Start();
			Task.Run(async () =>
			{
				while (true)
				{
					var client = await listener.AcceptTcpClientAsync();
					var _ = Task.Run(() => Handle(client));
				}
			});
		}

		public void Stop() => listener.Stop();

		void Handle(TcpClient client)
		{
			using (client)
			using (var stream = client.GetStream())
			{
				var request = ReadLine(stream).Split(' ');
				var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				for (var line = ReadLine(stream); line != ""; line = ReadLine(stream))
					headers[line.Split(':')[0].Trim()] = line.Substring(line.IndexOf(':') + 1).Trim();
				headers.TryGetValue("Proxy-Authorization", out var authorization);
				headers.TryGetValue("Content-Length", out var length);
				headers.TryGetValue("Range", out var range);
				// Compares the whole header text exactly, so a lowercase "basic" scheme is refused
				// with 407 even though HTTP treats scheme names case-insensitively.
				bool authorized = credentials == null || authorization == credentials;
				bool expect = headers.ContainsKey("Expect");
				var form = "";
				if (authorized || !expect)
				{
					if (expect)
						Write(stream, "HTTP/1.1 100 Continue\r\n\r\n", new byte[0]);
					var body = new byte[int.Parse(length ?? "0")];
					for (int read = 0; read < body.Length; read += stream.Read(body, read, body.Length - read)) { }
					form = Encoding.UTF8.GetString(body);
				}
				var path = Uri.UnescapeDataString(new Uri(new Uri("http://localhost"), request[1]).AbsolutePath);
				string status = "404 Not Found", head = "";
				byte[] answer = new byte[0];
				if (!authorized)
				{
					status = "407 Proxy Authentication Required";
					head = "Proxy-Authenticate: Basic realm=\"updates\"\r\n";
				}
				else if (request[0] == "POST" && form.Contains("GetPatchLenght"))
				{
					var patch = Uri.UnescapeDataString(form.Split('&')[2].Split('=')[1]);
					var file = new FileInfo(Path.Combine(folder, patch));
					if (file.Exists)
						(status, answer) = ("200 OK", Encoding.UTF8.GetBytes($"GetPatchLenght={patch}={file.Length}"));
				}
				else if (request[0] == "POST" && form.Contains("Operation=GetConnection"))
					(status, answer) = ("200 OK", Encoding.UTF8.GetBytes("Connection OK"));
				else if (request[0] == "GET" && path.StartsWith("/patchstorage/") && File.Exists(Path.Combine(folder, path.Substring(14))))
				{
					answer = File.ReadAllBytes(Path.Combine(folder, path.Substring(14)));
					status = "200 OK";
					if (range != null)
					{
						// Only the start of the range is read: "bytes=1000-1999" still gives
						// everything from byte 1000 to the end, where an HTTP server would stop
						// after byte 1999.
						long from = long.Parse(range.Split('=')[1].Split('-')[0]);
						head = $"Content-Range: bytes {from}-{answer.Length - 1}/{answer.Length}\r\n";
						answer = answer.Skip((int)from).ToArray();
						status = "206 Partial Content";
					}
				}
				Write(stream, $"HTTP/1.1 {status}\r\n{head}Content-Length: {answer.Length}\r\nConnection: close\r\nProxy-Connection: close\r\n\r\n", answer);
				Console.WriteLine($"{request[0]} {request[1]} -> {status}");
			}
		}

		static void Write(Stream stream, string head, byte[] body)
		{
			var bytes = Encoding.ASCII.GetBytes(head);
			stream.Write(bytes, 0, bytes.Length);
			stream.Write(body, 0, body.Length);
		}

		static string ReadLine(Stream stream)
		{
			var line = new StringBuilder();
			for (int b = stream.ReadByte(); b >= 0 && b != '\n'; b = stream.ReadByte())
				line.Append((char)b);
			return line.ToString().TrimEnd('\r');
		}
	}
}
