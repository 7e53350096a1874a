/*
 * Reads the executor's settings from the application configuration's appSettings section on every
 * property access, with nothing cached. The integer settings go through int.Parse, so a missing or
 * non-numeric value throws when read. The token list comes from one value split at each semicolon.
 */
using System.Configuration;
using System.Collections.Generic;

namespace TELMELIN.CloudTaskParallelism.Server.HpcExecutor
{
	public static class AppSettings
	{
		public static string HpcHeadAddress
		{
			get { return ConfigurationManager.AppSettings["HpcHeadAddress"]; }
		}

		public static string HpcFilePath
		{
			get { return ConfigurationManager.AppSettings["HpcFilePath"]; }
		}

		public static string HpcKernelPath
		{
			get { return ConfigurationManager.AppSettings["HpcKernelPath"]; }
		}

		public static string HpcKernelExe
		{
			get { return ConfigurationManager.AppSettings["HpcKernelExe"]; }
		}

		public static string HpcUserName
		{
			get { return ConfigurationManager.AppSettings["HpcUserName"]; }
		}

		public static int MinTaksPerCore
		{
			get { return int.Parse(ConfigurationManager.AppSettings["MinTaksPerCore"]); }
		}

		/// <summary>
		/// Milliseconds: HpcScheduler compares it with the elapsed time of one wait.
		/// </summary>
		public static int WaitTimeout
		{
			get { return int.Parse(ConfigurationManager.AppSettings["WaitTimeout"]); }
		}

		/// <summary>
		/// Milliseconds passed to Thread.Sleep between job state polls.
		/// </summary>
		public static int PollPeriod
		{
			get { return int.Parse(ConfigurationManager.AppSettings["PollPeriod"]); }
		}

		public static ICollection<string> GrantedAuthorizationTokens
		{
			get { return ConfigurationManager.AppSettings["GrantedAuthorizationTokens"].Split(';'); }
		}
	}
}
