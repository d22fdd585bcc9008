/*
 * Entry point of a tray application that parses command-line options, picks a UI language,
 * optionally elevates, adds or removes auto-start, signals a running instance to stop, then
 * enforces a single instance and runs the tray form. Control runs straight through _Main, and most
 * failures or action-only runs jump to the shared Exit label, which can pause the console.
 * ParseArgs fills the option fields that _Main reads afterwards. A named manual-reset event,
 * shared across processes by name, carries the stop request and is handed to the tray form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.ServiceProcess;
using System.IO;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using VeldaNix.PCSC.Bridge;
using VeldaNix.PCSC.Bridge.Config;

namespace PcscBridgeTray
{
    public class Program
    {
        /// <summary>
        /// Static so that the static SetLanguage can log through the same instance.
        /// </summary>
        static public Logger logger = new Logger("PcscBridgeTray");

        private const string ProgName = "PcscBridgeTray";
        /// <summary>
        /// Name of the mutex checked by AppUtils.IsSingleInstance to detect another running tray.
        /// </summary>
        private const string MutexName = "VeldaNixPcscBridgeTrayRunning";
        /// <summary>
        /// The event is named so that a separate process started with --stop opens the same system
        /// event as the running tray.
        /// </summary>
        private const string StopEventName = "VeldaNixPcscBridgeTrayStop";

        static private BridgeConfig bridgeConfig;

        /// <summary>
        /// Option state set only by ParseArgs; all flags stay false and lang null unless the
        /// matching option is given.
        /// </summary>
        private string lang;
        private bool run;
        private bool stop;
        private bool elevate;
        private bool install;
        private bool uninstall;
        private bool quiet;
        private bool pause;

        [STAThread]
        static void Main(string[] args)
        {
            Program program = new Program();
            program._Main(args);
        }

        private void _Main(string[] args)
        {
            Logger.UseFifo = true;

            // Registered before argument parsing so that even failures during parsing are logged
            // as fatal.
            AppDomain.CurrentDomain.UnhandledException += (object sender, UnhandledExceptionEventArgs eventArgs) =>
            {
                Logger.Fatal("Fatal exception in Application");
                Logger.Fatal(eventArgs.ExceptionObject.ToString());
            };

            if (!ParseArgs(args))
            {
                logger.fatal("Invalid parameters, exiting");
                goto Exit;
            }

            lang = SetLanguage(lang);

            logger.info("{0} version {1}", ProgName, AppInfo.Version);

            // Elevation is attempted only with --elevate; on failure nothing else runs, but on
            // success this process continues below.
            if (elevate && !Uac.RunElevated(args, false, true))
            {
                logger.fatal("Elevation failed, exiting");
                goto Exit;
            }

            Uac uac = new Uac();
            bool is_admin = uac.IsRunAsAdmin();

            // Created before any action so that --stop can set it; if another process already
            // created the event, this opens that one.
            EventWaitHandle stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, StopEventName);

            // The privilege check comes before the both-flags check, so a non-admin passing both
            // gets the privilege message.
            if (install || uninstall)
            {
                if (!is_admin)
                {
                    logger.fatal("Install/Uninstall must be performed with administrative priviledges.");
                    logger.fatal("Try again, adding --elevate flag to request priviledge escalation.");
                    goto Exit;
                }
            }

            if (install && uninstall)
            {
                logger.fatal("Select either --install or --uninstall, not both.");
                goto Exit;
            }

            if (install)
            {
                logger.info("Adding to auto-start...");

                AppUtils.RegisterForAutoStart(true);

                logger.info("Done");
            }

            if (uninstall)
            {
                logger.info("Removing from auto-start...");

                // Uninstall calls the unregister method with both true and false, while install
                // registers only with true.
                AppUtils.UnregisterForAutoStart(true);
                AppUtils.UnregisterForAutoStart(false);

                logger.info("Done");
            }

            if (stop)
            {
                logger.info("Sending the stop signal...");

                stopEvent.Set();
            }

            // Action-only runs end here unless --run is also given. A launch with no action flags
            // leaves run false but falls through and starts the tray.
            if (!run && (stop || install || uninstall))
                goto Exit;

            // A second check 100 ms later lets the launch go ahead if the current holder exits
            // within that time.
            if (!AppUtils.IsSingleInstance(MutexName))
            {
                Thread.Sleep(100);
                if (!AppUtils.IsSingleInstance(MutexName))
                {
                    logger.fatal("Another instance of the VeldaNix PC/SC Bridge tray is already running");
                    AppUtils.RestorePreviousInstance();

                    // Returns directly instead of jumping to Exit, so --pause and the final trace
                    // are skipped and stopEvent is not closed.
                    return;
                }
            }

            // Global config preparation happens only when running as admin; the per-instance
            // config below is created either way.
            if (is_admin)
            {
                logger.debug("Preparing global config object");

                BridgeConfig.Prepare();
            }

            logger.debug("Creating config object");

            bridgeConfig = new BridgeConfig();

            if (bridgeConfig.LogToFile)
            {
                // Example: LogDirectory "C:\logs" gives "C:\logs\PcscBridgeTray.log".
                string logFileName = Program.ProgName;
                logFileName += ".log";
                logFileName = Path.Combine(bridgeConfig.LogDirectory, logFileName);

                logger.trace("Logging to file {0}, level {1}", logFileName, bridgeConfig.LogLevel);

                logger.openLogFile(bridgeConfig.LogLevel, logFileName, bridgeConfig.LogByDate);
            }

            // Clears any stop signal still set, including one set just above by "--stop --run", so
            // the new tray does not stop at once.
            stopEvent.Reset();
            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            logger.trace("Launching VeldaNix PC/SC Bridge tray");

            // Blocks until the form's message loop ends.
            Application.Run(new PcscBridgeTrayForm(is_admin, bridgeConfig, stopEvent, quiet));

            logger.trace("VeldaNix PC/SC Bridge tray has exited");

            logger.debug("Cleaning stop event");

            stopEvent.Close();
            stopEvent.Dispose();

            logger.debug("Done");

        // Shared exit path for parse errors, failed elevation or privilege checks, and action-only
        // runs.
        Exit:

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
            Console.WriteLine("\t\t--install            Register the app. for auto-start (must be admin)");
            Console.WriteLine("\t\t--uninstall          Unregister the app. from auto-start (must be admin)");
            Console.WriteLine("\toptions:");
            Console.WriteLine("\t\t--elevate            User->Admin elevation");
            Console.WriteLine("\t\t--no-splash          Disable the splash screen");
            Console.WriteLine("\t\t--lang [en|fr]       Set language");
            Console.WriteLine("\t\t--verbose [level]    Enable trace/debug output");
            Console.WriteLine("\t\t--console            Show the diagnostic console");
            Console.WriteLine("\t\t--pause              Keep the console open after exiting");
        }

        private bool ParseArgs(string[] args)
        {
            List<LongOpt> opts = new List<LongOpt>();
            opts.Add(new LongOpt("run", Argument.No, null, 'r'));
            opts.Add(new LongOpt("stop", Argument.No, null, 's'));
            opts.Add(new LongOpt("install", Argument.No, null, 'i'));
            opts.Add(new LongOpt("uninstall", Argument.No, null, 'u'));
            opts.Add(new LongOpt("elevate", Argument.No, null, 'e'));
            opts.Add(new LongOpt("no-splash", Argument.No, null, 'q'));
            opts.Add(new LongOpt("lang", Argument.Required, null, 'l'));
            opts.Add(new LongOpt("verbose", Argument.Optional, null, 'v'));
            opts.Add(new LongOpt("console", Argument.No, null, 'c'));
            opts.Add(new LongOpt("pause", Argument.No, null, 'p'));
            opts.Add(new LongOpt("help", Argument.No, null, 'h'));

            // Short options mirror the long ones: "l:" requires an argument and "v::" takes an
            // optional one.
            Getopt getopt = new Getopt(ProgName, args, "rsiueql:v::cph", opts.ToArray());
            getopt.Opterr = true;
            int c;

            while ((c = getopt.getopt()) != -1)
            {
                string optarg = getopt.Optarg;

                // An argument that arrives as "=fr" becomes "fr" before the switch sees it.
                if (optarg != null)
                    if (optarg.StartsWith("="))
                        optarg = optarg.Substring(1);

                switch (c)
                {
                    case 'r':
                        run = true;
                        break;

                    case 's':
                        stop = true;
                        break;

                    case 'i':
                        install = true;
                        break;

                    case 'u':
                        uninstall = true;
                        break;

                    case 'e':
                        elevate = true;
                        break;

                    case 'p':
                        pause = true;
                        break;

                    case 'q':
                        quiet = true;
                        break;

                    case 'l':
                        lang = optarg;
                        break;

                    case 'c':
                        SystemConsole.Show();
                        break;

                    // Without a value, or with a non-numeric one, the console level stays Trace; a
                    // number such as "--verbose=2" is mapped through Logger.IntToLevel.
                    case 'v':
                        SystemConsole.Show();
                        // Allow everything to the console
                        Logger.ConsoleLevel = Logger.Level.Trace;
                        // Support for log level with value
                        {
                            int level;
                            if ((optarg != null) && int.TryParse(optarg, out level))
                                Logger.ConsoleLevel = Logger.IntToLevel(level);
                        }
                        break;

                    // Returning false makes _Main also log "Invalid parameters" and go to Exit.
                    case 'h':
                        ShowHelp();
                        return false;

                    // Any code without a case, such as one Getopt returns for an unknown option,
                    // is treated as a syntax error.
                    default:
                        Console.WriteLine("Syntax error. Try {0} --help for help.", ProgName);
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resolves the language, applies it as the UI culture and loads the catalogs, returning
        /// the chosen code. Only "fr" and "en" come out: null or empty uses the system culture, so
        /// "fr-CA" gives "fr" and "de-DE" gives "en". A request such as "de" is replaced by "en".
        /// </summary>
        public static string SetLanguage(string lang)
        {
            Translation.DefaultCulture = new System.Globalization.CultureInfo("en");

            // The language (request)
            if (String.IsNullOrEmpty(lang))
            {
                // A bare culture name "fr" does not start with "fr-", so it falls through to "en".
                if (System.Globalization.CultureInfo.CurrentCulture.Name.StartsWith("fr-"))
                    lang = "fr";
                else
                    lang = "en";
            }
            if ((lang != "fr") && (lang != "en"))
                lang = "en";

            // Let's apply this setting
            logger.info("Selecting language {0}", lang);
            // The UI culture is set before the catalogs are added, and Translation.Culture copies
            // it.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(lang);
            Translation.Culture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            logger.debug("Loading translations...");
            // Three catalogs are loaded after the culture is set: the forms library's, this
            // program's and the bridge forms'.
            Translation.AddCatalog("VeldaNix.LibCs.Windows.Forms");
            Translation.AddCatalog(Program.ProgName);
            Translation.AddCatalog("BridgeForms");

            return lang;
        }
    }
}
