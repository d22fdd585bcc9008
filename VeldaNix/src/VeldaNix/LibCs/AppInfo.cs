using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// Name, version and copyright of one assembly, read from its attributes.
    /// </summary>
    public class AppModuleInfo
    {
        public string Name { get; private set; }
        public string Version { get; private set; }
        public string LongVersion { get; private set; }
        public string Copyright { get; private set; }
        public string Location { get; private set; }

        public AppModuleInfo(Assembly assembly)
        {
            AssemblyName an = assembly.GetName();
            var title = assembly.GetCustomAttribute<AssemblyTitleAttribute>();
            var product = assembly.GetCustomAttribute<AssemblyProductAttribute>();
            var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>();
            var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();

            // Product wins over Title, and the assembly's simple name is the last fallback.
            Name = (product != null) ? product.Product : (title != null) ? title.Title : an.Name;
            Version = an.Version.ToString(3);
            LongVersion = string.Format("{0} v{1}", an.Name, (informational != null) ? informational.InformationalVersion : an.Version.ToString());
            Copyright = (copyright != null) ? copyright.Copyright : "";
            Location = assembly.Location;
        }
    }

    /// <summary>
    /// The running application (its entry assembly).
    /// </summary>
    public static class AppInfo
    {
        /// <summary>
        /// Built once per process on first use; the executing assembly is the fallback when there
        /// is no entry assembly.
        /// </summary>
        private static readonly AppModuleInfo module = new AppModuleInfo(Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly());

        public static string Name { get { return module.Name; } }
        public static string Version { get { return module.Version; } }
        public static string LongVersion { get { return module.LongVersion; } }
        public static string Copyright { get { return module.Copyright; } }
        public static string ExecutableName { get { return module.Location; } }
        /// <summary>
        /// The folder holding that assembly's file, taken from its Location.
        /// </summary>
        public static string ExecutionDirectory { get { return Path.GetDirectoryName(module.Location); } }
    }
}
