using System;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Tests
{
    /// <summary>
    /// The settings key the products use. build.sh points MONO_REGISTRY_PATH at a temporary folder,
    /// so the tests never touch the machine's registry.
    /// </summary>
    public static class TestRegistry
    {
        public const string SettingsKey = @"SOFTWARE\Torritix\Digital Delivery";

        public static void Clear()
        {
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")) && Type.GetType("Mono.Runtime") != null,
                "run the tests through build.sh, which sets MONO_REGISTRY_PATH");
            // Values, not the key: Mono refuses writes through a handle another thread holds on a deleted key.
            using (var key = Registry.LocalMachine.CreateSubKey(SettingsKey))
            {
                foreach (var name in key.GetValueNames())
                    key.DeleteValue(name);
                foreach (var name in key.GetSubKeyNames())
                    key.DeleteSubKeyTree(name);
            }
        }

        public static object Read(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(SettingsKey))
                return key == null ? null : key.GetValue(name);
        }

        /// <summary>Runs a program's Main as its own start would.</summary>
        public static void RunMain(string assemblyName, params string[] args)
        {
            Assembly.Load(assemblyName).EntryPoint.Invoke(null, new object[] { args });
        }
    }
}
