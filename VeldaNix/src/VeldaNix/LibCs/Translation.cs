/*
 * Loads gettext .po catalogues for the current UI culture into one shared table, which T._ reads
 * to translate and format messages. AddCatalog empties the table when the culture differs from the
 * last load, then parses msgid/msgstr pairs and hands each finished pair to Add. A message with no
 * stored translation comes back unchanged.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Message catalogues: gettext .po files named after the catalogue, looked up in
    /// locale/&lt;language&gt;/ beside the application. A message without a translation stays
    /// as it is.
    /// </summary>
    public static class Translation
    {
        private static readonly Dictionary<string, string> messages = new Dictionary<string, string>();
        private static string loadedCulture;

        public static CultureInfo DefaultCulture { get; set; } = CultureInfo.GetCultureInfo("en");
        public static CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;

        public static void AddCatalog(string name)
        {
            // A null Culture falls back to DefaultCulture.
            CultureInfo culture = Culture ?? DefaultCulture;
            // A load for another culture than the last one starts from an empty table.
            lock (messages)
                if (culture.Name != loadedCulture)
                {
                    messages.Clear();
                    loadedCulture = culture.Name;
                }
            // For culture "de-DE" and name "app" this is locale/de/app.po under the execution
            // directory.
            string file = Path.Combine(AppInfo.ExecutionDirectory, "locale", culture.TwoLetterISOLanguageName, name + ".po");
            if (!File.Exists(file))
                return;
            string id = null;
            StringBuilder current = null, msgid = new StringBuilder(), msgstr = new StringBuilder();
            foreach (string raw in File.ReadAllLines(file, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.StartsWith("msgid "))
                {
                    // A new msgid ends the previous entry, so that entry's id and text are stored
                    // before the buffers are cleared.
                    Add(id, msgstr);
                    msgid.Clear();
                    msgstr.Clear();
                    current = msgid;
                    line = line.Substring(6);
                }
                else if (line.StartsWith("msgstr "))
                {
                    id = msgid.ToString();
                    current = msgstr;
                    line = line.Substring(7);
                }
                // Only quoted lines add text, so comments and blank lines are skipped; a quoted
                // continuation line appends to the current msgid or msgstr.
                if ((current != null) && line.StartsWith("\"") && line.EndsWith("\"") && (line.Length >= 2))
                    current.Append(line.Substring(1, line.Length - 2).Replace("\\n", "\n").Replace("\\\"", "\"").Replace("\\\\", "\\"));
            }
            // Stores the last entry, which no following msgid flushes.
            Add(id, msgstr);
        }

        private static void Add(string id, StringBuilder msgstr)
        {
            // Skips the header entry, whose msgid is empty, and entries left untranslated.
            if (!string.IsNullOrEmpty(id) && (msgstr.Length > 0))
                lock (messages)
                    messages[id] = msgstr.ToString();
        }

        public static string Lookup(string msgid)
        {
            string result;
            lock (messages)
                return messages.TryGetValue(msgid, out result) ? result : msgid;
        }
    }

    public static class T
    {
        public static string _(string msgid, params object[] args)
        {
            string text = Translation.Lookup(msgid);
            // Formats only when arguments are given, so a message with literal braces and no
            // arguments is returned as is.
            return ((args == null) || (args.Length == 0)) ? text : string.Format(text, args);
        }
    }
}
