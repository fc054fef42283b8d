/*
 * Checks NicProfileStore.Load on a fresh temporary path. When the file does not exist, Load
 * returns the default profiles, and loading again gives the same profiles. When the file holds
 * unparseable JSON, Load moves it aside to a ".broken" file and returns the defaults.
 */
using HikariDenwa.Core.Network;

namespace HikariDenwa.Core.Tests;

public sealed class NicProfileStoreTests
{
    /// <summary>
    /// Each test instance gets its own GUID-named directory, so tests never share a profiles file;
    /// the directory is not created here.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"profiles-{Guid.NewGuid():N}", "profiles.json");

    [Fact]
    public void Load_writes_the_defaults_when_the_file_is_missing()
    {
        var loaded = NicProfileStore.Load(_path);

        Assert.Equal(NicProfileStore.CreateDefaults().Select(p => p.Name), loaded.Select(p => p.Name));
        var reread = NicProfileStore.Load(_path);
        Assert.Equal(loaded.Select(p => (p.Name, p.Risk, p.ResetToDhcp)), reread.Select(p => (p.Name, p.Risk, p.ResetToDhcp)));
        // Every default profile is expected to carry NicRisk.Caution.
        Assert.All(reread, p => Assert.Equal(NicRisk.Caution, p.Risk));
    }

    [Fact]
    public void Load_moves_a_broken_file_to_broken_and_gives_the_defaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Truncated JSON, so parsing must fail.
        File.WriteAllText(_path, "[{\"Name\": ");

        var loaded = NicProfileStore.Load(_path);

        Assert.Equal(NicProfileStore.CreateDefaults().Count, loaded.Count);
        // The broken content is kept byte for byte beside the original path, with ".broken"
        // appended.
        Assert.Equal("[{\"Name\": ", File.ReadAllText(_path + ".broken"));
        // A second Load still returns the defaults, so the broken file no longer sits at the path.
        Assert.Equal(loaded.Count, NicProfileStore.Load(_path).Count);
    }
}
