/*
 * Checks ServiceConfig's static settings against a local UpdateServer acting as the upstream
 * proxy, and against values written to the HKLM key that Setup manages. The first test sets the
 * static fields directly and calls GetConnection, which returns a message string. The second
 * writes the key and reads it back with GetConfiguration, whose result says whether the key was
 * found.
 */
using Microsoft.Win32;
using StandIns;
using Welletec.AU.CacheProxyServer;
using Xunit;

namespace CacheProxyServer.Tests
{
	public class ConfigTests
	{
		[Fact]
		public void ConnectionCheckGoesThroughTheProxyWithItsCredentials()
		{
			// GetConnection must send these same credentials through the proxy for the check to
			// return the success text.
			var upstream = new UpdateServer(0, ".", "user", "secret");
			upstream.Start();
			ServiceConfig.IsUseProxy = true;
			ServiceConfig.Address = "127.0.0.1";
			ServiceConfig.Port = upstream.Port.ToString();
			ServiceConfig.IsUseCredentials = true;
			ServiceConfig.UserName = "user";
			ServiceConfig.Password = "secret";
			Assert.Equal("Соединение установлено", ServiceConfig.GetConnection("http://ru.ru"));
			upstream.Stop();
			// With the proxy stopped the same check must fail, so the earlier success depended on
			// reaching it.
			Assert.NotEqual("Соединение установлено", ServiceConfig.GetConnection("http://ru.ru"));
			// An address that carries a scheme makes the proxy URI invalid, and the message starts
			// with "Invalid URI".
			ServiceConfig.Address = "http://127.0.0.1";
			Assert.StartsWith("Invalid URI", ServiceConfig.GetConnection("http://ru.ru"));
		}

		[Fact]
		public void SavedSettingsAreLoadedAndAMissingKeyIsNotConfigured()
		{
			var upstream = new UpdateServer(0, ".");
			Setup.Configure(upstream, "user", "пароль");
			Assert.True(ServiceConfig.GetConfiguration());
			Assert.Equal(Setup.ConfiguredPort.ToString(), ServiceConfig.ServicePort);
			Assert.Equal("user", ServiceConfig.UserName);
			Assert.Equal("пароль", ServiceConfig.Password);
			Setup.Unconfigure();
			// Once the key is deleted, GetConfiguration returns false.
			Assert.False(ServiceConfig.GetConfiguration());

			// Setup without a proxy writes only these two values.
			using (var rk = Registry.LocalMachine.CreateSubKey(Setup.Key))
			{
				// A key holding only ServicePort and IsUseProxy set to false still counts as
				// configured.
				rk.SetValue("ServicePort", "7290");
				rk.SetValue("IsUseProxy", false);
			}
			Assert.True(ServiceConfig.GetConfiguration());
			Assert.Equal("7290", ServiceConfig.ServicePort);
			Setup.Unconfigure();
		}
	}
}
