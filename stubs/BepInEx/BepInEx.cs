// Stand-in for BepInEx, the mod loader, which cannot be had here: the plugin attribute and base class,
// the config folder, the list of loaded plugins, log sources that write to standard output, and the
// queue that runs other threads' calls on the main thread when the host pumps it each frame.
using BepInEx.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = Version.Parse(version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Set by the host before any plugin type is touched.
        /// </summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// The config file is named after the plugin's GUID, in the config folder.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
    }

    public static class ThreadingHelper
    {
        private static readonly MainThreadQueue Queue = new MainThreadQueue();

        public static ISynchronizeInvoke SynchronizingObject => Queue;

        /// <summary>
        /// Called by the host once a frame, on the main thread.
        /// </summary>
        public static void RunQueuedCalls() => Queue.Run();

        private sealed class MainThreadQueue : ISynchronizeInvoke
        {
            private readonly ConcurrentQueue<(Delegate Method, object[] Args, TaskCompletionSource<object> Done)> _calls =
                new ConcurrentQueue<(Delegate, object[], TaskCompletionSource<object>)>();
            private int _mainThreadId = -1;

            public bool InvokeRequired => Environment.CurrentManagedThreadId != _mainThreadId;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                var done = new TaskCompletionSource<object>();
                _calls.Enqueue((method, args, done));
                return done.Task;
            }

            public object EndInvoke(IAsyncResult result) => ((Task<object>)result).GetAwaiter().GetResult();

            public object Invoke(Delegate method, object[] args) =>
                InvokeRequired ? EndInvoke(BeginInvoke(method, args)) : method.DynamicInvoke(args);

            public void Run()
            {
                _mainThreadId = Environment.CurrentManagedThreadId;
                while (_calls.TryDequeue(out var call))
                {
                    try
                    {
                        call.Done.SetResult(call.Method.DynamicInvoke(call.Args));
                    }
                    catch (TargetInvocationException exception)
                    {
                        call.Done.SetException(exception.InnerException ?? exception);
                    }
                }
            }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// GUID to plugin, filled by the host as it loads plugins.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}
