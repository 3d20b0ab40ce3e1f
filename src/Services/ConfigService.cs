/*
 * Keeps application settings split into a machine-wide file and per-user profile files held by an
 * injected store, while callers see one merged AppConfig. The constructor creates the store
 * directory and loads at once. A missing file is written out as defaults, a legacy single-file
 * JSON is imported and split, and otherwise the machine part is parsed and the last logged-in
 * user's profile is applied on top. Saves go the other way, splitting Config back into parts and
 * writing the user profile before the machine file. Switching or clearing a user first persists
 * the outgoing profile, then resets the cached server-side UserConfig.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 配置服务
/// </summary>
public partial class ConfigService : BaseObservableObject, IConfigService
{
    private static ConfigService? _instance;

    /// <summary>
    /// Throws until SetInstance has been called; ClearInstance returns to that state.
    /// </summary>
    public static ConfigService Instance => _instance ?? throw new InvalidOperationException("ServiceProvider not initialized");
    internal static void SetInstance(ConfigService service) => _instance = service;
    internal static void ClearInstance() => _instance = null;

    private readonly IConfigStore _configStore;
    private readonly IUserConfigApi _userConfigApi;
    private readonly IUiDispatcher _uiDispatcher;
    /// <summary>
    /// Id of the user whose profile is merged into Config, or null; PersistActiveUserAsync falls
    /// back to it when Config.IdStr is blank.
    /// </summary>
    private string? _activeUserId;

    private AppConfig _config = new();
    /// <inheritdoc />
    public AppConfig Config
    {
        get => _config;
        private set => _config = value;
    }

    /// <inheritdoc />
    [ObservableProperty]
    public partial UserConfig? UserConfig { get; set; }
    /// <summary>
    /// Together with UserConfig, decides whether GetUserConfigAsync may return the cached value
    /// instead of calling the API.
    /// </summary>
    private DateTime _userConfigLastSyncTime = DateTime.Now;

    /// <inheritdoc />
    public bool CanDeleteActivityLog => UserConfig?.PfmDeleteActivityLog == true;

    /// <inheritdoc />
    public string ConfigFilePath => _filePath;
    private readonly string _filePath;

    /// <summary>
    /// Machine part of the settings in memory; replaced on each load and rebuilt from Config on
    /// each save.
    /// </summary>
    private MachineConfig _machineConfig = new MachineConfig { ConfigVersion = 1 };

    public ConfigService(IConfigStore configStore, IUserConfigApi userConfigApi, IUiDispatcher uiDispatcher)
    {
        _configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
        _userConfigApi = userConfigApi ?? throw new ArgumentNullException(nameof(userConfigApi));
        _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
        _filePath = _configStore.ConfigFilePath;
        _configStore.EnsureDirectoryExists();
        // LoadConfig catches its own exceptions, so a bad or unreadable file does not make
        // construction fail.
        LoadConfig();
    }

    /// <summary>
    /// 加载配置
    /// </summary>
    public void LoadConfig()
    {
        try
        {
            // With no file yet, defaults are written at once so the file exists on the next start.
            if (!_configStore.Exists())
            {
                Config = new AppConfig();
                _machineConfig = new MachineConfig { ConfigVersion = 1 };
                _activeUserId = null;
                SaveConfig();
                return;
            }

            string json = _configStore.ReadAllText();
            // Legacy detection must come before parsing as MachineConfig; the import writes the
            // partitioned files itself and returns early.
            if (ConfigPartition.IsLegacyConfigJson(json))
            {
                ImportLegacyConfig(json);
                return;
            }

            _machineConfig = ParseMachineConfig(json);
            // Config starts from a fresh AppConfig, so values from an earlier load do not survive.
            // Machine values are applied first, and the user profile after them.
            Config = new AppConfig();
            ConfigPartition.ApplyMachine(Config, _machineConfig);
            // If that user's profile is missing or blank, LoadUserConfig leaves _activeUserId null
            // and Config holds only machine values.
            if (!string.IsNullOrWhiteSpace(_machineConfig.LastLoggedInUserId))
                LoadUserConfig(_machineConfig.LastLoggedInUserId);
            else
                _activeUserId = null;

            Console.WriteLine($"配置文件已从 {ConfigFilePath} 加载");
        }
        catch (Exception ex)
        {
            // Falls back to in-memory defaults without writing them, so the unreadable file stays
            // on disk until the next save overwrites it.
            AvaloniaLogExt.Error("加载配置文件失败", ex);
            Config = new AppConfig();
            _machineConfig = new MachineConfig { ConfigVersion = 1 };
            _activeUserId = null;
        }
    }

    /// <inheritdoc />
    public async Task<UserConfig> GetUserConfigAsync(CancellationToken cancellationToken = default)
    {
        // Cached value is reused for up to one hour: fetched at 10:00, a call at 10:59 returns the
        // cache, and one at 11:01 calls the API again.
        if (UserConfig != null && DateTime.Now - _userConfigLastSyncTime <= TimeSpan.FromHours(1))
            return UserConfig;

        // A missing token and an unauthorized response raise the same exception type, so callers
        // can handle both alike.
        if (string.IsNullOrEmpty(Config.Token))
            throw new UnauthorizedAccessException();

        var resp = await _userConfigApi.GetUserConfigAsync(Config.Token, cancellationToken);
        if (resp == null)
            throw new Exception("请求失败");

        if (resp.IsUnAuthorized())
            throw new UnauthorizedAccessException();

        if (!resp.IsSuccess())
            throw new Exception(resp.Msg);

        UserConfig = resp.Data;
        _userConfigLastSyncTime = DateTime.Now;
        // SaveConfigCoreAsync logs and swallows its own failures, so a failed save does not fail
        // the fetch.
        await SaveConfigAsync(cancellationToken);
        return UserConfig!;
    }

    /// <inheritdoc />
    public async Task SwitchUserAsync(string userId, string userName, string token, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userId))
            throw new ArgumentException("User id cannot be empty.", nameof(userId));

        // The outgoing user's profile is saved with its token kept, and before _activeUserId
        // changes, so those settings are written under the old id.
        await PersistActiveUserAsync(false, cancellationToken);

        _activeUserId = userId;
        UserConfig = null;
        // Clearing UserConfig forces the next GetUserConfigAsync to fetch for the new user.
        _userConfigLastSyncTime = DateTime.MinValue;

        // An existing stored profile is reused so the new user's saved settings survive; only the
        // id, name and token are overwritten.
        var profile = LoadUserProfile(userId) ?? new UserProfileConfig();
        profile.IdStr = userId;
        profile.UserName = userName;
        profile.Token = token;
        _machineConfig.LastLoggedInUserId = userId;

        await SaveUserProfileAsync(userId, profile, cancellationToken);
        // Machine part is rebuilt from the current Config, then LastLoggedInUserId is set so the
        // next LoadConfig restores this user.
        _machineConfig = ConfigPartition.ToMachine(Config);
        _machineConfig.LastLoggedInUserId = userId;
        await SaveMachineConfigAsync(cancellationToken);
        // Config is changed on the UI dispatcher only after both files have been written; the
        // profile is applied after the machine values.
        await _uiDispatcher.InvokeAsync(() =>
        {
            ConfigPartition.ApplyMachine(Config, _machineConfig);
            ConfigPartition.ApplyUser(Config, profile);
        });
    }

    /// <inheritdoc />
    public async Task ClearSessionAsync(CancellationToken cancellationToken = default)
    {
        // The saved profile keeps its settings but has its token emptied.
        await PersistActiveUserAsync(true, cancellationToken);

        _activeUserId = null;
        UserConfig = null;
        _userConfigLastSyncTime = DateTime.MinValue;
        _machineConfig.LastLoggedInUserId = null;
        // The machine file is written from _machineConfig as it stands, with LastLoggedInUserId
        // null, so the next LoadConfig starts with no user.
        await _uiDispatcher.InvokeAsync(ClearUserConfigProperties);

        await SaveMachineConfigAsync(cancellationToken);
    }

    private Task _uiDispatcherInvokeAsync(Action action)
    {
        return _uiDispatcher.InvokeAsync(action);
    }

    /// <inheritdoc />
    public void SaveConfig()
    {
        // Failures are logged and swallowed; the caller is not told whether the write succeeded.
        SaveConfigCore();
    }

    public Task SaveConfigAsync(CancellationToken cancellationToken = default)
    {
        return SaveConfigCoreAsync(cancellationToken);
    }

    /// <inheritdoc />
    public void AddRecentFolder(string folderPath)
    {
        // The normalized path is used for both the list and LastOpenedFolder, so later comparisons
        // match.
        var normalized = PathExtensions.NormalizeFolderPath(folderPath);
        Config.AddRecentFolder(normalized);
        Config.LastOpenedFolder = normalized;
        SaveConfig();
    }

    /// <inheritdoc />
    public void RemoveRecentFolder(string folderPath)
    {
        // Nothing is saved when no entry was removed. LastOpenedFolder is compared with
        // FolderPathsEqual rather than plain string equality.
        if (!Config.RemoveRecentFolder(folderPath))
            return;

        if (PathExtensions.FolderPathsEqual(Config.LastOpenedFolder, folderPath))
            Config.LastOpenedFolder = string.Empty;

        SaveConfig();
    }

    /// <inheritdoc />
    public void ClearRecentFolders()
    {
        Config.ClearRecentFolders();
        Config.LastOpenedFolder = string.Empty;
        SaveConfig();
    }

    private void ImportLegacyConfig(string json)
    {
        // The legacy file is read as a full AppConfig; a JSON null gives defaults.
        var legacy = JsonSerializer.Deserialize<AppConfig>(json, ConfigPartition.SerializerOptions) ?? new AppConfig();
        // Old clipboard history entries are carried over as quick inputs via AddQuickInput.
        if (legacy.ClipboardHistory.Count > 0)
        {
            foreach (string text in legacy.ClipboardHistory)
                legacy.AddQuickInput(text);
        }
        legacy.NormalizeRecentFolders();
        if (!string.IsNullOrWhiteSpace(legacy.LastOpenedFolder))
            legacy.LastOpenedFolder = PathExtensions.NormalizeFolderPath(legacy.LastOpenedFolder);

        var (machine, profile) = ConfigPartition.SplitLegacy(legacy);
        machine.ConfigVersion = 1;
        // A legacy file with no user id is filed under the id "local", so its profile still gets
        // written.
        string currentUserId = string.IsNullOrWhiteSpace(profile.IdStr) ? "local" : profile.IdStr!;
        machine.LastLoggedInUserId = currentUserId;
        _machineConfig = machine;
        _activeUserId = currentUserId;
        Config = legacy;

        try
        {
            // The backup is written only once; an existing backup is never overwritten, and a
            // failed write only logs a warning before the import goes on.
            string backupPath = ConfigFilePath + ".legacy.bak";
            if (!File.Exists(backupPath))
                File.WriteAllText(backupPath, json);
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Warn("写入配置备份失败: " + ex.Message);
        }

        // The profile is written before the machine file, matching the order used by the save
        // methods.
        SaveUserProfile(currentUserId, profile);
        SaveMachineConfig(_machineConfig);
        Console.WriteLine("配置文件已从旧版单文件格式导入分区存储: " + currentUserId);
    }

    private void LoadUserConfig(string userId)
    {
        UserProfileConfig? profile = LoadUserProfile(userId);
        if (profile == null)
        {
            _activeUserId = null;
            return;
        }
        _activeUserId = userId;
        ConfigPartition.ApplyUser(Config, profile);
    }

    private UserProfileConfig? LoadUserProfile(string userId)
    {
        // Blank or missing content yields null, which callers treat as no stored profile.
        string? json = _configStore.ReadUserProfile(userId);
        if (string.IsNullOrWhiteSpace(json))
            return null;
        return JsonSerializer.Deserialize<UserProfileConfig>(json, ConfigPartition.SerializerOptions);
    }

    private void SaveConfigCore()
    {
        try
        {
            // The user profile is written only when Config.IdStr is non-blank; that id also
            // becomes the active and last logged-in user.
            _machineConfig = ConfigPartition.ToMachine(Config);
            if (!string.IsNullOrWhiteSpace(Config.IdStr))
            {
                _activeUserId = Config.IdStr;
                _machineConfig.LastLoggedInUserId = Config.IdStr;
                SaveUserProfile(Config.IdStr!, ConfigPartition.ToUser(Config));
            }
            SaveMachineConfig(_machineConfig);
        }
        catch (Exception ex)
        {
            Console.WriteLine("保存配置文件失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Mirrors SaveConfigCore. Cancellation surfaces as an exception here too, so it is logged and
    /// swallowed like any other failure.
    /// </summary>
    private async Task SaveConfigCoreAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _machineConfig = ConfigPartition.ToMachine(Config);
            if (!string.IsNullOrWhiteSpace(Config.IdStr))
            {
                _activeUserId = Config.IdStr;
                _machineConfig.LastLoggedInUserId = Config.IdStr;
                await SaveUserProfileAsync(Config.IdStr!, ConfigPartition.ToUser(Config), cancellationToken);
            }
            await SaveMachineConfigAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            Console.WriteLine("保存配置文件失败: " + ex.Message);
        }
    }

    private async Task PersistActiveUserAsync(bool clearAuthState, CancellationToken cancellationToken)
    {
        // Config.IdStr is preferred over _activeUserId; when both are blank, nothing is written.
        string? userId = !string.IsNullOrWhiteSpace(Config.IdStr) ? Config.IdStr : _activeUserId;
        if (string.IsNullOrWhiteSpace(userId))
            return;

        var profile = ConfigPartition.ToUser(Config);
        if (clearAuthState)
            profile.Token = string.Empty;

        await SaveUserProfileAsync(userId, profile, cancellationToken);
    }

    private async Task SaveMachineConfigAsync(CancellationToken cancellationToken)
    {
        // Unlike SaveMachineConfig, this serializes the _machineConfig field rather than a
        // parameter.
        string json = JsonSerializer.Serialize(_machineConfig, ConfigPartition.SerializerOptions);
        await _configStore.WriteAllTextAsync(json, cancellationToken);
        Console.WriteLine("配置文件已保存到 " + ConfigFilePath);
    }

    private void SaveMachineConfig(MachineConfig machineConfig)
    {
        string json = JsonSerializer.Serialize(machineConfig, ConfigPartition.SerializerOptions);
        _configStore.WriteAllText(json);
        Console.WriteLine("配置文件已保存到 " + ConfigFilePath);
    }

    private void SaveUserProfile(string userId, UserProfileConfig profile)
    {
        string json = JsonSerializer.Serialize(profile, ConfigPartition.SerializerOptions);
        _configStore.WriteUserProfile(userId, json);
    }

    private Task SaveUserProfileAsync(string userId, UserProfileConfig profile, CancellationToken cancellationToken)
    {
        string json = JsonSerializer.Serialize(profile, ConfigPartition.SerializerOptions);
        return _configStore.WriteUserProfileAsync(userId, json, cancellationToken);
    }

    private static MachineConfig ParseMachineConfig(string json)
    {
        var config = JsonSerializer.Deserialize<MachineConfig>(json, ConfigPartition.SerializerOptions);
        // A JSON literal null gives defaults with ConfigVersion 1. Malformed JSON throws from
        // Deserialize, which LoadConfig catches.
        if (config == null)
        {
            config = new MachineConfig();
            config.ConfigVersion = 1;
        }
        return config;
    }

    /// <summary>
    /// Run through the UI dispatcher by ClearSessionAsync.
    /// </summary>
    private void ClearUserConfigProperties() => ConfigPartition.ClearUser(Config);
}
