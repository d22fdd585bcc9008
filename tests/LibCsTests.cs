/*
 * Tests two LibCs helpers. Getopt parses a command line of PcscBridge and is called repeatedly
 * until it returns -1. Optarg holds the value of the option just read, and Optind points at the
 * first argument left over. Logger is also checked: a child logger writes into its parent's log
 * file with a combined name, and only at or above the file's level.
 */
using System.IO;
using VeldaNix.LibCs;
using Xunit;

namespace PcscBridge.Tests
{
    public class LibCsTests
    {
        /// <summary>
        /// Part of the command-line table of PcscBridge: the action word may stand after or
        /// between options, and an optional value only counts when attached.
        /// </summary>
        [Fact]
        public void GetoptPermutesAndReadsOptionalValues()
        {
            // Each long option maps to the same character as in the short option string: i takes a
            // required value, P and v an optional one (double colon), and y takes none.
            LongOpt[] opts =
            {
                new LongOpt("instance", Argument.Required, null, 'i'),
                new LongOpt("pipe", Argument.Optional, null, 'P'),
                new LongOpt("verbose", Argument.Optional, null, 'v'),
                new LongOpt("all", Argument.No, null, 'y'),
            };
            // "run" stands between options, so after -1 Optind points at it.
            string[] args = { "--instance", "3", "run", "--verbose=6", "--pipe", "-v", "--all" };
            Getopt g = new Getopt("PcscBridge", args, "SCTP::n:s:i:d:a:p:o::m:k:yzTWv::wh", opts);
            g.Opterr = false;

            Assert.Equal('i', g.getopt());
            Assert.Equal("3", g.Optarg);
            Assert.Equal('v', g.getopt());
            Assert.Equal("6", g.Optarg);
            // "--pipe" is followed by "-v", which isn't taken as its value because an optional
            // value only counts when attached; -v comes next as an option of its own.
            Assert.Equal('P', g.getopt());
            Assert.Null(g.Optarg);
            Assert.Equal('v', g.getopt());
            Assert.Null(g.Optarg);
            Assert.Equal('y', g.getopt());
            Assert.Equal(-1, g.getopt());
            Assert.Equal("run", args[g.Optind]);

            // An unknown long option, an unknown short option and -i without its required value
            // each yield '?'. Opterr is false, so Getopt prints no messages.
            string[] bad = { "status", "--bogus", "-x", "-i" };
            g = new Getopt("PcscBridge", bad, "i:", opts);
            g.Opterr = false;
            Assert.Equal('?', g.getopt());
            Assert.Equal('?', g.getopt());
            Assert.Equal('?', g.getopt());
            Assert.Equal(-1, g.getopt());
            // The non-option "status" stands first and is left for the caller at Optind.
            Assert.Equal("status", bad[g.Optind]);
        }

        [Fact]
        public void LogFileKeepsItsLevel()
        {
            string file = Path.Combine(TestEnv.NewFolder("log"), "test.log");
            Logger logger = new Logger("LogTest");
            Logger child = new Logger(logger, "Child");
            // The parent opens the file at Info level; messages from the child and from the static
            // Warning go to this file as well.
            logger.openLogFile(Logger.Level.Info, file, false);

            child.info("visible {0}", 1);
            // Trace is below Info, so this line must not reach the file.
            child.trace("hidden {0}", 2);
            Logger.Warning("static {0}", 3);

            string text = File.ReadAllText(file);
            Assert.Contains("LogTest/Child: visible 1", text);
            Assert.DoesNotContain("hidden", text);
            Assert.Contains("static 3", text);
        }
    }
}
