/*
 * Starts the program: when the first argument is "Config", in any letter case, it runs the console
 * setup; otherwise Topshelf hosts CacheProxy as a Windows service. Pause and continue are mapped
 * onto the same Stop and Start calls as a full stop and start.
 */
using System;
using NLog;
using Topshelf;

namespace Welletec.AU.CacheProxyServer
{
	public class ServiceHost
	{
		public static void Main(string[] args)
		{
			if (args.Length > 0 && args[0].Equals("Config", StringComparison.InvariantCultureIgnoreCase))
				ServiceConfig.Configure();
			else
				HostFactory.Run(x =>
				{
					x.Service<CacheProxy>(s =>
					{
						s.ConstructUsing(_ => new CacheProxy());
						s.WhenStarted(service => service.Start());
						// Continuing calls Start again and pausing calls Stop, so a paused proxy
						// is fully stopped.
						s.WhenContinued(service => service.Start());
						s.WhenStopped(service => service.Stop());
						s.WhenPaused(service => service.Stop());
						s.WhenShutdown(service => service.Stop());
					});
					x.OnException(exp =>
					{
						LogManager.GetCurrentClassLogger().Error(exp);
					});
					x.SetStartTimeout(new TimeSpan(hours: 0, minutes: 1, seconds: 0));
					x.SetStopTimeout(new TimeSpan(hours: 0, minutes: 2, seconds: 0));
					// ServiceConfig restarts the service under this name, so the two must stay
					// equal.
					x.SetServiceName("WelletecEICCacheProxyServer");
					x.SetDisplayName("WELLETEC. Прокси-сервер кэширования обновлений");
					x.SetDescription("Сервер. Обслуживание рабочих станций");
					x.RunAsLocalSystem();
					x.StartAutomatically();
					x.EnablePauseAndContinue();
					x.EnableShutdown();
					// After a crash the service restarts up to three times, two minutes apart, and
					// the failure count resets after one day.
					x.EnableServiceRecovery(r =>
					{
						r.OnCrashOnly();
						r.RestartService(delayInMinutes: 2);
						r.RestartService(delayInMinutes: 2);
						r.RestartService(delayInMinutes: 2);
						r.SetResetPeriod(1);
					});
				});
		}
	}
}
