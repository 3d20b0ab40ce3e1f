/*
 * Stores the application's JSON config file and per-user profile files on disk. The config sits at
 * a given path, or at proofmate_config.json in a per-OS application-data folder. User profiles sit
 * in a users subfolder next to it, one file per sanitized user id. Main-file reads and writes go
 * straight to File and need the directory to exist, while profile writes create the directories
 * first.
 */
using Peltebex.ProofMate.Abstractions;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Services;

public sealed class FileConfigStore : IConfigStore
{
    private const string ConfigFileName = "proofmate_config.json";
    private const string UsersDirectoryName = "users";
    private const string LegacyUserDirectoryName = "_legacy";

    private readonly string _configFilePath;

    public FileConfigStore(string? configFilePath = null)
    {
        // A null argument selects the default location; the path is then fixed for the life of the
        // instance.
        _configFilePath = configFilePath ?? Path.Combine(GetDefaultConfigDirectory(), ConfigFileName);
    }

    public string ConfigFilePath => _configFilePath;

    public string? ConfigDirectory => Path.GetDirectoryName(ConfigFilePath);

    public void EnsureDirectoryExists()
    {
        // CreateDirectory does nothing for folders that already exist, so repeated calls are
        // harmless.
        Directory.CreateDirectory(ConfigDirectory!);
        Directory.CreateDirectory(Path.Combine(ConfigDirectory!, UsersDirectoryName));
    }

    public bool Exists()
    {
        return File.Exists(ConfigFilePath);
    }

    /// <summary>
    /// Throws if the file is missing, so check Exists first.
    /// </summary>
    public string ReadAllText()
    {
        return File.ReadAllText(ConfigFilePath);
    }

    public void WriteAllText(string content)
    {
        File.WriteAllText(ConfigFilePath, content);
    }

    public Task WriteAllTextAsync(string content, CancellationToken cancellationToken = default)
    {
        return File.WriteAllTextAsync(ConfigFilePath, content, cancellationToken);
    }

    /// <summary>
    /// Maps a user id to a file name. Each character that is invalid in file names becomes '_', and
    /// surrounding whitespace is then trimmed. Null or blank input, or a blank result, gives
    /// _legacy. For example, on Unix, where '/' is invalid, "a/b " becomes "a_b".
    /// </summary>
    public string SanitizeUserId(string? userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return LegacyUserDirectoryName;
        }

        var invalidChars = Path.GetInvalidFileNameChars();
        var safe = string.Concat(userId.Select(c => invalidChars.Contains(c) ? '_' : c)).Trim();
        return string.IsNullOrWhiteSpace(safe) ? LegacyUserDirectoryName : safe;
    }

    public string GetUserProfilePath(string? userId)
    {
        // For user id "a/b" this gives <config dir>/users/a_b.json; different ids can map to the
        // same file after sanitizing.
        return Path.Combine(ConfigDirectory!, UsersDirectoryName, SanitizeUserId(userId) + ".json");
    }

    public bool UserProfileExists(string? userId)
    {
        return File.Exists(GetUserProfilePath(userId));
    }

    public string? ReadUserProfile(string? userId)
    {
        var path = GetUserProfilePath(userId);
        // A missing profile yields null instead of an exception.
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public void WriteUserProfile(string? userId, string content)
    {
        // Creates the config and users folders so that a first write succeeds.
        EnsureDirectoryExists();
        File.WriteAllText(GetUserProfilePath(userId), content);
    }

    public Task WriteUserProfileAsync(string? userId, string content, CancellationToken cancellationToken = default)
    {
        EnsureDirectoryExists();
        return File.WriteAllTextAsync(GetUserProfilePath(userId), content, cancellationToken);
    }

    /// <summary>
    /// 获取默认配置目录路径
    /// </summary>
    private static string GetDefaultConfigDirectory()
    {
        // Windows: %APPDATA%\ProofMate\
        // macOS: ~/Library/Application Support/ProofMate/
        // Linux: ~/.config/ProofMate/
        string baseDir;
        // Every branch ends in a ProofMate subfolder, and the constructor places the config file
        // inside it.
        if (OperatingSystem.IsWindows())
        {
            baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }
        else if (OperatingSystem.IsMacOS())
        {
            baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support");
        }
        else
        {
            baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        }

        return Path.Combine(baseDir, "ProofMate");
    }
}
