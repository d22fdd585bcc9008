/*
 * Checks a message against the logger's level, formats it once, and hands it to the console and to
 * each output whose level allows it. Outputs opened on a logger without parent go into one static
 * list, while outputs opened on a child are found by walking the parent chain from the writing
 * logger, so a child's outputs also serve its descendants. One static lock serialises writing,
 * opening outputs and the queue that holds early messages until an output opens. The static
 * methods write through a nameless default logger created on first use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Logger with a name, an optional parent, and outputs (console, files, syslog, event log).
    /// A message goes to the console when its level is within ConsoleLevel, to the outputs opened
    /// by a root logger (shared by every logger of the process), and to the outputs opened by this
    /// logger and its parents. A higher level means more detail: Debug is the most detailed.
    /// </summary>
    public class Logger
    {
        public enum Level
        {
            None = -1,
            Fatal = 0,
            Error = 1,
            Warning = 2,
            Notice = 3,
            Info = 4,
            Trace = 5,
            Debug = 6
        }

        /// <summary>
        /// Each output has its own most detailed level, which the caller checks before calling
        /// Write.
        /// </summary>
        private abstract class Output
        {
            public Level level;
            public abstract void Write(DateTime when, Level msgLevel, string name, string text);
        }

        private class FileOutput : Output
        {
            private readonly string fileName;
            private readonly bool byDate;

            public FileOutput(string fileName, bool byDate)
            {
                this.fileName = fileName;
                this.byDate = byDate;
            }

            public override void Write(DateTime when, Level msgLevel, string name, string text)
            {
                string path = fileName;
                // A daily file sits next to the given name: "logs/app.log" becomes
                // "logs/app-YYYYMMDD.log" for the message's date.
                if (byDate)
                    path = Path.Combine(Path.GetDirectoryName(fileName), string.Format("{0}-{1:yyyyMMdd}{2}", Path.GetFileNameWithoutExtension(fileName), when, Path.GetExtension(fileName)));
                lock (this)
                {
                    try
                    {
                        // The file is opened again for each line; when appending fails, the
                        // message is lost for this output.
                        File.AppendAllText(path, Format(when, msgLevel, name, text) + Environment.NewLine);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private class SysLogOutput : Output
        {
            private readonly UdpClient client = new UdpClient();
            private readonly string host;
            private readonly int port;
            private readonly bool localTime;
            /// <summary>
            /// Indexed by Level (Fatal 0 to Debug 6): Fatal maps to severity 2, Error 3, Warning 4,
            /// Notice 5, Info 6, and Trace and Debug both to 7.
            /// </summary>
            private static readonly int[] Severities = { 2, 3, 4, 5, 6, 7, 7 };

            public SysLogOutput(string host, int port, bool localTime)
            {
                // An empty host means the local machine, and port 0 means the standard syslog port
                // 514.
                this.host = string.IsNullOrEmpty(host) ? "127.0.0.1" : host;
                this.port = (port == 0) ? 514 : port;
                this.localTime = localTime;
            }

            public override void Write(DateTime when, Level msgLevel, string name, string text)
            {
                /* RFC 3164: <PRI>TIMESTAMP HOST TAG: MSG, facility user (1) */
                int severity = Severities[(int)msgLevel];
                DateTime stamp = localTime ? when : when.ToUniversalTime();
                // The priority is facility user (1) times 8 plus severity, so a Warning gives
                // <12>; the timestamp uses invariant month names and is in UTC unless localTime is
                // set.
                string message = string.Format("<{0}>{1} {2} {3}[{4}]: {5}", 8 + severity, stamp.ToString("MMM dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                    Environment.MachineName, Process.GetCurrentProcess().ProcessName, Process.GetCurrentProcess().Id, (name != null ? name + ": " : "") + text);
                byte[] data = Encoding.UTF8.GetBytes(message);
                try
                {
                    client.Send(data, data.Length, host, port);
                }
                catch (Exception)
                {
                }
            }
        }

        private class EventLogOutput : Output
        {
            private readonly EventLog eventLog;

            public EventLogOutput(string logName, string source)
            {
                eventLog = new EventLog(logName) { Source = source };
            }

            public override void Write(DateTime when, Level msgLevel, string name, string text)
            {
                // Fatal and Error become Error entries, Warning stays Warning, and every more
                // detailed level is Information.
                EventLogEntryType type = (msgLevel <= Level.Error) ? EventLogEntryType.Error : (msgLevel == Level.Warning) ? EventLogEntryType.Warning : EventLogEntryType.Information;
                try
                {
                    eventLog.WriteEntry((name != null ? name + ": " : "") + text, type);
                }
                catch (Exception)
                {
                }
            }
        }

        private static readonly object sync = new object();
        private static readonly List<Output> globalOutputs = new List<Output>();
        private static readonly Queue<Tuple<DateTime, Level, string, string>> fifo = new Queue<Tuple<DateTime, Level, string, string>>();
        /// <summary>
        /// Once the queue holds more than this many messages the oldest is dropped, so the latest
        /// 1000 remain.
        /// </summary>
        private const int FifoMax = 1000;
        /// <summary>
        /// Created by the Default property on first use and then shared by the static methods.
        /// </summary>
        private static Logger defaultLogger;

        /// <summary>
        /// Keeps the messages logged before the first output is opened, and writes them into
        /// that output once it is there.
        /// </summary>
        public static bool UseFifo { get; set; }

        /// <summary>
        /// The most detailed level written to the console (standard error).
        /// </summary>
        public static Level ConsoleLevel { get; set; } = Level.Warning;

        /// <summary>
        /// The most detailed level this logger writes, whatever its outputs accept.
        /// </summary>
        public Level level = Level.Debug;

        private readonly Logger parent;
        private readonly string name;
        private readonly List<Output> outputs = new List<Output>();

        public Logger() : this(null, null, null)
        {
        }

        public Logger(string name) : this(null, null, name)
        {
        }

        public Logger(Logger parent, string name) : this(parent, null, name)
        {
        }

        public Logger(Logger parent, object owner, string context)
        {
            this.parent = parent;
            // The level is copied when the child is made; changing the parent's level later does
            // not reach the child.
            if (parent != null)
                level = parent.level;
            // An owner of type Reader with context "slot0" gives "Reader(slot0)", and under a
            // parent named "Bridge" this becomes "Bridge/Reader(slot0)"; with no context only the
            // type name is used.
            if (owner != null)
                name = string.IsNullOrEmpty(context) ? owner.GetType().Name : string.Format("{0}({1})", owner.GetType().Name, context);
            else
                name = context;
            if ((parent != null) && (parent.name != null))
                name = (name == null) ? parent.name : parent.name + "/" + name;
        }

        private static Logger Default
        {
            get
            {
                lock (sync)
                {
                    if (defaultLogger == null)
                        defaultLogger = new Logger();
                    return defaultLogger;
                }
            }
        }

        public static Level IntToLevel(int value)
        {
            // Numbers outside the range clamp: -5 gives None and 9 gives Debug.
            if (value < (int)Level.Fatal)
                return Level.None;
            if (value > (int)Level.Debug)
                return Level.Debug;
            return (Level)value;
        }

        /// <summary>
        /// Reads a level from its number ("6") or its name ("trace", "Info").
        /// </summary>
        public static Level StringToLevel(string value)
        {
            int number;
            // Numbers are tried first and clamped; names ignore case; any other text falls back to
            // Trace.
            if (int.TryParse(value, out number))
                return IntToLevel(number);
            Level result;
            if (Enum.TryParse(value, true, out result))
                return result;
            return Level.Trace;
        }

        private static string Format(DateTime when, Level msgLevel, string name, string text)
        {
            return string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", when, msgLevel.ToString().ToUpper(), (name != null) ? name + ": " : "", text);
        }

        private void Open(Output output)
        {
            lock (sync)
            {
                // A logger without parent puts the output in the shared list, so it also receives
                // messages from loggers outside its own chain.
                if (parent == null)
                    globalOutputs.Add(output);
                else
                    outputs.Add(output);
                // The whole queue is drained into the output being opened; queued messages above
                // its level are discarded, not kept for later outputs.
                while (fifo.Count > 0)
                {
                    var m = fifo.Dequeue();
                    if (m.Item2 <= output.level)
                        output.Write(m.Item1, m.Item2, m.Item3, m.Item4);
                }
            }
        }

        public void openLogFile(Level level, string fileName, bool byDate)
        {
            Open(new FileOutput(fileName, byDate) { level = level });
        }

        public void openSysLog(Level level, string host = null, int port = 514, bool localTime = false)
        {
            Open(new SysLogOutput(host, port, localTime) { level = level });
        }

        public void openEventLog(Level level, string logName, string source)
        {
            try
            {
                Open(new EventLogOutput(logName, source) { level = level });
            }
            catch (Exception e)
            {
                // Reported through this same logger, so it reaches only the console and outputs
                // already open.
                warning("Event log {0} is not available ({1})", logName, e.Message);
            }
        }

        private void Write(Level msgLevel, string format, object[] args)
        {
            // Checked before formatting, so filtered messages never reach string.Format.
            if (msgLevel > level)
                return;
            // Without arguments the format is used as is, so braces in a plain message are not
            // parsed.
            string text = ((args == null) || (args.Length == 0)) ? format : string.Format(format, args);
            DateTime when = DateTime.Now;
            lock (sync)
            {
                if (msgLevel <= ConsoleLevel)
                    Console.Error.WriteLine(Format(when, msgLevel, name, text));
                bool written = false;
                foreach (Output output in globalOutputs)
                    if (msgLevel <= output.level)
                    {
                        output.Write(when, msgLevel, name, text);
                        written = true;
                    }
                // Walks from this logger up to the root; a logger without parent never fills its
                // own list, so the walk reaches no shared output a second time.
                for (Logger l = this; l != null; l = l.parent)
                    foreach (Output output in l.outputs)
                        if (msgLevel <= output.level)
                        {
                            output.Write(when, msgLevel, name, text);
                            written = true;
                        }
                // Queued only when no output took the message and no shared output exists yet.
                if (UseFifo && !written && (globalOutputs.Count == 0))
                {
                    fifo.Enqueue(Tuple.Create(when, msgLevel, name, text));
                    if (fifo.Count > FifoMax)
                        fifo.Dequeue();
                }
            }
        }

        public void fatal(string format, params object[] args) { Write(Level.Fatal, format, args); }
        public void error(string format, params object[] args) { Write(Level.Error, format, args); }
        public void warning(string format, params object[] args) { Write(Level.Warning, format, args); }
        public void info(string format, params object[] args) { Write(Level.Info, format, args); }
        public void trace(string format, params object[] args) { Write(Level.Trace, format, args); }
        public void debug(string format, params object[] args) { Write(Level.Debug, format, args); }

        /// <summary>
        /// These go through the nameless default logger, so their messages carry no name and reach
        /// the console and the shared outputs.
        /// </summary>
        public static void Fatal(string format, params object[] args) { Default.fatal(format, args); }
        public static void Error(string format, params object[] args) { Default.error(format, args); }
        public static void Warning(string format, params object[] args) { Default.warning(format, args); }
        public static void Info(string format, params object[] args) { Default.info(format, args); }
        public static void Trace(string format, params object[] args) { Default.trace(format, args); }
        public static void Debug(string format, params object[] args) { Default.debug(format, args); }
    }
}
