// Stand-in for the CMS that hosts the page: its service locator and its logging to the server's output.
using System;
using System.Collections.Generic;

namespace EPiServer.ServiceLocation
{
	public class ServiceLocator
	{
		private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

		public static ServiceLocator Current { get; } = new ServiceLocator();

		public void Register<T>(T instance)
		{
			_instances[typeof(T)] = instance;
		}

		/// <summary>
		/// An unregistered type throws KeyNotFoundException here, where Episerver's locator throws
		/// ActivationException.
		/// </summary>
		public T GetInstance<T>()
		{
			return (T)_instances[typeof(T)];
		}
	}
}

namespace EPiServer.Logging
{
	public interface ILogger
	{
		void Error(string message);
		void Information(string message);
	}

	public static class LogManager
	{
		public static ILogger GetLogger()
		{
			return new ConsoleLogger();
		}

		private class ConsoleLogger : ILogger
		{
			public void Error(string message)
			{
				Console.Error.WriteLine("ERROR " + message);
			}

			public void Information(string message)
			{
				Console.WriteLine("INFO " + message);
			}
		}
	}
}
