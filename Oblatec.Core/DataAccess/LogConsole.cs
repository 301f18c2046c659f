/*
 * Attaches a logger provider that writes every Entity Framework log message, at any level, to the
 * console.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Data.Common;

namespace Oblatec.Core.DataAccess
{
	public static class DbContextExtensions
	{
		/// <summary>
		/// Static, so the provider is added only by the first context that calls LogToConsole in
		/// the process; each later call returns at once.
		/// </summary>
		private static bool providerHasBeenAdded = false;
		public static void LogToConsole(this DbContext context) 
			{
			if (providerHasBeenAdded) return;
			var serviceProvider = context.GetInfrastructure<IServiceProvider>();
			var loggerFactory = serviceProvider.GetService<ILoggerFactory>();
			loggerFactory.AddProvider(new EFLoggerProvider());
			providerHasBeenAdded = true;
			}
	}

	public class EFLoggerProvider : ILoggerProvider
	{
		public ILogger CreateLogger(string categoryName) => new EFLogger();
		public void Dispose() { }

		private class EFLogger : ILogger
		{
			public bool IsEnabled(LogLevel logLevel) =>
				true;
			public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
				{
				Console.WriteLine(formatter(state, exception));
				}
			public IDisposable BeginScope<TState>(TState state) 
				{ 
				// Scopes are not tracked, so callers get no disposable to end one with.
				return null;
				}
			}
	}
}
