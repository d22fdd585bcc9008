/*
 * Entry point of an elevated Windows Forms tool for the PC/SC bridge configuration. Command-line
 * options are parsed into instance flags and a UI language is chosen. Then either a named
 * manual-reset event is set to ask a running instance to stop, or, after elevation and an
 * administrator check, a single instance is enforced through a named mutex. In that case
 * BridgeConfig is loaded, syslog and file logging are opened as it directs, and the form runs with
 * the same named event. The event name is the only link between a --stop process and the running
 * form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using VeldaNix.LibCs.Windows.Forms;
using VeldaNix.PCSC.Bridge;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge.Forms;
using VeldaNix.PCSC.Bridge.Link;

namespace PcscBridgeConfig
{
    public class Program
    {
        private const string ProgName = "PcscBridgeConfig";
        /// <summary>
        /// Name passed to AppUtils.IsSingleInstance; a second --run process that finds it taken
        /// exits.
        /// </summary>
        private const string MutexName = "VeldaNixPcscBridgeConfigRunning";
        /// <summary>
        /// Shared across processes by name: a --stop process sets it, and the main instance resets
        /// it before showing the form.
        /// </summary>
        private const string StopEventName = @"VeldaNixPcscBridgeConfigStop";
        /// <summary>
        /// Stays null unless the run path reaches construction.
        /// </summary>
        private static BridgeConfig bridgeConfig = null;
        private string lang;
        /// <summary>
        /// These flags are filled by ParseArgs; run is forced true later unless stop was given, and
        /// if both --run and --stop are passed, the stop branch wins.
        /// </summary>
        private bool run = false;
        private bool stop = false;
        private bool pause = false;

        public static Logger logger = new Logger("PcscBridgeConfig");

        [STAThread]
        private static void Main(string[] args)
        {
            Program program = new Program();
            program._Main(args);
        }

        private void _Main(string[] args)
        {
            // Registered first so that failures during argument parsing or configuration loading
            // are still logged as fatal.
            AppDomain.CurrentDomain.UnhandledException += (sender, eventArgs) =>
            {
                Logger.Fatal("Fatal exception in Application");
                Logger.Fatal(eventArgs.ExceptionObject.ToString());
            };

            Logger.UseFifo = true;

            if (!ParseArgs(args))
            {
                logger.fatal("Invalid parameters, exiting");
            }
            else
            {
                // The value is normalized to "fr" or "en" and stored back, so lang is never empty
                // after this.
                lang = SetLanguage(lang);

                if (!stop)
                    run = true;

                logger.info("{0} version {1}", ProgName, AppInfo.Version);

                // The constructor opens the event if it already exists; the initial false state
                // only applies when this call creates it.
                EventWaitHandle stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, StopEventName);

                if (stop)
                {
                    logger.info("Sending the stop signal...");
                    // The stopping process does nothing else with the event and falls through to
                    // the pause check and exit.
                    stopEvent.Set();
                }
                else if (!Uac.RunElevated(args))
                {
                    logger.fatal("Elevation failed, exiting");
                }
                else
                {
                    Uac uac = new Uac();
                    bool isAdmin = uac.IsRunAsAdmin();

                    // An administrator token is required even after RunElevated succeeds; without
                    // it, the tool logs and falls through to exit.
                    if (!isAdmin)
                    {
                        logger.fatal("PC/SC Bridge Configuration must be performed with administrative priviledges.");
                    }
                    else if (run)
                    {
                        if (!AppUtils.IsSingleInstance(MutexName))
                        {
                            // Maybe the user has double-clicked the executable and the program
                            // had not enough time to ensure there's no other instance.
                            // So we'll wait for 100 ms and retry.
                            Thread.Sleep(100);
                            if (!AppUtils.IsSingleInstance(MutexName))
                            {
                                logger.fatal("Another instance of the VeldaNix PC/SC Bridge Configuration tool is already running");
                                // This return skips the pause prompt and the final trace, unlike
                                // every other exit path.
                                AppUtils.RestorePreviousInstance();
                                return;
                            }
                        }

                        logger.debug("Preparing global config object");
                        BridgeConfig.Prepare();

                        logger.debug("Creating config object");
                        bridgeConfig = new BridgeConfig();

                        if (bridgeConfig.LogDebug)
                        {
                            VeldaNix.PCSC.Bridge.Library.Debug = true;
                            VeldaNix.PCSC.Bridge.Link.Library.Debug = true;
                        }

                        if (bridgeConfig.LogToSyslog)
                        {
                            logger.openSysLog(bridgeConfig.LogLevel);
                        }

                        if (bridgeConfig.LogToFile)
                        {
                            string filename = ProgName;
                            filename += ".log";
                            // For example, a LogDirectory of C:\Logs gives
                            // C:\Logs\PcscBridgeConfig.log.
                            filename = Path.Combine(bridgeConfig.LogDirectory, filename);
                            logger.trace("Logging to file {0}, level {1}", filename, bridgeConfig.LogLevel);
                            // LogByDate is passed through to the logger unchanged.
                            logger.openLogFile(bridgeConfig.LogLevel, filename, bridgeConfig.LogByDate);
                        }

                        // Reset the stop event
                        stopEvent.Reset();

                        // Standard init of a Windows Forms application
                        System.Windows.Forms.Application.EnableVisualStyles();
                        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

                        // Run the program logic
                        logger.trace("Launching VeldaNix PC/SC Bridge Config");
                        // Application.Run blocks on this STA thread until the form closes, so the
                        // cleanup below runs only afterwards.
                        System.Windows.Forms.Application.Run(new PcscBridgeConfigForm(isAdmin, bridgeConfig, stopEvent));
                        logger.trace("VeldaNix PC/SC Bridge Config has exited");

                        // Cleanup stuff
                        logger.debug("Cleaning stop event");
                        // Only the run path releases the handle; the stop path leaves it to
                        // process exit.
                        stopEvent.Close();
                        stopEvent.Dispose();

                        logger.debug("Done");
                    }
                }
            }

            // Honored after help, syntax errors, failed elevation and stop alike, so console users
            // can read the output.
            if (pause)
            {
                Console.WriteLine("Hit any key to exit.");
                Console.ReadKey();
            }

            logger.trace("Bye bye");
        }

        private void ShowHelp()
        {
            Console.WriteLine("Usage: {0} [action] [options]", ProgName);
            Console.WriteLine("\taction could be either:");
            Console.WriteLine("\t\t--run                Run the app. (default)");
            Console.WriteLine("\t\t--stop               Stop another running instance of the app.");
            Console.WriteLine("\toptions:");
            Console.WriteLine("\t\t--lang [en|fr]       Set language");
            Console.WriteLine("\t\t--verbose [level]    Enable trace/debug output");
            Console.WriteLine("\t\t--console            Show the diagnostic console");
            Console.WriteLine("\t\t--pause              Keep the console open after exiting");
        }

        /// <summary>
        /// Returns false on --help or an unrecognized option, which makes _Main log invalid
        /// parameters and skip all actions. Options are applied as they are read, so --console and
        /// --verbose take effect immediately.
        /// </summary>
        private bool ParseArgs(string[] args)
        {
            var longopts = new List<LongOpt>();
            longopts.Add(new LongOpt("run", Argument.No, null, 'r'));
            longopts.Add(new LongOpt("stop", Argument.No, null, 's'));
            longopts.Add(new LongOpt("lang", Argument.Required, null, 'l'));
            longopts.Add(new LongOpt("verbose", Argument.Optional, null, 'v'));
            longopts.Add(new LongOpt("console", Argument.No, null, 'c'));
            longopts.Add(new LongOpt("pause", Argument.No, null, 'p'));
            longopts.Add(new LongOpt("help", Argument.No, null, 'h'));

            // In "rsl:v::cph", the single colon makes l require an argument and the double colon
            // makes v take an optional one.
            var g = new Getopt(ProgName, args, "rsl:v::cph", longopts.ToArray());
            g.Opterr = true;

            int c;
            while ((c = g.getopt()) != -1)
            {
                string optarg = g.Optarg;
                // An attached optional argument can arrive with its separator, e.g. "-v=3" yields
                // "=3", which becomes "3" here.
                if (optarg != null && optarg.StartsWith("="))
                {
                    optarg = optarg.Substring(1);
                }

                switch (c)
                {
                    case 'r':
                        run = true;
                        break;

                    case 's':
                        stop = true;
                        break;

                    case 'p':
                        pause = true;
                        break;

                    case 'l':
                        lang = optarg;
                        break;

                    case 'c':
                        SystemConsole.Show();
                        break;

                    case 'v':
                        SystemConsole.Show();
                        // A bare --verbose gives Trace; a number is mapped through IntToLevel; an
                        // unparsable value keeps Trace.
                        Logger.ConsoleLevel = Logger.Level.Trace;
                        int level;
                        if ((optarg != null) && Int32.TryParse(optarg, out level))
                            Logger.ConsoleLevel = Logger.IntToLevel(level);
                        break;

                    case 'h':
                        ShowHelp();
                        // Help is treated as a parse failure so that no action runs afterwards.
                        return false;

                    default:
                        Console.WriteLine("Syntax error. Try {0} --help for help.", ProgName);
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Picks "fr" when no language is given and the current culture name starts with "fr-"
        /// (e.g. "fr-CA"), and "en" otherwise. Any value other than "fr" or "en", such as "de",
        /// falls back to "en".
        /// </summary>
        public static string SetLanguage(string lang)
        {
            Translation.DefaultCulture = new CultureInfo("en");

            if (String.IsNullOrEmpty(lang))
            {
                if (CultureInfo.CurrentCulture.Name.StartsWith("fr-"))
                    lang = "fr";
                else
                    lang = "en";
            }

            if (lang != "fr" && lang != "en")
            {
                lang = "en";
            }

            logger.info("Selecting language {0}", lang);
            // Only the calling thread's UI culture changes; the form runs on this same thread
            // through Application.Run.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);
            Translation.Culture = Thread.CurrentThread.CurrentUICulture;

            logger.debug("Loading translations...");
            // Catalogs are added after Translation.Culture is set, and before any form is created.
            Translation.AddCatalog(@"VeldaNix.LibCs.Windows.Forms");
            Translation.AddCatalog(ProgName);
            Translation.AddCatalog(@"BridgeForms");

            return lang;
        }
    }
}
