using System;
using System.IO;
using Example;
using UnityEngine;
using Xunit;

// The plug-in's state is static: it is loaded once, and the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Headshot.Tests
{
    /// <summary>
    /// Loads the plug-in the way the example host does, in a fresh working folder whose config
    /// turns the normal map fix on, asks for the upright pickup, gives a hand angle that does not
    /// parse and shrinks the weak-point radius.
    /// </summary>
    public sealed class PluginFixture
    {
        public PluginFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "headshot-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            File.WriteAllLines(Path.Combine(Folder, "BepInEx", "config", "examplemodder.headshot.cfg"), new[]
            {
                "[Model]",
                "NormalMapRedFix = true",
                "PickupOrientation = 2",
                "HandEuler = 0,-90",
                "[Headshot]",
                "WeakPointRadius = 0.5"
            });
            Directory.SetCurrentDirectory(Folder);
            LoadLog = Capture(() => Manager = Host.LoadPlugin());
        }

        public string Folder { get; }
        public string LoadLog { get; }
        public GameObject Manager { get; private set; }

        /// <summary>
        /// What the action writes to the console, the mod's log lines among it.
        /// </summary>
        public static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return writer.ToString();
        }
    }

    [CollectionDefinition("Plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
