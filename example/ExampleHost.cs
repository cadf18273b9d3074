using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace QuickTeleport.Example
{
    /// <summary>
    /// Does for the plugin what BepInEx's loader, Unity, the game and a configuration UI would do, on
    /// the stand-ins in stubs/: builds a small world, loads the plugin, runs frames and teleports the
    /// local player.
    /// </summary>
    public sealed class ExampleHost : IDisposable
    {
        public const float FrameTime = 1f / 60f;
        public const string Usage = "Commands: portal X Z | dungeon X Z | goto X Z | map X Z | rpc X Z | begin <teleport> | wait | ui JSON | frames N | quit";
        private const float MaxTeleportSeconds = 30f;
        // A remote destination streams in: its zone loads a few frames after the player is placed there,
        // then its objects arrive one by one.
        private const int ZoneLoadFrames = 5;
        private const int ObjectFrames = 10;
        private const int ArrivingObjects = 3;

        private readonly Hud _hud;
        private readonly Minimap _minimap = new Minimap();
        private readonly Terminal _terminal = new Terminal();
        private bool _loaded;
        private int _frame;
        private int _teleportStartFrame;
        private Vector3? _streamingDestination;
        private int _framesPlaced;
        private uint _nextObjectId = 1;

        /// <summary>
        /// Paths.ConfigPath must not change within a process: the plugin reads it once.
        /// </summary>
        public ExampleHost(string configPath, params string[] otherPluginGuids)
        {
            Directory.CreateDirectory(configPath);
            Paths.ConfigPath = configPath;

            new ZNet();
            new ZNetScene();
            new ZoneSystem();
            _hud = new Hud();
            Player = new Player();
            Player.m_nview = new ZNetView(NewObject(Player.transform.position));
            Player.m_localPlayer = Player;
            ZoneSystem.instance.m_loadedZones.Add(ZoneSystem.GetZone(Player.transform.position));

            Chainloader.PluginInfos.Clear();
            foreach (var guid in otherPluginGuids)
                Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
            Plugin = new QuickTeleportPlugin();
            var metadata = typeof(QuickTeleportPlugin).GetCustomAttribute<BepInPlugin>();
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            CallPlugin("Awake");
            _loaded = true;
            CallPlugin("Start");
        }

        public QuickTeleportPlugin Plugin { get; }
        public Player Player { get; }

        /// <summary>
        /// Runs one command line. False once the host should stop.
        /// </summary>
        public bool Execute(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words.Length > 0 ? words[0] : string.Empty)
            {
                case "":
                    return true;
                case "quit":
                    return false;
                case "ui" when words.Length > 1:
                    Console.WriteLine(Plugin.HandleUiConfigRequestV1(line.Trim().Substring(2).Trim()));
                    return true;
                case "frames" when words.Length == 2 && int.TryParse(words[1], out var count) && count >= 0:
                    RunFrames(count);
                    return true;
                case "begin" when words.Length > 1 && IsTeleport(words[1..]):
                    var teleport = line.Trim().Substring("begin".Length).Trim();
                    Console.WriteLine(teleport + ": " + (Begin(teleport) ? "under way" : "refused by the game"));
                    return true;
                case "wait":
                    Console.WriteLine(Player.m_teleporting ? "arrived after " + Seconds(RunUntilArrived()) + " s" : "no teleport is under way");
                    return true;
                case var _ when IsTeleport(words):
                    var seconds = Teleport(line);
                    Console.WriteLine(line.Trim() + ": " + (seconds.HasValue ? "arrived after " + Seconds(seconds.Value) + " s" : "refused by the game"));
                    return true;
                default:
                    Console.WriteLine(Usage);
                    return true;
            }
        }

        /// <summary>
        /// Starts the teleport that the command line asks for and runs frames until it ends. Null when
        /// the game refused it.
        /// </summary>
        public float? Teleport(string line) => Begin(line) ? RunUntilArrived() : (float?)null;

        /// <summary>
        /// Starts a teleport: "portal X Z" or "dungeon X Z" as the player uses one, "goto X Z" through the
        /// console, "map X Z" through the map's debug teleport, "rpc X Z" routed to the player. True when
        /// the player is teleporting.
        /// </summary>
        public bool Begin(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (TryReadPoint(words, out var destination))
                UnloadAllBut(ZoneSystem.GetZone(Player.transform.position), destination);

            switch (words[0])
            {
                case "portal":
                    Player.TeleportTo(destination, Quaternion.identity, true);
                    break;
                case "dungeon":
                    Player.TeleportTo(destination, Quaternion.identity, false);
                    break;
                case "goto":
                    _terminal.TryRunCommand(line.Trim());
                    break;
                case "map":
                    _minimap.DebugTeleport(destination);
                    break;
                case "rpc":
                    Player.RPC_TeleportTo(0L, destination, Quaternion.identity, true);
                    break;
            }

            _teleportStartFrame = _frame;
            return Player.m_teleporting;
        }

        /// <summary>
        /// Runs frames until the teleport ends, for at most 30 s of game time. Returns the seconds since
        /// it began.
        /// </summary>
        public float RunUntilArrived()
        {
            while (Player.m_teleporting && (_frame - _teleportStartFrame) * FrameTime < MaxTeleportSeconds)
                RunFrame();
            return (_frame - _teleportStartFrame) * FrameTime;
        }

        public void RunFrames(int count)
        {
            for (var index = 0; index < count; index++)
                RunFrame();
        }

        /// <summary>
        /// One frame of 1/60 s, in Unity's order: the plugin, the main thread's queued calls, the HUD's
        /// fade, the player's teleport; then the destination streams in.
        /// </summary>
        public void RunFrame()
        {
            if (_loaded)
                CallPlugin("Update");
            ThreadingHelper.RunQueuedCalls();
            _hud.UpdateBlackScreen(FrameTime);
            Player.UpdateTeleport(FrameTime);
            StreamIn();
            _frame++;
        }

        /// <summary>
        /// Unloads the plugin as Unity does when the game closes.
        /// </summary>
        public void Dispose()
        {
            if (!_loaded)
                return;
            _loaded = false;
            CallPlugin("OnDestroy");
        }

        private static bool IsTeleport(string[] words) =>
            words[0] == "goto" || words[0] is "portal" or "dungeon" or "map" or "rpc" && TryReadPoint(words, out _);

        private static string Seconds(float seconds) => seconds.ToString("0.000", CultureInfo.InvariantCulture);

        private static bool TryReadPoint(string[] words, out Vector3 point)
        {
            point = default;
            if (words.Length != 3 ||
                !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
                !float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                return false;
            point = new Vector3(x, 0f, z);
            return true;
        }

        /// <summary>
        /// Leaves only the player's zone loaded, so that the destination streams in as a remote area does.
        /// </summary>
        private void UnloadAllBut(Vector2i zone, Vector3 destination)
        {
            ZoneSystem.instance.m_loadedZones.RemoveWhere(loaded => loaded != zone);
            ZNetScene.instance.m_objects.RemoveAll(zdo => ZoneSystem.GetZone(zdo.GetPosition()) != zone);
            _streamingDestination = destination;
            _framesPlaced = 0;
        }

        private void StreamIn()
        {
            if (!(_streamingDestination is Vector3 destination) ||
                ZoneSystem.GetZone(Player.transform.position) != ZoneSystem.GetZone(destination))
                return;

            _framesPlaced++;
            var framesLoaded = _framesPlaced - ZoneLoadFrames;
            if (framesLoaded == 0)
                ZoneSystem.instance.m_loadedZones.Add(ZoneSystem.GetZone(destination));
            else if (framesLoaded > 0 && framesLoaded % ObjectFrames == 0)
                ZNetScene.instance.m_objects.Add(NewObject(destination));

            if (framesLoaded == ArrivingObjects * ObjectFrames)
                _streamingDestination = null;
        }

        private ZDO NewObject(Vector3 position) => new ZDO(new ZDOID(1L, _nextObjectId++), position);

        private void CallPlugin(string method)
        {
            typeof(QuickTeleportPlugin)
                .GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .Invoke(Plugin, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }
}
