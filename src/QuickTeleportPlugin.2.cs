using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System;
using System.Linq;
using System.Collections.Generic;
using static QuickTeleport.Configuration.QuickTeleportConfigSchema;

namespace QuickTeleport;

[BepInPlugin(ModGUID, ModName, ModVersion)]
public sealed class QuickTeleportPlugin : BaseUnityPlugin
{
	internal const string ModName = "QuickTeleport";
	internal const string ModVersion = "2.0.7";
	internal const string Author = "norvedex";
	private const string ModGUID = "norvedex.QuickTeleport";
	private static readonly object UiGate = new();
	private static readonly string ConfigFileName = ModGUID + ".cfg";
	private static readonly string ConfigFileFullPath = Path.Combine(Paths.ConfigPath, ConfigFileName);
	private string _uiObservedCfg = string.Empty;
	private static bool _uiCommitting;
	private static bool _uiFaulted;
	private FileSystemWatcher? _configWatcher;

	public string HandleUiConfigRequestV1(string request) { EnsureUi(); return _uiTransport.Exchange(request); }

	private readonly Harmony _harmony = new(ModGUID);

	private static readonly ConfigSync ConfigSync = new(ModGUID) { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

	internal static readonly ManualLogSource Log = Logger.CreateLogSource(ModName);

	private Odinplus.Shared.ConfigurationUi.NativeConfigTransport _uiTransport;
	private Odinplus.Shared.ConfigurationUi.ModuleConfigurationService _uiService;
	private void InitializeUi() => EnsureUi();
	private void TickUi() { EnsureUi(); _uiTransport.Tick(); }
	private void DisposeUi() { _uiTransport?.Dispose(); _uiTransport = null; _uiService = null; }
	private bool UiFaulted => _uiFaulted;
	private void EnsureUi()
	{
		if (_uiService is not null) return;
		// Anchor the CFG baseline before exposing the schema.
		try { ObserveCfg(reload: false); } catch { }
		_uiService = new(ModGUID, ReadUi, UiDefaults, ValidateUi, CommitUi, ReadUiCandidate);
		_uiTransport = new(ModGUID, (request, caller, authorized) => { lock (UiGate) return _uiService.Handle(request, caller, authorized, System.DateTime.UtcNow); }, () => { lock (UiGate) _uiService.NewSession(); });
	}
	private System.Collections.Generic.Dictionary<string, ConfigEntryBase> UiEntries(string scope) {
		var entries = new System.Collections.Generic.Dictionary<string, ConfigEntryBase>(System.StringComparer.Ordinal);
		void add(ConfigEntryBase entry) { if (entry is not null) entries[entry.Definition.Section + "/" + entry.Definition.Key] = entry; }
		if (scope == "Server") { add(_forceServerConfig); add(_enableQuickTeleport); add(_enableFasterPortals); add(_enableFasterDungeons); }
		else if (scope == "Player") { add(_portalFadeTime); add(_portalLoadSafetyDelay); add(_dungeonFadeTime); add(_dungeonLoadSafetyDelay); add(_arrivalSafety); add(_enableTeleportDiagnostics); }
		return entries;
	}
	private Odinplus.Shared.ConfigurationUi.ModuleConfigurationCandidate UiCandidate(string scope) => new() { Yaml = string.Empty, Cfg = UiEntries(scope).ToDictionary(pair => pair.Key, pair => pair.Value.GetSerializedValue(), System.StringComparer.Ordinal) };
	private Odinplus.Shared.ConfigurationUi.ModuleConfigurationCandidate ReadUiCandidate(string scope) { ObserveCfg(reload: true); return UiCandidate(scope); }
	private Odinplus.Shared.ConfigurationUi.ModuleConfigurationCandidate UiDefaults(string scope) => new() { Yaml = string.Empty, Cfg = UiEntries(scope).ToDictionary(pair => pair.Key, pair => TomlTypeConverter.ConvertToString(pair.Value.DefaultValue, pair.Value.SettingType), System.StringComparer.Ordinal) };
	private Odinplus.Shared.ConfigurationUi.ModuleConfigurationView ReadUi(string scope) { var candidate = UiCandidate(scope); var defaults = UiDefaults(scope); var view = new Odinplus.Shared.ConfigurationUi.ModuleConfigurationView { Version = ModVersion, Candidate = candidate }; view.Descriptors.AddRange(QuickTeleport.Configuration.QuickTeleportConfigSchema.Describe(scope, candidate.Cfg, defaults.Cfg)); return view; }
	private string ValidateUi(string scope, Odinplus.Shared.ConfigurationUi.ModuleConfigurationCandidate candidate) => _uiFaulted ? "Saving is blocked after a rollback failure. Restart after checking the QuickTeleport log and configuration file." : QuickTeleport.Configuration.QuickTeleportConfigSchema.Validate(scope, candidate.Yaml, candidate.Cfg);
	private void ObserveCfg(bool reload) { string path = Config.ConfigFilePath; string current = File.Exists(path) ? File.ReadAllText(path) : string.Empty; if (reload && current != _uiObservedCfg && !_uiCommitting && !_uiFaulted) { try { Config.Reload(); } catch (Exception exception) { Log.LogError("Could not reload " + ConfigFileName + " before a configuration request. " + exception.Message); throw; } current = File.Exists(path) ? File.ReadAllText(path) : string.Empty; } _uiObservedCfg = current; }
	private void CommitUi(string scope, Odinplus.Shared.ConfigurationUi.ModuleConfigurationCandidate candidate)
	{
		if (_uiFaulted) throw new System.InvalidOperationException("Saving is blocked after a rollback failure; restart after checking the QuickTeleport log and configuration file.");
		var validationError = QuickTeleport.Configuration.QuickTeleportConfigSchema.Validate(scope, candidate.Yaml, candidate.Cfg); if (validationError is not null) throw new System.ArgumentException(validationError);
		var entries = UiEntries(scope); var oldValues = entries.ToDictionary(pair => pair.Key, pair => pair.Value.GetSerializedValue(), System.StringComparer.Ordinal); bool save = Config.SaveOnConfigSet;
		_uiCommitting = true; Config.SaveOnConfigSet = false;
		try
		{
			Odinplus.Shared.ConfigurationUi.AtomicModuleCommit.ExecuteCfg(Config.ConfigFilePath, () => { foreach (var pair in candidate.Cfg) entries[pair.Key].SetSerializedValue(pair.Value); }, () => Config.Save(), () => { }, () => Odinplus.Shared.ConfigurationUi.AtomicModuleCommit.RestoreAll(oldValues.Select(pair => (System.Action)(() => entries[pair.Key].SetSerializedValue(pair.Value)))), error => { _uiFaulted = true; Log.LogError("QuickTeleport UI configuration rollback failed; further writes are blocked: " + error); }, _uiObservedCfg);
			try { ObserveCfg(reload: false); } catch { }
			Log.LogInfo("QuickTeleport UI configuration saved: scope=" + scope + ".");
		}
		finally { Config.SaveOnConfigSet = save; _uiCommitting = false; }
	}

	private static ConfigEntry<Toggle> _forceServerConfig = null!;
	private static ConfigEntry<bool> _enableQuickTeleport = null!;
	private static ConfigEntry<bool> _enableTeleportDiagnostics = null!;
	private static ConfigEntry<bool> _enableFasterPortals = null!;
	private static ConfigEntry<float> _portalFadeTime = null!;
	private static ConfigEntry<float> _portalLoadSafetyDelay = null!;
	private static ConfigEntry<bool> _enableFasterDungeons = null!;
	private static ConfigEntry<float> _dungeonFadeTime = null!;
	private static ConfigEntry<float> _dungeonLoadSafetyDelay = null!;
	private static ConfigEntry<QuickTeleport.Teleport.ArrivalSafety> _arrivalSafety = null!;

	private enum Toggle
	{
		On = 1,
		Off = 0
	}

	private void Awake()
	{
		bool wasSavingConfig = Config.SaveOnConfigSet;
		Config.SaveOnConfigSet = false;
		try
		{
			_forceServerConfig = BindSynced("General", "Force Server Config", Toggle.On,
				"When On, the server's gameplay settings are enforced for connected clients.");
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
			_portalLoadSafetyDelay = BindLocal("Portals", "Portal Load Safety Delay", 0.50f,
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

			_arrivalSafety = BindLocal("Safety", "Arrival Safety", QuickTeleport.Teleport.ArrivalSafety.FullWorld,
				"Choose what must load before arrival: FullWorld (recommended; terrain and objects), TerrainOnly (faster; objects may appear late), or Immediate (fastest; world may still load).",
				null);
		}
		finally
		{
			// Bind once without writing, then create the normalized file once.
			Config.SaveOnConfigSet = wasSavingConfig;
			Config.Save();
		}

		_harmony.PatchAll(Assembly.GetExecutingAssembly());
		SetupConfigWatcher();
		InitializeUi();
	}

	private void OnDestroy()
	{
		DisposeUi();
		_configWatcher?.Dispose();
		_configWatcher = null;
		_harmony.UnpatchSelf();
		// After a rollback failure, leave the configuration file as it is.
		if (!UiFaulted) Config.Save();
	}

	private void Update() => TickUi();

	internal static bool IsEnabled() => _enableQuickTeleport?.Value ?? false;
	internal static bool IsProfileEnabled(bool distantTeleport)
		=> QuickTeleport.Teleport.TeleportEligibility.IsEnabled(
			IsEnabled(), distantTeleport ? _enableFasterPortals?.Value ?? false : _enableFasterDungeons?.Value ?? false);

	internal static QuickTeleport.Teleport.TeleportProfile GetProfile(bool distantTeleport)
	{
		if (!distantTeleport)
		{
			return new QuickTeleport.Teleport.TeleportProfile(
				false,
				_dungeonFadeTime?.Value ?? 0.2f,
				_dungeonLoadSafetyDelay?.Value ?? 0f,
				_arrivalSafety?.Value ?? QuickTeleport.Teleport.ArrivalSafety.FullWorld);
		}

		return new QuickTeleport.Teleport.TeleportProfile(
			true,
			_portalFadeTime?.Value ?? 0.2f,
			_portalLoadSafetyDelay?.Value ?? 0.50f,
			_arrivalSafety?.Value ?? QuickTeleport.Teleport.ArrivalSafety.FullWorld);
	}

	internal static bool DiagnosticsEnabled => _enableTeleportDiagnostics?.Value ?? false;

	internal static void LogCompletion(QuickTeleport.Teleport.TeleportSession session)
	{
		if (!DiagnosticsEnabled) return;
		var policy = session.Policy;
		string profile = policy.Profile.IsPortal ? "portal" : "dungeon";
		string fallback = policy.UsedVanillaFallback ? ", native-window fallback" : string.Empty;
		string detail = policy.FirstReadyAt >= 0f ? string.Format(", first-ready={0:0.000}s, stable-from={1:0.000}s, membership-changes={2}, revision-changes={3}, readiness-losses={4}", policy.FirstReadyAt, policy.StableSince, policy.DestinationMembershipChanges, policy.DestinationRevisionChanges, policy.ReadinessLosses) : string.Empty;
		Log.LogInfo(string.Format(
			"QuickTeleport {0} completed after {1:0.000}s; safety={2}, delay={3:0.000}s{4}{5}.",
			profile, policy.Elapsed, policy.Profile.ArrivalSafety, policy.Profile.LoadSafetyDelay, detail, fallback));
	}

	internal static void LogPatchError(string operation, Exception exception)
	{
		Log.LogError(string.Format(
			"QuickTeleport {0} failed; allowing Valheim's normal behavior. {1}",
			operation, exception));
	}

	private void Start() => FindIncompatibleMods();

	private void FindIncompatibleMods()
	{
		string[] incompatibleMods = new[]
		{
			"othermodder.FastTeleport",
			"anothermodder.QuickTeleport"
		};

		foreach (string guid in incompatibleMods)
		{
			if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out var pluginInfo))
			{
				Log.LogError(
					$"Incompatible mod detected: {pluginInfo.Metadata.Name} ({pluginInfo.Metadata.Version}), GUID: {guid}.\n" +
					$"This mod conflicts with QuickTeleport's teleport timing patches.\n" +
					$"To avoid issues, uninstall the detected mod.");
			}
		}
	}

	private ConfigEntry<T> BindSynced<T>(string group, string key, T defaultValue, string description, AcceptableValueBase? acceptableValues = null)
	{
		ConfigEntry<T> entry = Config.Bind(group, key, defaultValue, Describe(description, acceptableValues, "Server synchronized"));
		ConfigSync.AddConfigEntry(entry).SynchronizedConfig = true;
		return entry;
	}

	private ConfigEntry<T> BindLocal<T>(string group, string key, T defaultValue, string description, AcceptableValueBase? acceptableValues = null)
	{
		return Config.Bind(group, key, defaultValue, Describe(description, acceptableValues, "Local only"));
	}

	private static ConfigDescription Describe(string description, AcceptableValueBase? acceptableValues, string scope)
	{
		return new ConfigDescription($"{description} [{scope}]", acceptableValues);
	}

	private void SetupConfigWatcher()
	{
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
		if (_uiCommitting || UiFaulted) return;
		// The file may be briefly missing while it is being replaced.
		if (!File.Exists(ConfigFileFullPath)) return;
		try
		{
			Config.Reload();
		}
		catch (Exception e)
		{
			Log.LogError($"Could not reload {ConfigFileName}. Check its entries and format. {e.Message}");
		}
	}
}
