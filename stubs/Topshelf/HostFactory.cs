// Stand-in for Topshelf, which is not served here: only the members that ServiceHost.Main calls.
// HostFactory.Run runs the service in the console until Ctrl+C. Names, timeouts, run-as, start mode,
// pause/continue, shutdown and recovery are only recorded for a Windows service control manager,
// which is not here, and have no effect.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Topshelf
{
	public static class HostFactory
	{
		/// <summary>
		/// Ignores the command line, so there are no install, uninstall or other verbs, and returns
		/// nothing, whereas Topshelf's Run parses the arguments and returns an exit code.
		/// </summary>
		public static void Run(Action<HostConfigurator> configure)
		{
			var host = new HostConfigurator();
			configure(host);
			host.Run();
		}
	}

	public class HostConfigurator
	{
		Action start, stop;
		Action<Exception> onException = e => Console.WriteLine(e);
		public string ServiceName, DisplayName, Description;
		public TimeSpan StartTimeout, StopTimeout;
		public bool RunsAsLocalSystem, StartsAutomatically, CanPauseAndContinue, CanShutdown;
		public ServiceRecoveryConfigurator Recovery;

		public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
		{
			var service = new ServiceConfigurator<T>();
			configure(service);
			T instance = null;
			start = () => service.Started(instance = service.Factory(ServiceName));
			stop = () => service.Stopped(instance);
		}

		public void OnException(Action<Exception> action) { onException = action; }
		public void SetStartTimeout(TimeSpan timeout) { StartTimeout = timeout; }
		public void SetStopTimeout(TimeSpan timeout) { StopTimeout = timeout; }
		public void SetServiceName(string name) { ServiceName = name; }
		public void SetDisplayName(string name) { DisplayName = name; }
		public void SetDescription(string description) { Description = description; }
		public void RunAsLocalSystem() { RunsAsLocalSystem = true; }
		public void StartAutomatically() { StartsAutomatically = true; }
		public void EnablePauseAndContinue() { CanPauseAndContinue = true; }
		public void EnableShutdown() { CanShutdown = true; }
		public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) { configure(Recovery = new ServiceRecoveryConfigurator()); }

		internal void Run()
		{
			var stopped = new ManualResetEvent(false);
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
			if (!Try(start))
				return;
			Console.WriteLine($"{DisplayName} работает. Для остановки нажмите Ctrl+C.");
			stopped.WaitOne();
			Try(stop);
		}

		bool Try(Action action)
		{
			try { action(); return true; }
			catch (Exception e) { onException(e); return false; }
		}
	}

	public class ServiceConfigurator<T> where T : class
	{
		internal Func<string, T> Factory;
		internal Action<T> Started, Stopped, Continued, Paused, Shutdown;

		public void ConstructUsing(Func<string, T> factory) { Factory = factory; }
		public void WhenStarted(Action<T> action) { Started = action; }
		public void WhenStopped(Action<T> action) { Stopped = action; }
		public void WhenContinued(Action<T> action) { Continued = action; }
		public void WhenPaused(Action<T> action) { Paused = action; }
		public void WhenShutdown(Action<T> action) { Shutdown = action; }
	}

	public class ServiceRecoveryConfigurator
	{
		public bool CrashOnly;
		public List<int> RestartDelaysInMinutes = new List<int>();
		public int ResetPeriodInDays;

		public void OnCrashOnly() { CrashOnly = true; }
		public void RestartService(int delayInMinutes) { RestartDelaysInMinutes.Add(delayInMinutes); }
		public void SetResetPeriod(int days) { ResetPeriodInDays = days; }
	}
}
