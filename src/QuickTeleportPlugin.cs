/*
 * Implements a BepInEx plugin that binds the teleport settings, registers the gameplay switches
 * with ServerSync, applies Harmony patches and exposes static accessors that the patches read for
 * switches and timing profiles. A configuration UI is built lazily: requests through
 * HandleUiConfigRequestV1 and the per-frame tick both go through EnsureUi, which wires a
 * ModuleConfigurationService to read, default, validate and commit callbacks over the bound
 * entries. Outside edits to the cfg file are picked up by a file watcher and by comparing the file
 * text with the last observed copy before each UI read. Two shared flags coordinate these paths:
 * _uiCommitting suppresses reloads while the UI writes the file, and _uiFaulted blocks further
 * saves and reloads after a failed rollback.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Odinplus.Shared.ConfigurationUi;
using QuickTeleport.Teleport;
using ServerSync;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace QuickTeleport
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public sealed class QuickTeleportPlugin : BaseUnityPlugin
    {
        internal const string ModName = "QuickTeleport";
        internal const string ModVersion = "2.0.9";
        internal const string Author = "norvedex";
        private const string ModGUID = Author + "." + ModName;
        /// <summary>
        /// Static lock that serializes UI request handling and session resets, so the service's
        /// callbacks never run concurrently.
        /// </summary>
        private static readonly object UiGate = new object();
        private NativeConfigTransport? _uiTransport;
        private ModuleConfigurationService? _uiService;
        /// <summary>
        /// True only for the duration of CommitUi, so the watcher and ObserveCfg do not reload the
        /// file the commit is writing.
        /// </summary>
        private static bool _uiCommitting;
        private static bool _uiFaulted;
        /// <summary>
        /// Text of the cfg file as last read, used to detect outside edits and handed to the commit
        /// helper.
        /// </summary>
        private string _uiObservedCfg = string.Empty;
        private static readonly string ConfigFileName = ModGUID + ".cfg";
        private static readonly string ConfigFileFullPath = Path.Combine(Paths.ConfigPath, ConfigFileName);
        private readonly Harmony _harmony = new Harmony(ModGUID);
        /// <summary>
        /// Minimum required version equals the current one, so ServerSync expects peers on this
        /// same version.
        /// </summary>
        private static readonly ConfigSync ConfigSync = new ConfigSync(ModGUID)
        {
            DisplayName = ModName,
            CurrentVersion = ModVersion,
            MinimumRequiredVersion = ModVersion
        };

        internal static readonly ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource(ModName);
        /// <summary>
        /// Explicit 1 and 0 values give the server-lock entry an on/off meaning rather than relying
        /// on enum order.
        /// </summary>
        private enum Toggle { On = 1, Off = 0 }
        private FileSystemWatcher? _configWatcher;

        private static ConfigEntry<Toggle>? _forceServerConfig;
        private static ConfigEntry<bool>? _enableQuickTeleport;
        private static ConfigEntry<bool>? _enableTeleportDiagnostics;
        private static ConfigEntry<bool>? _enableFasterPortals;
        private static ConfigEntry<float>? _portalFadeTime;
        private static ConfigEntry<float>? _portalLoadSafetyDelay;
        private static ConfigEntry<bool>? _enableFasterDungeons;
        private static ConfigEntry<float>? _dungeonFadeTime;
        private static ConfigEntry<float>? _dungeonLoadSafetyDelay;
        private static ConfigEntry<ArrivalSafety>? _arrivalSafety;
        /// <summary>
        /// Returns the transport's reply to a serialized request, creating the UI on the first call
        /// if Awake has not yet done so.
        /// </summary>
        public string HandleUiConfigRequestV1(string request)
        {
            EnsureUi();
            return _uiTransport!.Exchange(request);
        }

        private void InitializeUi()
        {
            EnsureUi();
        }

        private void TickUi()
        {
            EnsureUi();
            _uiTransport!.Tick();
        }

        private void DisposeUi()
        {
            _uiTransport?.Dispose();
            _uiTransport = null;
            _uiService = null;
        }

        private bool UiFaulted => _uiFaulted;

        /// <summary>
        /// Idempotent: once _uiService exists the method returns at once, so every caller can
        /// invoke it freely.
        /// </summary>
        private void EnsureUi()
        {
            if (_uiService != null)
                return;

            try
            {
                // Records the current file text as the baseline without reloading; a read failure
                // is ignored so the UI is still constructed.
                ObserveCfg(false);
            }
            catch
            {
            }

            _uiService = new ModuleConfigurationService(
                ModGUID,
                ReadUi,
                UiDefaults,
                ValidateUi,
                CommitUi,
                ReadUiCandidate);

            // Both callbacks take UiGate, so a request and a new session cannot interleave on the
            // shared service.
            _uiTransport = new NativeConfigTransport(ModGUID,
                (request, caller, authorized) =>
                {
                    lock (UiGate)
                    {
                        return _uiService!.Handle(request, caller, authorized, DateTime.UtcNow);
                    }
                },
                () =>
                {
                    lock (UiGate)
                    {
                        _uiService!.NewSession();
                    }
                });
        }

        /// <summary>
        /// Builds the scope's entries keyed as section slash key, for example "Portals/Portal Fade
        /// Time"; any scope other than Server or Player yields an empty dictionary.
        /// </summary>
        private Dictionary<string, ConfigEntryBase> UiEntries(string scope)
        {
            var entries = new Dictionary<string, ConfigEntryBase>(StringComparer.Ordinal);

            void add(ConfigEntryBase entry)
            {
                // Null entries are skipped because the fields stay null until Awake binds them.
                if (entry != null) entries[entry.Definition.Section + "/" + entry.Definition.Key] = entry;
            }

            if (scope == "Server")
            {
                add(_forceServerConfig);
                add(_enableQuickTeleport);
                add(_enableFasterPortals);
                add(_enableFasterDungeons);
            }
            else if (scope == "Player")
            {
                add(_portalFadeTime);
                add(_portalLoadSafetyDelay);
                add(_dungeonFadeTime);
                add(_dungeonLoadSafetyDelay);
                add(_arrivalSafety);
                add(_enableTeleportDiagnostics);
            }

            return entries;
        }

        /// <summary>
        /// Captures current values as serialized strings; only the Cfg map carries data, Yaml stays
        /// empty.
        /// </summary>
        private ModuleConfigurationCandidate UiCandidate(string scope) =>
            new()
            {
                Yaml = string.Empty,
                Cfg = UiEntries(scope).ToDictionary(pair => pair.Key, pair => pair.Value.GetSerializedValue(), StringComparer.Ordinal)
            };

        /// <summary>
        /// Reloads the file first if it changed on disk, so the UI edits from the latest saved
        /// values.
        /// </summary>
        private ModuleConfigurationCandidate ReadUiCandidate(string scope)
        {
            ObserveCfg(true);
            return UiCandidate(scope);
        }

        /// <summary>
        /// Defaults are converted with TomlTypeConverter so they share the text format of
        /// GetSerializedValue, which lets the schema compare current and default strings directly.
        /// </summary>
        private ModuleConfigurationCandidate UiDefaults(string scope) =>
            new()
            {
                Yaml = string.Empty,
                Cfg = UiEntries(scope).ToDictionary(pair => pair.Key, pair => TomlTypeConverter.ConvertToString(pair.Value.DefaultValue, pair.Value.SettingType), StringComparer.Ordinal)
            };

        private ModuleConfigurationView ReadUi(string scope)
        {
            var candidate = UiCandidate(scope);
            var defaults = UiDefaults(scope);
            var view = new ModuleConfigurationView { Version = ModVersion, Candidate = candidate };
            // The schema receives both value maps so each descriptor can show the current value
            // beside its default.
            view.Descriptors.AddRange(Configuration.QuickTeleportConfigSchema.Describe(scope, candidate.Cfg, defaults.Cfg));
            return view;
        }

        private string? ValidateUi(string scope, ModuleConfigurationCandidate candidate)
        {
            // Once a rollback has failed, every validation is rejected with this message.
            if (_uiFaulted)
                return "Saving is blocked after a rollback failure. Restart after checking the QuickTeleport log and configuration file.";
            return Configuration.QuickTeleportConfigSchema.Validate(scope, candidate.Yaml, candidate.Cfg);
        }

        /// <summary>
        /// With reload false it only refreshes the baseline; with reload true it also calls
        /// Config.Reload when the text differs, unless a commit is running or the UI is faulted.
        /// </summary>
        private void ObserveCfg(bool reload)
        {
            var path = Config.ConfigFilePath;
            var current = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            if (reload && current != _uiObservedCfg && !_uiCommitting && !_uiFaulted)
            {
                try { Config.Reload(); }
                catch (Exception exception)
                {
                    Log.LogError("Could not reload " + ConfigFileName + " before a configuration request. " + exception.Message);
                    // Rethrown so the configuration request fails rather than serving stale
                    // values; the baseline is not updated in that case.
                    throw;
                }

                // The text is read again after the reload, so the baseline matches what the reload
                // saw.
                current = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            }
            _uiObservedCfg = current;
        }

        /// <summary>
        /// Validates again even though ValidateUi exists, so a commit reached without prior
        /// validation still cannot write bad values.
        /// </summary>
        private void CommitUi(string scope, ModuleConfigurationCandidate candidate)
        {
            if (_uiFaulted)
                throw new InvalidOperationException("Saving is blocked after a rollback failure; restart after checking the QuickTeleport log and configuration file.");
            var error = Configuration.QuickTeleportConfigSchema.Validate(scope, candidate.Yaml, candidate.Cfg);
            if (error != null) throw new ArgumentException(error);
            var entries = UiEntries(scope);
            // Snapshot of the old serialized values, which the restore callback writes back if the
            // commit fails.
            var oldValues = entries.ToDictionary(pair => pair.Key, pair => pair.Value.GetSerializedValue(), StringComparer.Ordinal);
            var previousSave = Config.SaveOnConfigSet;
            _uiCommitting = true;
            // Stops each SetSerializedValue from writing the file on its own, so the file is
            // written once by the save callback.
            Config.SaveOnConfigSet = false;
            try
            {
                // The helper receives, in order: apply the new values, save, a no-op step, restore
                // the snapshot, a fault handler and the baseline text the file was last seen with.
                AtomicModuleCommit.ExecuteCfg(Config.ConfigFilePath,
                    () =>
                    {
                        foreach (var pair in candidate.Cfg) entries[pair.Key].SetSerializedValue(pair.Value);
                    },
                    () => Config.Save(),
                    () => { },
                    () => AtomicModuleCommit.RestoreAll(oldValues.Select(pair => new Action(() => entries[pair.Key].SetSerializedValue(pair.Value)))),
                    error => { _uiFaulted = true; Log.LogError("QuickTeleport UI configuration rollback failed; further writes are blocked: " + error); },
                    _uiObservedCfg);
                // Takes the newly written text as the baseline so the next read does not treat the
                // UI's own save as an outside edit.
                try { ObserveCfg(false); }
                catch { }
                Log.LogInfo("QuickTeleport UI configuration saved: scope=" + scope + ".");
            }
            finally
            {
                // Restored in finally so that a failed commit still leaves autosave as it was and
                // reloads enabled again.
                Config.SaveOnConfigSet = previousSave;
                _uiCommitting = false;
            }
        }

        private void Awake()
        {
            // Autosave is off while binding so the file is written once, by the Save in finally,
            // instead of after every Bind.
            var previousSave = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
            _forceServerConfig = BindSynced("General", "Force Server Config", Toggle.On,
                "When On, the server's gameplay settings are enforced for connected clients.");
            // Registered as ServerSync's locking entry, so while it is On the server's synced
            // values override the client's.
            ConfigSync.AddLockingConfigEntry(_forceServerConfig);
            _enableQuickTeleport = BindSynced("General", "Enable Quick Teleport", true,
                "Master switch for all QuickTeleport behavior.");

            _enableTeleportDiagnostics = BindLocal("General", "Enable Teleport Diagnostics", false,
                "Writes one summary for each completed teleport. Intended for troubleshooting only.");

            _enableFasterPortals = BindSynced("Portals", "Enable Faster Portals", true,
                "Uses the portal profile below. Turn this Off to keep vanilla portal timing.");
            _portalFadeTime = BindLocal("Portals", "Portal Fade Time", 0.2f,
                "Seconds used for the portal fade in and fade out.",
                new AcceptableValueRange<float>(0f, 2f));
            _portalLoadSafetyDelay = BindLocal("Portals", "Portal Load Safety Delay", 0.5f,
                "Extra time to wait after the destination has loaded before revealing a portal. Leave at 0.50 unless remote bases still appear late.",
                new AcceptableValueRange<float>(0f, 2f));

            _enableFasterDungeons = BindSynced("Dungeons", "Enable Faster Dungeons", true,
                "Uses the dungeon profile below. Turn this Off to keep vanilla dungeon timing.");
            _dungeonFadeTime = BindLocal("Dungeons", "Dungeon Fade Time", 0.2f,
                "Seconds used for the dungeon fade in and fade out.",
                new AcceptableValueRange<float>(0f, 2f));
            _dungeonLoadSafetyDelay = BindLocal("Dungeons", "Dungeon Load Safety Delay", 0f,
                "Extra time to wait after a dungeon has loaded. Leave at 0 for the fastest normal dungeon transition.",
                new AcceptableValueRange<float>(0f, 2f));
            _arrivalSafety = BindLocal("Safety", "Arrival Safety", ArrivalSafety.FullWorld,
                "Choose what must load before arrival: FullWorld (recommended; terrain and objects), TerrainOnly (faster; objects may appear late), or Immediate (fastest; world may still load).");
            }
            finally
            {
                Config.SaveOnConfigSet = previousSave;
                // Save runs even if a Bind throws, persisting the entries bound so far.
                Config.Save();
            }

            // Patches are applied only after every entry is bound, so the static accessors see
            // real values once patched code runs.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            SetupConfigWatcher();
            InitializeUi();
        }

        /// <summary>
        /// Tears down the UI and watcher before unpatching; the final save is skipped after a
        /// rollback failure so a possibly inconsistent state is not written.
        /// </summary>
        private void OnDestroy()
        {
            DisposeUi();
            _configWatcher?.Dispose();
            _configWatcher = null;
            _harmony.UnpatchSelf();
            if (!UiFaulted)
                Config.Save();
        }

        private void Update()
        {
            TickUi();
        }

        /// <summary>
        /// Reads as false until Awake binds the entry.
        /// </summary>
        internal static bool IsEnabled() => _enableQuickTeleport?.Value ?? false;

        /// <summary>
        /// Both the master switch and the per-type switch must be on; for example master on with
        /// Enable Faster Dungeons off returns false for dungeon teleports.
        /// </summary>
        internal static bool IsProfileEnabled(bool distantTeleport) =>
            TeleportEligibility.IsEnabled(IsEnabled(),
                distantTeleport ? _enableFasterPortals?.Value ?? false : _enableFasterDungeons?.Value ?? false);

        /// <summary>
        /// The fallback values match the bound defaults, so a profile built before Awake behaves
        /// like a fresh configuration.
        /// </summary>
        internal static TeleportProfile GetProfile(bool distantTeleport)
        {
            return distantTeleport
                ? new TeleportProfile(
                    usePortalProfile: true,
                    _portalFadeTime?.Value ?? 0.2f,
                    _portalLoadSafetyDelay?.Value ?? 0.5f,
                    _arrivalSafety?.Value ?? ArrivalSafety.FullWorld)
                : new TeleportProfile(
                    usePortalProfile: false,
                    _dungeonFadeTime?.Value ?? 0.2f,
                    _dungeonLoadSafetyDelay?.Value ?? 0f,
                    _arrivalSafety?.Value ?? ArrivalSafety.FullWorld);
        }

        internal static bool DiagnosticsEnabled => _enableTeleportDiagnostics?.Value ?? false;

        internal static void LogCompletion(TeleportSession session)
        {
            if (!DiagnosticsEnabled)
                return;

            var policy = session.Policy;
            var type = policy.Profile.IsPortal ? "portal" : "dungeon";
            var fallback = policy.UsedVanillaFallback ? ", native-window fallback" : string.Empty;
            // A negative FirstReadyAt leaves the readiness figures out of the log line; otherwise
            // times use three decimals, for example 0.512s.
            var readiness = policy.FirstReadyAt < 0
                ? string.Empty
                : $", first-ready={policy.FirstReadyAt:0.000}s, stable-from={policy.StableSince:0.000}s, membership-changes={policy.DestinationMembershipChanges}, revision-changes={policy.DestinationRevisionChanges}, readiness-losses={policy.ReadinessLosses}";
            Log.LogInfo($"{ModName} {type} completed after {policy.Elapsed:0.000}s; safety={policy.Profile.ArrivalSafety}, delay={policy.Profile.LoadSafetyDelay:0.000}s{readiness}{fallback}.");
        }

        internal static void LogExcludedTeleport(string reason)
        {
            if (DiagnosticsEnabled)
                Log.LogInfo($"{ModName} left a {reason} teleport to Valheim's normal timing.");
        }

        internal static void LogPatchError(string operation, Exception exception)
        {
            Log.LogError($"{ModName} {operation} failed; allowing Valheim's normal behavior. {exception}");
        }

        private void Start()
        {
            FindIncompatibleMods();
        }

        /// <summary>
        /// Only logs an error for each conflicting plugin found; it does not stop loading.
        /// </summary>
        private void FindIncompatibleMods()
        {
            foreach (var incompatibleModGUID in new[] { "othermodder.FastTeleport", "anothermodder.QuickTeleport" })
            {
                if (Chainloader.PluginInfos.TryGetValue(incompatibleModGUID, out var pluginInfo))
                {
                    Log.LogError($"Incompatible mod detected: {pluginInfo.Metadata.Name} ({pluginInfo.Metadata.Version}), GUID: {incompatibleModGUID}.\n" +
                                     "This mod conflicts with QuickTeleport's teleport timing patches.\n" +
                                     "To avoid issues, uninstall the detected mod.");
                }
            }
        }

        private ConfigEntry<T> BindSynced<T>(string group, string key, T defaultValue, string description,
            AcceptableValueBase? acceptableValues = null)
        {
            var entry = Config.Bind(group, key, defaultValue,
                Describe(description, acceptableValues, "Server synchronized"));
            // Marks the entry as synchronized so ServerSync may replace its value with the
            // server's.
            ConfigSync.AddConfigEntry(entry).SynchronizedConfig = true;
            return entry;
        }

        private ConfigEntry<T> BindLocal<T>(string group, string key, T defaultValue, string description,
            AcceptableValueBase? acceptableValues = null)
        {
            return Config.Bind(group, key, defaultValue, Describe(description, acceptableValues, "Local only"));
        }

        private static ConfigDescription Describe(string description, AcceptableValueBase? acceptableValues, string scope)
        {
            // Appends the scope tag to the description, for example "Master switch for all
            // QuickTeleport behavior. [Server synchronized]".
            return new ConfigDescription(description + " [" + scope + "]", acceptableValues);
        }

        private void SetupConfigWatcher()
        {
            // Watches only this plugin's cfg file; events are dispatched through BepInEx's
            // synchronizing object.
            _configWatcher = new FileSystemWatcher(Paths.ConfigPath, ConfigFileName)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                SynchronizingObject = ThreadingHelper.SynchronizingObject,
                EnableRaisingEvents = true
            };
            _configWatcher.Changed += ReloadConfig;
            _configWatcher.Created += ReloadConfig;
            _configWatcher.Renamed += ReloadConfig;
        }

        private void ReloadConfig(object sender, FileSystemEventArgs eventArgs)
        {
            // Skipped while the UI commits, so the plugin's own write does not trigger a reload,
            // and after a rollback failure.
            if (_uiCommitting || UiFaulted)
                return;
            // A missing file is ignored rather than reloaded, so deleting the cfg does not reset
            // the bound values.
            if (!File.Exists(ConfigFileFullPath)) return;

            try
            {
                Config.Reload();
            }
            catch (Exception ex)
            {
                Log.LogError("Could not reload " + ConfigFileName + ". Check its entries and format. " + ex.Message);
            }
        }

    }
}
