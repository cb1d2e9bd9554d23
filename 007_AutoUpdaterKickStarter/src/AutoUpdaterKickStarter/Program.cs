/*
 * Entry point that parses the optional -U/--Url argument and hosts one Windows service that checks
 * that version URL. ServiceBase.Run blocks until the service control manager stops the service.
 */
using CommandLine;
using NLog;
using System;
using System.ServiceProcess;

namespace AutoUpdaterKickStarter
{
	static class Program
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		public const string Url = SharedUpdateChannel.VersionXmlUrl;

		private static void Main(string[] args)
		{
			try
			{
				logger.Info($"Command Line Arguments: {string.Join(", ", args)}");
				// Startup runs only when parsing succeeds; on bad arguments no service is run and
				// the process exits.
				Parser.Default.ParseArguments<Options>(args)
						.WithParsed(options => {
							Startup(options);
						});
			} 
			catch (Exception ex) {
				Console.Write(ex.Message);
			}
		}

		private static void Startup(Options options) {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new Service(options.Url) };
		    ServiceBase.Run(ServicesToRun);
		}

		private class Options
		{
			[Option('U', "Url", Required = false, Default = SharedUpdateChannel.VersionXmlUrl, HelpText = "URL for version check")]
			public string Url { get; set; }
		}
	}
}
