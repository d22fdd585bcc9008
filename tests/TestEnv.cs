using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PcscBridge.Tests
{
    /// <summary>
    /// A registry of the tests' own (Mono keeps HKLM under MONO_REGISTRY_PATH), made fresh for
    /// each test run before anything reads the registry.
    /// </summary>
    public static class TestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "pcscbridge-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public static readonly string RegistryPath = Path.Combine(Root, "registry");

        static TestEnv()
        {
            Directory.CreateDirectory(RegistryPath);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
        }

        public static void Init()
        {
        }

        public static string NewFolder(string name)
        {
            string path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
