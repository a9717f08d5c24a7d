using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using StandIns;
using Welletec.AU.CacheProxyServer;
using Xunit;

namespace CacheProxyServer.Tests
{
	public class CachingTests : IDisposable
	{
		/// <summary>
		/// A GUID in braces keeps the path unique per test; escapedPatch is the same path with the
		/// braces percent-encoded, the form sent to the service.
		/// </summary>
		readonly string patch = "{" + Guid.NewGuid() + "}/a.msp";
		readonly string escapedPatch;
		readonly string serverFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		readonly byte[] content = new byte[8 * 1024 * 1024];

		public CachingTests()
		{
			new Random().NextBytes(content);
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(serverFolder, patch)));
			File.WriteAllBytes(Path.Combine(serverFolder, patch), content);
			escapedPatch = patch.Replace("{", "%7B").Replace("}", "%7D");
		}

		public void Dispose() => Directory.Delete(serverFolder, true);

		[Fact]
		public void PatchIsPassedOnCachedInTheBackgroundAndServedFromTheCache()
		{
			var upstream = new UpdateServer(0, serverFolder, "user", "secret");
			upstream.Start();
			Setup.Configure(upstream, "user", "secret");
			var service = new CacheProxy();
			service.Start();
			try
			{
				var client = Setup.Client(Setup.ConfiguredPort);
				Assert.Equal("Connection OK", client.UploadString("http://updates.vendor.example/", "Operation=GetConnection"));

				var lengthRequest = "Operation=GetPatchLenght&Product=P&Patch=" + escapedPatch;
				// The first length request expects " = =-1" instead of the server's answer. The
				// loop below then polls every 100 ms, at most 300 times (30 s), until the cached
				// copy reaches the full 8,388,608 bytes and no "locked" file is left beside it.
				Assert.Equal(" = =-1", client.UploadString("http://updates.vendor.example/", lengthRequest));
				var cached = Path.Combine(Setup.PatchStorage, patch);
				for (int i = 0; i < 300 && (new FileInfo(cached).Length < content.Length || File.Exists(Path.Combine(Path.GetDirectoryName(cached), "locked"))); i++)
					Thread.Sleep(100);
				// The reply must now match what UpdateServer builds: "GetPatchLenght=", the
				// unescaped path, "=" and the length in bytes.
				Assert.Equal($"GetPatchLenght={patch}={content.Length}", client.UploadString("http://updates.vendor.example/", lengthRequest));

				// The server's file changes: the answer must still come from the cache.
				File.WriteAllBytes(Path.Combine(serverFolder, patch), new byte[content.Length]);
				var get = (HttpWebRequest)WebRequest.Create("http://updates.vendor.example/patchstorage/" + escapedPatch);
				get.Proxy = client.Proxy;
				// AddRange(1000) sends "Range: bytes=1000-", so the expected reply is 206 with
				// "bytes 1000-8388607/8388608" and the 8,387,608 original bytes after the first
				// 1000.
				get.AddRange(1000);
				var received = new MemoryStream();
				using (var response = (HttpWebResponse)get.GetResponse())
				{
					Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
					Assert.Equal($"bytes 1000-{content.Length - 1}/{content.Length}", response.Headers["Content-Range"]);
					response.GetResponseStream().CopyTo(received);
				}
				Assert.True(content.Skip(1000).SequenceEqual(received.ToArray()));
			}
			finally
			{
				service.Stop();
				upstream.Stop();
				Setup.Unconfigure();
			}
		}

		[Fact]
		public void PartialPatchIsResumedFromItsLength()
		{
			var upstream = new UpdateServer(0, serverFolder, "user", "secret");
			upstream.Start();
			var local = Path.Combine(serverFolder, "cache", patch);
			Directory.CreateDirectory(Path.GetDirectoryName(local));
			// 3,000,000 of the 8,388,608 bytes are already on disk; the assertions expect GetPatch
			// to complete the file and leave no "locked" file behind.
			File.WriteAllBytes(local, content.Take(3000000).ToArray());
			var proxy = new WebProxy("127.0.0.1", upstream.Port) { Credentials = new NetworkCredential("user", "secret") };

			HttpDownloader.GetPatch("http://updates.vendor.example/patchstorage/" + patch, local, proxy);

			upstream.Stop();
			Assert.True(content.SequenceEqual(File.ReadAllBytes(local)));
			Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(local), "locked")));
		}

		[Fact]
		public void ASecondDownloadOfTheSamePatchLeavesTheRunningOnesMarker()
		{
			var silent = new TcpListener(IPAddress.Loopback, 0); // takes the request and never answers
			silent.Start();
			var local = Path.Combine(serverFolder, "cache", patch);
			var marker = Path.Combine(Path.GetDirectoryName(local), "locked");
			var proxy = new WebProxy("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port);
			// AcceptTcpClient returns only once the first download has connected, so the second
			// call below runs while the first waits for an answer that never comes.
			var first = Task.Run(() => HttpDownloader.GetPatch("http://updates.vendor.example/patchstorage/" + patch, local, proxy));
			var connection = silent.AcceptTcpClient();

			HttpDownloader.GetPatch("http://updates.vendor.example/patchstorage/" + patch, local, proxy);

			Assert.True(File.Exists(marker));
			// Closing the connection ends the first download; Wait rethrows if that task faulted,
			// so GetPatch is expected to return normally and to have removed the marker.
			connection.Close();
			silent.Stop();
			first.Wait();
			Assert.False(File.Exists(marker));
		}

		[Fact]
		public void StaleLockedMarkerIsRemovedAtStart()
		{
			// Plants a "locked" file in the patch's folder under Setup.PatchStorage; starting and
			// then stopping the service is expected to delete it.
			var marker = Path.Combine(Setup.PatchStorage, Path.GetDirectoryName(patch), "locked");
			Directory.CreateDirectory(Path.GetDirectoryName(marker));
			File.WriteAllBytes(marker, new byte[0]);
			Setup.Unconfigure();
			var service = new CacheProxy();
			service.Start();
			service.Stop();
			Assert.False(File.Exists(marker));
		}
	}
}
