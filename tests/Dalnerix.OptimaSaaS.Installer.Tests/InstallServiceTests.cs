using Dalnerix.OptimaSaaS.Installer;

namespace Dalnerix.OptimaSaaS.Installer.Tests;

public sealed class InstallServiceTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "service-" + Guid.NewGuid().ToString("N"));

    public InstallServiceTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void PayloadVersionIsTheBuildVersionAndNoDowngradeOfItself()
    {
        var payload = InstallService.PayloadVersion();

        // Exactly Version: a commit hash would make two builds of one version differ.
        Assert.Equal("6.0.0", payload);
        Assert.False(Versions.IsDowngrade("6.0.0", payload));
        Assert.False(Versions.IsDowngrade(payload, payload));
        // Proves the version is readable: an unreadable one would never count as a downgrade.
        Assert.True(Versions.IsDowngrade("6.0.1", payload));
    }

    [Fact]
    public void FreeSpaceReadsTheDriveOfAFolderAndZeroForAnInvalidPath()
    {
        Assert.True(InstallService.FreeSpace(_root) > 0);
        // The wizard asks before the install folder exists.
        Assert.True(InstallService.FreeSpace(Path.Combine(_root, "not", "yet")) > 0);
        Assert.Equal(0, InstallService.FreeSpace(""));
    }
}
