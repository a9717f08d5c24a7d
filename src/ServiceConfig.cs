/*
 * Runs an interactive console setup that asks for the service port and optional proxy settings,
 * tests a connection through the proxy, saves everything under one LocalMachine registry key and
 * restarts the Windows service. GetConfiguration reads the same key back into the static
 * properties. Setup, loading and GetConnection all share those properties, so GetConnection uses
 * whatever was last typed or loaded. The password is stored encrypted with DPAPI and decrypted on
 * load.
 */
using Microsoft.Win32;
using NLog;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;

namespace Welletec.AU.CacheProxyServer
{
	public static class ServiceConfig
	{

		/// <summary>
		/// Returned by GetConnection when a response arrives; on failure the exception message is
		/// returned instead.
		/// </summary>
		const string connectok = "Соединение установлено";
		public static string ServicePort { get; set; }  //Порт на котором будет работать сервис
		public static bool? IsUseProxy { get; set; }    //Флаг использования прокси-сервера при обновлении
		public static string Address { get; set; }  //Адрес прокси-сервера
		public static string Port { get; set; } //Порт прокси-севрера
		public static bool? IsUseCredentials { get; set; }  //Флаг авторизации на прокси
		public static string UserName { get; set; } //Логин на прокси
		public static string Password { get; set; } //Пароль на прокси

		public static void Configure()
		{
			LogoScreen();
			SettingsScreen();
		}

		/// <summary>
		/// Loads saved settings; returns false and logs if the key or the service port is missing.
		/// Proxy values that setup did not write (no proxy, or no credentials) load as null.
		/// </summary>
		public static bool GetConfiguration()
		{
			try
			{
				using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(@"SOFTWARE\WELLETEC\CSC3.0\CacheProxyServer\"))
				{
					ServicePort = rk.GetValue("ServicePort").ToString();
					// SetValue stores a bool as the string True or False, which Convert.ToBoolean
					// parses back; an absent value becomes false.
					IsUseProxy = Convert.ToBoolean(rk.GetValue("IsUseProxy"));
					Address = rk.GetValue("Address")?.ToString();
					Port = rk.GetValue("Port")?.ToString();
					IsUseCredentials = Convert.ToBoolean(rk.GetValue("IsUseCredentials"));
					UserName = rk.GetValue("UserName")?.ToString();
					Password = rk.GetValue("Password") is string password ? DPAPI.Decrypt(password) : null;
				}
			}
			catch (Exception exp)
			{
				LogManager.GetCurrentClassLogger().Error(exp);
				return false;
			}
			return true;
		}

		static void LogoScreen()
		{
			Console.WriteLine($"Кэширующий прокси-сервер для Сервисов АСКОН. Версия { Assembly.GetExecutingAssembly().GetName().Version }");
			Console.WriteLine("Copyright (C) WELLETEC 2022. Все права зарезервированы");
			Console.WriteLine();
		}

		static void SettingsScreen()
		{
			try
			{
				// CreateSubKey opens the key for writing, or creates it, so writing under
				// LocalMachine needs administrator rights.
				RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).CreateSubKey(@"SOFTWARE\WELLETEC\CSC3.0\CacheProxyServer\");
				Console.Write(@"Номер порта [7280]: ");
				ServicePort = Console.ReadLine();
				// Empty input falls back to 7280; any other text is kept as typed, with no check
				// that it is a number.
				if (String.IsNullOrEmpty(ServicePort))
					ServicePort = "7280";
				IsUseProxy = null;
				// ReadKey(true) does not echo, and keys other than Y or N are ignored, so the
				// prompt repeats until one of them is pressed.
				while (IsUseProxy == null)
				{
					Console.Write(@"Для подключения к интернет нужно использовать прокси-сервер? [Y/N]: ");
					var key = Console.ReadKey(true);
					if (key.KeyChar.ToString().ToUpper() == "Y")
						IsUseProxy = true;
					else if (key.KeyChar.ToString().ToUpper() == "N")
						IsUseProxy = false;
				}
				if (IsUseProxy == true)
				{
					Console.WriteLine();
					Console.Write(@"Адрес прокси-сервера (URL или IP): ");
					Address = Console.ReadLine();
					Console.Write(@"Номер порта прокси-сервера: ");
					Port = Console.ReadLine();

					Console.WriteLine();
					Console.Write(@"Имя пользователя если нужна авторизация: ");
					UserName = Console.ReadLine();
					// An empty user name means no credentials, and the password prompts are
					// skipped.
					if (!String.IsNullOrEmpty(UserName))
					{
						string password = "";
						string passwordconfirm = "";
						// Repeats until both entries match; two empty entries count as a match.
						while (true)
						{
							Console.Write(@"Пароль: ");
							password = HideCharacter();
							Console.WriteLine();
							Console.Write(@"Повторите пароль: ");
							passwordconfirm = HideCharacter();
							if (password != passwordconfirm)
							{
								Console.WriteLine();
								Console.Write(@"Пароли не совпадают, попробуем еще раз...");
							}
							else
							{
								Password = password;
								break;
							}
						}
						IsUseCredentials = true;
					}
					else
						IsUseCredentials = false;
					Console.WriteLine();
					Console.WriteLine();
					// The test uses the values just typed, before anything is saved.
					Console.WriteLine(GetConnection("http://ru.ru"));
				}
				Console.WriteLine();
				Console.WriteLine();
				Console.WriteLine(@"Для сохранения настроек нажмите любую клавишу или Ctrl+C для выхода без сохранения...");
				// Pressing Ctrl+C here ends the process before any registry write.
				Console.ReadKey();
				Console.WriteLine();
				Console.Write(@"Сохранение: ");
				rk.SetValue(@"ServicePort", ServicePort);
				rk.SetValue(@"IsUseProxy", IsUseProxy);
				// When the proxy is turned off, proxy values saved earlier stay in the registry;
				// GetConfiguration still loads them, but GetConnection ignores them while
				// IsUseProxy is false.
				if (IsUseProxy == true)
				{
					rk.SetValue(@"Address", Address);
					rk.SetValue(@"Port", Port);
					rk.SetValue(@"IsUseCredentials", IsUseCredentials);
					if (IsUseCredentials == true)
					{
						rk.SetValue(@"UserName", UserName);
						// The machine key lets any account on this machine decrypt the value,
						// including the service running as LocalSystem.
						rk.SetValue(@"Password", DPAPI.Encrypt(DPAPI.KeyType.MachineKey, Password));
					}
				}
				Console.WriteLine(@"OK");
				Console.Write(@"Перезапуск сервиса: ");
				using (ServiceController ctl = new ServiceController(@"WelletecEICCacheProxyServer"))
				{
					try
					{
						// A timeout in WaitForStatus throws, and so does reading Status when the
						// service is not installed; the catch below prints the inner message when
						// one exists.
						if (ctl.Status == ServiceControllerStatus.Running)
						{
							ctl.Stop();
							ctl.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
						}
						// Checked again after stopping, so a service that was running and one that
						// was already stopped are both started; any other status is left alone.
						if (ctl.Status == ServiceControllerStatus.Stopped)
						{
							ctl.Start();
							ctl.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
						}
						Console.WriteLine(@"OK");
					}
					catch (Exception e)
					{
						Console.WriteLine((e.InnerException ?? e).Message);
					}
					Console.WriteLine();
					Console.WriteLine();
					Console.Write(@"Для выхода нажмите любую клавишу...");
					Console.ReadKey();
				}
			}
			catch (Exception exp)
			{
				Console.WriteLine(exp.Message);
				Console.ReadKey();
			}
		}

		/// <summary>
		/// Prints an asterisk for every key, Enter included, and appends every key except Enter to
		/// the result as typed, control keys too.
		/// </summary>
		static string HideCharacter()
		{
			ConsoleKeyInfo key;
			string Result = "";
			do
			{
				key = Console.ReadKey(true);

				Console.Write(@"*");

				if (key.Key != ConsoleKey.Enter)
					Result += key.KeyChar.ToString();
			}
			while (key.Key != ConsoleKey.Enter);
			return Result;
		}

		public static string GetConnection(string ServerAddress)
		{
			WebProxy proxy = null;
			HttpWebRequest request = null;
			WebResponse response = null;
			string Result = "";
			try
			{
				// Without a proxy, request.Proxy stays null and the request goes out directly.
				if (IsUseProxy is true)
				{
					// Port must be a whole number and Address a host name or IP; otherwise the
					// exception's message is the result, as for a failed connection.
					proxy = new WebProxy(new UriBuilder("http", Address, Convert.ToInt32(Port)).Uri);
					if (IsUseCredentials is true)
					{
						proxy.Credentials = new NetworkCredential(UserName, Password);
					}
				}
				request = (HttpWebRequest)WebRequest.Create(ServerAddress);
				request.Method = "POST";
				request.Proxy = proxy;
				request.ContentType = "application/x-www-form-urlencoded";
				using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
				{
					streamWriter.Write("Operation=GetConnection");
					streamWriter.Flush();
					streamWriter.Close();
				}

				ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateServerCertificate);
				response = request.GetResponse();
				using (Stream responseStream = response.GetResponseStream())
				using (StreamReader streamReader = new StreamReader(responseStream))
				{
					// The response body is read and discarded; any response that arrives without
					// an exception counts as connected.
					streamReader.ReadToEnd();
					Result = connectok;
				}
			}
			catch (Exception e)
			{
				Result = e.Message;
			}
			finally
			{
				// Abort and Close release the connection whether the request succeeded or threw.
				request?.Abort();
				response?.Close();
				ServicePointManager.ServerCertificateValidationCallback -= new RemoteCertificateValidationCallback(ValidateServerCertificate);
			}

			return Result;
		}

		public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == SslPolicyErrors.None;
		}
	}
}
