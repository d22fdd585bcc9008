/*
 * The Getopt constructor reorders the caller's argv array in place so that all options and their
 * separate values come first, then a "--" if one was given, then the other words. getopt() is then
 * called repeatedly; each call returns one option character or long-option value and sets Optarg,
 * Optind and Optopt, until it returns -1. LongOpt describes one long option, and Argument tells
 * whether an option takes a value. Errors are printed to standard error while Opterr is true.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VeldaNix.LibCs
{
    public enum Argument
    {
        No = 0,
        Required = 1,
        Optional = 2
    }

    public class LongOpt
    {
        public string Name { get; private set; }
        public Argument HasArg { get; private set; }
        public StringBuilder Flag { get; private set; }
        public int Val { get; private set; }

        public LongOpt(string name, Argument hasArg, StringBuilder flag, int val)
        {
            Name = name;
            HasArg = hasArg;
            Flag = flag;
            Val = val;
        }
    }

    /// <summary>
    /// Command-line parser with the behaviour of GNU getopt_long: options and other words may be
    /// mixed (the words are moved after the options in argv, where Optind points once getopt()
    /// returns -1), "::" marks an optional value that must be attached ("-v6", "--verbose=6"),
    /// ':' a required value (attached or in the next word), "--" ends the options, and a long
    /// option may be shortened to any unique prefix.
    /// </summary>
    public class Getopt
    {
        private readonly string progName;
        private readonly string[] argv;
        private readonly string optString;
        private readonly LongOpt[] longOpts;
        /// <summary>
        /// Count of argv slots holding options and their values after Permute; getopt never reads
        /// options beyond it.
        /// </summary>
        private int optionsEnd;
        /// <summary>
        /// The unread rest of a group of short options, such as "bc" after 'a' was read from
        /// "-abc"; empty when the next call must read a new word.
        /// </summary>
        private string nextChar = "";

        public bool Opterr { get; set; } = true;
        public string Optarg { get; private set; }
        /// <summary>
        /// Next argv slot to read; after -1 it indexes the first non-option word, or equals
        /// argv.Length when there is none.
        /// </summary>
        public int Optind { get; private set; }
        public int Optopt { get; private set; }

        public Getopt(string progName, string[] argv, string optString, LongOpt[] longOpts)
        {
            this.progName = progName;
            this.argv = argv;
            this.optString = optString ?? "";
            this.longOpts = longOpts ?? new LongOpt[0];
            // Runs here, so argv is already reordered before the first getopt call.
            Permute();
        }

        private Argument ShortArgument(char c)
        {
            int i = optString.IndexOf(c);
            // ':' only marks values in optString, so it is never an option itself; unknown letters
            // also give No.
            if ((c == ':') || (i < 0))
                return Argument.No;
            // One ':' after the letter means Required and two mean Optional: with "v::o:", 'o' is
            // Required and 'v' Optional.
            if ((i + 1 < optString.Length) && (optString[i + 1] == ':'))
                return ((i + 2 < optString.Length) && (optString[i + 2] == ':')) ? Argument.Optional : Argument.Required;
            return Argument.No;
        }

        /// <summary>
        /// Moves the words that are not options after the options (keeping their order), and a
        /// "--" between both, so getopt() then reads the options in one pass.
        /// </summary>
        private void Permute()
        {
            List<string> options = new List<string>();
            List<string> words = new List<string>();
            bool separator = false;
            for (int i = 0; i < argv.Length; i++)
            {
                string a = argv[i];
                if (a == "--")
                {
                    separator = true;
                    // Everything after "--" is a word, even when it starts with '-'.
                    for (i++; i < argv.Length; i++)
                        words.Add(argv[i]);
                    break;
                }
                // A lone "-" and anything not starting with '-' stay words.
                if ((a.Length < 2) || (a[0] != '-'))
                {
                    words.Add(a);
                    continue;
                }
                options.Add(a);
                bool takesNext = false;
                if (a.StartsWith("--"))
                {
                    // With "=" the value is inside the word, so no next word is taken; FindLong
                    // does not report here, so ambiguity messages come only from getopt.
                    if (!a.Contains("="))
                    {
                        LongOpt o = FindLong(a.Substring(2), false);
                        takesNext = (o != null) && (o.HasArg == Argument.Required);
                    }
                }
                else
                {
                    // Only the first letter in a group that takes a value counts, and it takes the
                    // next word only when it is Required and last: with 'x' plain and 'o'
                    // Required, "-xo out" keeps "out" among the options, while "-oout" leaves the
                    // next word alone.
                    for (int j = 1; j < a.Length; j++)
                    {
                        Argument arg = ShortArgument(a[j]);
                        if (arg != Argument.No)
                        {
                            takesNext = (arg == Argument.Required) && (j == a.Length - 1);
                            break;
                        }
                    }
                }
                // The following word is kept as the value whatever it looks like, so "-o --" uses
                // "--" as the value.
                if (takesNext && (i + 1 < argv.Length))
                    options.Add(argv[++i]);
            }
            // Example with "v::o:": {"file", "-o", "out", "-v6", "x"} becomes {"-o", "out", "-v6",
            // "file", "x"} with optionsEnd 3; the array keeps its length because "--" is written
            // back only when it was taken out.
            optionsEnd = options.Count;
            int k = 0;
            foreach (string s in options)
                argv[k++] = s;
            if (separator)
                argv[k++] = "--";
            foreach (string s in words)
                argv[k++] = s;
        }

        private LongOpt FindLong(string name, bool report)
        {
            LongOpt found = null;
            bool ambiguous = false;
            foreach (LongOpt o in longOpts)
            {
                // An exact name wins at once, even when other names also start with it.
                if (o.Name == name)
                    return o;
                if (o.Name.StartsWith(name))
                {
                    // Two prefix matches are ambiguous only when they differ in argument kind or
                    // value; otherwise the first match is used.
                    if ((found != null) && ((found.HasArg != o.HasArg) || (found.Val != o.Val)))
                        ambiguous = true;
                    found = found ?? o;
                }
            }
            if (ambiguous)
            {
                if (report && Opterr)
                    Console.Error.WriteLine("{0}: option '--{1}' is ambiguous", progName, name);
                return null;
            }
            return found;
        }

        public int getopt()
        {
            Optarg = null;
            if (nextChar.Length == 0)
            {
                // Past the options: skip the "--" Permute may have placed here, so Optind lands on
                // the first word.
                if (Optind >= optionsEnd)
                {
                    if ((Optind < argv.Length) && (argv[Optind] == "--"))
                        Optind++;
                    return -1;
                }
                string a = argv[Optind++];
                if (a.StartsWith("--"))
                    return LongOption(a.Substring(2));
                nextChar = a.Substring(1);
            }

            char c = nextChar[0];
            nextChar = nextChar.Substring(1);
            Optopt = c;
            // Unknown letters return '?' with the letter left in Optopt.
            if ((c == ':') || (optString.IndexOf(c) < 0))
            {
                if (Opterr)
                    Console.Error.WriteLine("{0}: invalid option -- '{1}'", progName, c);
                return '?';
            }
            switch (ShortArgument(c))
            {
                case Argument.Optional:
                    // Optarg stays null when nothing follows the letter, and the rest of the group
                    // is used up either way.
                    if (nextChar.Length > 0)
                        Optarg = nextChar;
                    nextChar = "";
                    break;
                case Argument.Required:
                    if (nextChar.Length > 0)
                        Optarg = nextChar;
                    else if (Optind < optionsEnd)
                        Optarg = argv[Optind++];
                    else
                    {
                        if (Opterr)
                            Console.Error.WriteLine("{0}: option requires an argument -- '{1}'", progName, c);
                        nextChar = "";
                        // A leading ':' in optString makes a missing value return ':' instead of
                        // '?'.
                        return optString.StartsWith(":") ? ':' : '?';
                    }
                    nextChar = "";
                    break;
            }
            return c;
        }

        private int LongOption(string text)
        {
            string name = text;
            string value = null;
            int eq = text.IndexOf('=');
            if (eq >= 0)
            {
                name = text.Substring(0, eq);
                value = text.Substring(eq + 1);
            }
            LongOpt o = FindLong(name, true);
            // For long options Optopt is 0, and holds Val only when an argument error is reported.
            Optopt = 0;
            if (o == null)
            {
                if (Opterr)
                    Console.Error.WriteLine("{0}: unrecognized option '--{1}'", progName, name);
                return '?';
            }
            switch (o.HasArg)
            {
                case Argument.No:
                    if (value != null)
                    {
                        if (Opterr)
                            Console.Error.WriteLine("{0}: option '--{1}' doesn't allow an argument", progName, o.Name);
                        Optopt = o.Val;
                        return '?';
                    }
                    break;
                case Argument.Optional:
                    Optarg = value;
                    break;
                case Argument.Required:
                    if (value != null)
                        Optarg = value;
                    else if (Optind < optionsEnd)
                        Optarg = argv[Optind++];
                    else
                    {
                        if (Opterr)
                            Console.Error.WriteLine("{0}: option '--{1}' requires an argument", progName, o.Name);
                        Optopt = o.Val;
                        return optString.StartsWith(":") ? ':' : '?';
                    }
                    break;
            }
            if (o.Flag != null)
            {
                // Val is stored as decimal text: Val 'v' (118) leaves "118" in Flag, and the call
                // returns 0.
                o.Flag.Length = 0;
                o.Flag.Append(o.Val);
                return 0;
            }
            return o.Val;
        }
    }
}
