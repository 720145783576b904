/*
 * Round-trips AppSettings through its file. One test saves and reloads, one hands in a version-0
 * file and checks that it is migrated and written back, and one hands in unparsable text and
 * checks for defaults. All three work on AppSettings.FilePath, which lies under the temporary home
 * set by TestHome.
 */
using BrinoVia.Models;
using Xunit;

namespace BrinoVia.Tests;

/// <summary>settings.json under the temp home that the tests set up.</summary>
public class AppSettingsTests
{
    [Fact]
    public void SaveThenLoad_KeepsValues()
    {
        new AppSettings
        {
            CfxJoinCode = "abc123", TeamSpeakPassword = "geheim", StatusIntervalSeconds = 45,
            LaunchMethod = LaunchMethod.ExePlusConnect, MinimizeOnLaunch = false, AutoJoinTeamSpeak = false,
        }.Save();

        var loaded = AppSettings.Load();

        Assert.Equal(("abc123", "geheim", 45, LaunchMethod.ExePlusConnect, false, false),
            (loaded.CfxJoinCode, loaded.TeamSpeakPassword, loaded.StatusIntervalSeconds, loaded.LaunchMethod, loaded.MinimizeOnLaunch, loaded.AutoJoinTeamSpeak));
        // The launch method is written to the file by its name, not by its number.
        Assert.Contains("\"ExePlusConnect\"", File.ReadAllText(AppSettings.FilePath));
    }

    [Fact]
    public void Load_Version0File_IsMigratedAndWrittenBack()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.FilePath)!);
        File.WriteAllText(AppSettings.FilePath, """{"TeamSpeakAddress":"  ","TeamSpeakNickname":"seldevia","CfxJoinCode":"alt"}""");

        var loaded = AppSettings.Load();

        // A blank address becomes the default one and the old nickname is cleared, while the join
        // code carries over. The version is raised to 2 in memory and in the rewritten file.
        Assert.Equal(("Seldevia", "", "alt", 2), (loaded.TeamSpeakAddress, loaded.TeamSpeakNickname, loaded.CfxJoinCode, loaded.SettingsVersion));
        Assert.Contains("\"SettingsVersion\": 2", File.ReadAllText(AppSettings.FilePath));
    }

    [Fact]
    public void Load_BrokenFile_GivesDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.FilePath)!);
        File.WriteAllText(AppSettings.FilePath, "{ kaputt");

        var loaded = AppSettings.Load();

        // Text that cannot be parsed gives default values instead of an exception.
        Assert.Equal(("9697va", "Seldevia", LaunchMethod.Auto, 30), (loaded.CfxJoinCode, loaded.TeamSpeakAddress, loaded.LaunchMethod, loaded.StatusIntervalSeconds));
    }
}
