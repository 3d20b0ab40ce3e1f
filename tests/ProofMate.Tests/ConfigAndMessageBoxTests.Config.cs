/*
 * Tests how ConfigService keeps settings through FileConfigStore. Settings written for a user come
 * back in a new service on the same path. A corrupt profile reads as signed out and is not
 * overwritten, and clearing the session signs out. A single-file config in the older layout is
 * imported once and keeps a backup. NewService pairs the store with a user-config API that throws
 * and a dispatcher that runs work inline, so these tests never use the network.
 */
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Xunit;

namespace Peltebex.ProofMate.Tests;

public partial class ConfigAndMessageBoxTests
{
    [Fact]
    public async Task Config_SavedSettingsAreLoadedAgainForTheSameUser()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "proofmate_config.json");
        var first = NewService(path);
        await first.SwitchUserAsync("u1", "张三", "token-1");
        first.Config.FontSize = 26;
        first.Config.ThemeMode = ThemeModeEnum.Dark;
        first.AddRecentFolder(dir);

        // A second service on the same path stands for a restart.
        var second = NewService(path);

        Assert.True(second.Config.IsLoggedIn);
        Assert.Equal("张三", second.Config.UserName);
        Assert.Equal(26, second.Config.FontSize);
        Assert.Equal(ThemeModeEnum.Dark, second.Config.ThemeMode);
        // The folder is stored in its normalized form.
        Assert.Equal(PathExtensions.NormalizeFolderPath(dir), Assert.Single(second.Config.RecentFolders));

        // A profile that fails to read once leaves the stored settings as they were.
        var profile = new FileConfigStore(path).GetUserProfilePath("u1");
        var profileJson = File.ReadAllText(profile);
        // A lone "{" is invalid JSON, so the profile fails to read.
        File.WriteAllText(profile, "{");
        Assert.False(NewService(path).Config.IsLoggedIn);
        File.WriteAllText(profile, profileJson);
        // Once the good JSON is back, the font size returns, so the failed read did not rewrite
        // the profile.
        Assert.Equal(26, NewService(path).Config.FontSize);

        await second.ClearSessionAsync();
        Assert.False(NewService(path).Config.IsLoggedIn);
    }

    [Fact]
    public void Config_LegacySingleFileIsImportedOnce()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "proofmate_config.json");
        // The legacy file has no per-user split, and its clipboard history entry is expected to
        // become a quick input entry.
        File.WriteAllText(path, """{"IdStr":"u9","Token":"t","UserName":"李四","FontSize":30,"ClipboardHistory":["བཀྲ་ཤིས་"]}""");

        var service = NewService(path);

        Assert.Equal("u9", service.Config.IdStr);
        Assert.Equal("བཀྲ་ཤིས་", Assert.Single(service.Config.QuickInputEntries).Content);
        // The import leaves a .legacy.bak copy and rewrites the main file in the new layout. The
        // next load still sees font size 30, so the import happens only once.
        Assert.True(File.Exists(path + ".legacy.bak"));
        Assert.False(ConfigPartition.IsLegacyConfigJson(File.ReadAllText(path)));
        Assert.Equal(30, NewService(path).Config.FontSize);
    }

    private static ConfigService NewService(string path) => new(new FileConfigStore(path), new NoUserConfigApi(), new InlineDispatcher());

    private sealed class NoUserConfigApi : IUserConfigApi
    {
        /// <summary>
        /// Throws on any call, so a test that reaches the server API fails.
        /// </summary>
        public Task<TibetanTongApiResponse<UserConfig>?> GetUserConfigAsync(string token, CancellationToken cancellationToken = default)
            => throw new InvalidOperationException();
    }

    private sealed class InlineDispatcher : IUiDispatcher
    {
        public void Post(Action action) => action();
        public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
    }
}
