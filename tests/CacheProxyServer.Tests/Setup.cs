/*
 * Shared helpers that write and delete the service's HKLM registry key, locate files beside the
 * CacheProxy assembly, and build WebClients that use the service as their HTTP proxy. The password
 * is stored encrypted with the DPAPI machine key, and ServiceConfig reads it back as plain text.
 */
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;
using StandIns;
using Welletec.AU.CacheProxyServer;
using Xunit;

// The tests share the registry key, the cache folder and the service's ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CacheProxyServer.Tests
{
	static class Setup
	{
		public const string Key = @"SOFTWARE\WELLETEC\CSC3.0\CacheProxyServer\";
		/// <summary>
		/// Written as ServicePort. When the key is absent, the tests reach the service on 7280
		/// instead.
		/// </summary>
		public const int ConfiguredPort = 7281;
		public static readonly string Folder = Path.GetDirectoryName(typeof(CacheProxy).Assembly.Location);
		public static readonly string PatchStorage = Path.Combine(Folder, "Cache", "patchstorage");

		/// <summary>Writes the values as ServiceConfig's SettingsScreen does, with the stand-in as the proxy.</summary>
		public static void Configure(UpdateServer upstream, string userName, string password)
		{
			using (var rk = Registry.LocalMachine.CreateSubKey(Key))
			{
				rk.SetValue("ServicePort", ConfiguredPort.ToString());
				rk.SetValue("IsUseProxy", true);
				rk.SetValue("Address", "127.0.0.1");
				rk.SetValue("Port", upstream.Port.ToString());
				rk.SetValue("IsUseCredentials", true);
				rk.SetValue("UserName", userName);
				rk.SetValue("Password", DPAPI.Encrypt(DPAPI.KeyType.MachineKey, password));
			}
		}

		/// <summary>
		/// Passing false means no exception when the key is already absent, so tests can call this
		/// before they start as well as when cleaning up.
		/// </summary>
		public static void Unconfigure() => Registry.LocalMachine.DeleteSubKeyTree(Key, false);

		/// <summary>
		/// UTF8 decoding lets the Cyrillic block-page text match in Contains checks.
		/// </summary>
		public static WebClient Client(int port) => new WebClient { Proxy = new WebProxy("127.0.0.1", port), Encoding = Encoding.UTF8 };
	}
}
