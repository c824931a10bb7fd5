/*
 * Console entry point that reads "/switch:value" arguments into settings with defaults (company A,
 * user AUTO), checks that a company and an action are set, then hands every setting to runAction
 * and calls Run. Unknown arguments are ignored.
 */
using System;
using System.Reflection;

using NLog;
using NLog.Layouts;


namespace Zalrifen.CMAutomation
{
	internal class Program
	{
		public static Logger logger = LogManager.GetCurrentClassLogger();

		static void Main(string[] args)
		{
			Console.WriteLine("Card Manager Automation");
			Console.WriteLine(string.Format("Version {0}", Assembly.GetExecutingAssembly().GetName().Version));

			var company = "A";
			var UserName = "AUTO";
			var Test = false;
			var ToPrinter = false;
			var Trace = false;


			var ActionName = "";
			var Parameters = "";

			foreach (var arg in args)
			{
				// Splits on every colon, so a value that contains a colon is cut short: "/p:a:b"
				// keeps only "a". Switches are lower-cased and trimmed, but values keep their
				// case.
				var p = arg.Split(':');
				p[0] = p[0].ToLower().Trim();

				switch (p[0])
				{
					case "/d":
						// A switch with no colon, such as "/d", leaves the default or earlier
						// value in place.
						if (p.Length < 2)
						{
							break;
						}
						company = p[1].Trim();
						break;
					case "/u":
						if (p.Length < 2)
						{
							break;
						}
						UserName = p[1].Trim();
						break;
					case "/a":
						if (p.Length < 2)
						{
							break;
						}
						ActionName = p[1].Trim();
						break;
					case "/p":
						if (p.Length < 2)
						{
							break;
						}
						Parameters = p[1].Trim();
						break;
					case "/trace":
						Trace = true;
						// Sets both NLog level variables to Trace and then reconfigures loggers
						// that already exist, so the Trace output below is written.
						LogManager.Configuration.Variables["consoleloglevel"] = new SimpleLayout("Trace");
						LogManager.Configuration.Variables["fileloglevel"] = new SimpleLayout("Trace");
						LogManager.ReconfigExistingLoggers();
						break;
					case "/t":
						Test = true;
						break;
					case "/print":
						ToPrinter = true;
						break;
				}//switch
			}//for

			// Only "/d:" with an empty value can make this empty, because the default is A.
			if (company == "")
			{
				logger.Error("No company letter specified");
				return;
			}

			if (ActionName == "")
			{
				logger.Error("No action specified");
				return;
			}

			logger.Info("Company " + company);
			logger.Info("UserName " + UserName);
			logger.Info("ActionName " + ActionName);
			logger.Info("Parameters " + Parameters);

			logger.Trace(string.Format("Trace {0}", Trace));
			logger.Trace(string.Format("Test {0}", Test));
			logger.Trace(string.Format("ToPrinter {0}", ToPrinter));


			var actions = new runAction(company, ActionName, Test, Parameters, ToPrinter, UserName);
			actions.Run(Trace);

		} //Main
	} //class Program
} //namespace Zalrifen.CMAutomation
