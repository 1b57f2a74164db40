using ObneTec.Client;
using ObneTec.Client.Services;
using Xunit;

namespace ObneTecClient.Tests;

/// <summary>The update jobs against the stand-in's update server, which serves the release folders written here.</summary>
public class UpdaterTests
{
    private const string Local = "2.1.470";
    private static readonly string Releases = Path.Combine(StandInHost.DataRoot, "standin", "update");

    // A release of the given version holding a copy of one installed file, and one file that differs.
    private static void Publish(string version, bool changed)
    {
        if (Directory.Exists(Releases)) Directory.Delete(Releases, true);
        var dir = Directory.CreateDirectory(Path.Combine(Releases, version)).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "xunit.core.dll"), Path.Combine(dir, "xunit.core.dll"));
        if (changed) File.WriteAllText(Path.Combine(dir, "ObneTecClient.Tests.deps.json"), "changed");
    }

    [Fact]
    public async Task UpdateJobs()
    {
        // Same version, same files: nothing to update.
        Publish(Local, changed: false);
        var same = await IncrementalUpdate.CheckAsync();
        Assert.Equal(Local, same!.Version);
        Assert.Equal(0, await ClientUpdater.CountContentChangesAsync(Local, same));

        // Same version, one file changed: the diff names only that file.
        Publish(Local, changed: true);
        var content = (await IncrementalUpdate.CheckAsync())!;
        Assert.Equal(new[] { "ObneTecClient.Tests.deps.json" }, await IncrementalUpdate.DiffAsync(content));
        Assert.Equal(1, await ClientUpdater.CountContentChangesAsync(Local, content));

        // A newer version: its files download and check out; a wrong SHA-256 is refused.
        Publish("2.1.471", changed: true);
        var newer = (await IncrementalUpdate.CheckAsync())!;
        var plan = await IncrementalUpdate.PrepareAsync(newer, new Progress<UpdateProgress>(), CancellationToken.None);
        Assert.True(File.Exists(plan));
        var tampered = newer with { Files = newer.Files.Select(f => f with { Sha256 = new string('0', 64) }).ToList() };
        await Assert.ThrowsAsync<InvalidDataException>(() => IncrementalUpdate.PrepareAsync(tampered, new Progress<UpdateProgress>(), CancellationToken.None));
    }

    [Fact]
    public void SkippedVersionIsNotOfferedAgainUntilItsPackageChanges()
    {
        var manifest = new UpdateManifest("9.9.9", "", new List<UpdateFile> { new("a.dll", "https://x/a.dll", "ab", 1) });
        UpdatePref.Skip(manifest.Version, IncrementalUpdate.Fingerprint(manifest));
        Assert.True(UpdatePref.IsSkipped("9.9.9", IncrementalUpdate.Fingerprint(manifest)));
        var repacked = manifest with { Files = new List<UpdateFile> { new("a.dll", "https://x/a.dll", "cd", 1) } };
        Assert.False(UpdatePref.IsSkipped("9.9.9", IncrementalUpdate.Fingerprint(repacked)));
        Assert.False(UpdatePref.IsSkipped("9.9.10", IncrementalUpdate.Fingerprint(manifest)));
    }
}
