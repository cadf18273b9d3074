using QuickTeleport.Example;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using Xunit;

// The plugin's settings, its Harmony patches and the teleport tracker are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickTeleport.Tests
{
    /// <summary>
    /// Loads the plugin through the example host, in one config folder for the whole test run.
    /// </summary>
    internal static class TestHost
    {
        internal static readonly string ConfigFolder = Directory.CreateTempSubdirectory("QuickTeleport.Tests.").FullName;
        internal static readonly string ConfigFile = Path.Combine(ConfigFolder, "norvedex.QuickTeleport.cfg");

        /// <summary>
        /// cfg is the file's text before the load; null starts without a file.
        /// </summary>
        internal static ExampleHost Load(string cfg = null, params string[] otherPlugins)
        {
            Directory.CreateDirectory(ConfigFolder);
            if (cfg == null)
                File.Delete(ConfigFile);
            else
                File.WriteAllText(ConfigFile, cfg);
            return new ExampleHost(ConfigFolder, otherPlugins);
        }

        internal static JsonElement Ui(this ExampleHost host, string op, string scope,
            Dictionary<string, string> cfg = null, bool authorized = true, string caller = "tests")
        {
            var request = JsonSerializer.Serialize(new { caller, authorized, op, scope, candidate = cfg == null ? null : new { yaml = "", cfg } });
            return JsonDocument.Parse(host.Plugin.HandleUiConfigRequestV1(request)).RootElement.Clone();
        }

        internal static Dictionary<string, string> Cfg(this JsonElement answer) =>
            answer.GetProperty("candidate").GetProperty("cfg").Deserialize<Dictionary<string, string>>();

        /// <summary>
        /// Reads the scope and commits it with one value changed, as a configuration UI does.
        /// </summary>
        internal static JsonElement Change(this ExampleHost host, string scope, string key, string value)
        {
            var cfg = host.Ui("read", scope).Cfg();
            cfg[key] = value;
            return host.Ui("commit", scope, cfg);
        }

        /// <summary>
        /// Runs frames until done is true; the file watcher's events come from another thread.
        /// </summary>
        internal static void FramesUntil(this ExampleHost host, Func<bool> done)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!done() && DateTime.UtcNow < deadline)
            {
                host.RunFrame();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }
    }

    /// <summary>
    /// Collects what is written to the console, the plugin's log included.
    /// </summary>
    internal sealed class ConsoleCapture : IDisposable
    {
        private readonly TextWriter _previous = Console.Out;
        private readonly StringWriter _text = new StringWriter();

        public ConsoleCapture()
        {
            Console.SetOut(_text);
        }

        public override string ToString() => _text.ToString();

        public void Dispose()
        {
            Console.SetOut(_previous);
        }
    }
}
