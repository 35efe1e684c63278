using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using Dalnerix.OptimaSaaS.Platform;

namespace Dalnerix.OptimaSaaS.Installer.Tests;

public class DesktopRuntimeTests : IDisposable
{
    private const string InstallerUrl = "https://builds.example.test/windowsdesktop-runtime-10.0.3-win-x64.exe";
    private static readonly byte[] InstallerBytes = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
    private static readonly string InstallerHash = Convert.ToHexString(SHA512.HashData(InstallerBytes)).ToLowerInvariant();

    private readonly string _work = Path.Combine(Path.GetTempPath(), "runtime-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _requests = [];
    private readonly List<string> _events = [];
    private readonly List<(string File, string Arguments, byte[] Content)> _runs = [];

    public void Dispose()
    {
        if (Directory.Exists(_work)) Directory.Delete(_work, true);
    }

    private static string Releases(string hash, string rid = "win-x64") => $$$"""
        {"releases":[{"release-version":"10.0.3","windowsdesktop":{"version":"10.0.3","files":[
          {"name":"windowsdesktop-runtime-win-x86.exe","rid":"win-x86","url":"https://builds.example.test/x86.exe","hash":"00"},
          {"name":"windowsdesktop-runtime-win-x64.exe","rid":"{{{rid}}}","url":"{{{InstallerUrl}}}","hash":"{{{hash}}}"}]}},
          {"release-version":"10.0.2","windowsdesktop":{"version":"10.0.2","files":[]}}]}
        """;

    private DesktopRuntimeOutcome Ensure(Func<string, HttpResponseMessage> serve, string[] installed,
        bool signed = true, int exitCode = 0)
    {
        using var client = new HttpClient(new Server(url =>
        {
            _requests.Add(url);
            return serve(url);
        }));
        return DesktopRuntime.Ensure(client, _work,
            path =>
            {
                _events.Add("signature");
                Assert.Equal(InstallerBytes, File.ReadAllBytes(path));
                return signed;
            },
            (file, arguments) =>
            {
                _events.Add("run");
                _runs.Add((file, arguments, File.ReadAllBytes(file)));
                return exitCode;
            },
            _ => { },
            () => installed.Select(Version.Parse).ToList(),
            progress: p => _events.Add(p.Stage.ToString()));
    }

    private static HttpResponseMessage Serve(string url, string releases) => url switch
    {
        DesktopRuntime.ReleasesUrl => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(releases) },
        InstallerUrl => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(InstallerBytes) },
        _ => new HttpResponseMessage(HttpStatusCode.NotFound),
    };

    private void AssertNoInstallerLeft() =>
        Assert.True(!Directory.Exists(_work) || Directory.GetFiles(_work).Length == 0, "the downloaded installer was left behind");

    [Fact]
    public void UpToDateDownloadsNothing()
    {
        var outcome = Ensure(url => Serve(url, Releases(InstallerHash)), ["9.0.5", "10.0.3"]);

        Assert.Equal(new DesktopRuntimeOutcome(DesktopRuntimeStep.UpToDate, new Version(10, 0, 3), new Version(10, 0, 3), null), outcome);
        Assert.Equal([DesktopRuntime.ReleasesUrl], _requests);
        Assert.Empty(_events);
        AssertNoInstallerLeft();
    }

    [Theory]
    [InlineData(0, DesktopRuntimeStep.Installed, true)]
    [InlineData(3010, DesktopRuntimeStep.RestartRequired, true)]
    [InlineData(1603, DesktopRuntimeStep.InstallerFailed, false)]
    public void OlderPatchIsDownloadedCheckedAndRun(int exitCode, DesktopRuntimeStep expected, bool succeeded)
    {
        // The older 10.0 patch stays installed beside the new one, so 10.0.1 is what is found.
        var outcome = Ensure(url => Serve(url, Releases(InstallerHash.ToUpperInvariant())), ["10.0.1"], exitCode: exitCode);

        Assert.Equal(new DesktopRuntimeOutcome(expected, new Version(10, 0, 3), new Version(10, 0, 1), exitCode), outcome);
        Assert.Equal(succeeded, outcome.Succeeded);
        Assert.Equal([DesktopRuntime.ReleasesUrl, InstallerUrl], _requests);
        var run = Assert.Single(_runs);
        Assert.Equal(_work, Path.GetDirectoryName(run.File));
        Assert.Equal(DesktopRuntime.InstallArguments, run.Arguments);
        Assert.Equal(InstallerBytes, run.Content);
        Assert.Equal(["Downloading", "signature", "Installing", "run"], _events);
        AssertNoInstallerLeft();
    }

    public enum Fault { WrongHash, Unsigned, DownloadNotFound }

    [Theory]
    [InlineData(Fault.WrongHash, DesktopRuntimeStep.HashMismatch)]
    [InlineData(Fault.Unsigned, DesktopRuntimeStep.NotSignedByMicrosoft)]
    [InlineData(Fault.DownloadNotFound, DesktopRuntimeStep.DownloadFailed)]
    public void RejectedDownloadIsNeverRun(Fault fault, DesktopRuntimeStep expected)
    {
        var hash = fault == Fault.WrongHash ? Convert.ToHexString(SHA512.HashData([1, 2, 3])) : InstallerHash;
        var outcome = Ensure(url => fault == Fault.DownloadNotFound && url == InstallerUrl
            ? new HttpResponseMessage(HttpStatusCode.NotFound) : Serve(url, Releases(hash)), [], signed: fault != Fault.Unsigned);

        Assert.Equal(new DesktopRuntimeOutcome(expected, new Version(10, 0, 3), null, null), outcome);
        Assert.False(outcome.Succeeded);
        Assert.Empty(_runs);
        Assert.DoesNotContain("Installing", _events);
        AssertNoInstallerLeft();
    }

    [Theory]
    [InlineData(true, "10.0.2", DesktopRuntimeStep.UpToDateUnverified)]
    [InlineData(true, "", DesktopRuntimeStep.ListUnavailable)]
    [InlineData(true, "9.0.5", DesktopRuntimeStep.ListUnavailable)]
    [InlineData(false, "10.0.2", DesktopRuntimeStep.UpToDateUnverified)]
    [InlineData(false, "", DesktopRuntimeStep.ListUnavailable)]
    public void WithoutAUsableListOnlyAnInstalled10Counts(bool unreachable, string installed, DesktopRuntimeStep expected)
    {
        // A list that loads but has no win-x64 installer is handled like an unreachable one.
        var outcome = Ensure(url => unreachable ? throw new HttpRequestException("no network") : Serve(url, Releases(InstallerHash, rid: "win-arm64")),
            installed.Length > 0 ? [installed] : []);

        var current = expected == DesktopRuntimeStep.UpToDateUnverified ? new Version(10, 0, 2) : null;
        Assert.Equal(new DesktopRuntimeOutcome(expected, null, current, null), outcome);
        Assert.Equal(expected == DesktopRuntimeStep.UpToDateUnverified, outcome.Succeeded);
        Assert.Equal([DesktopRuntime.ReleasesUrl], _requests);
        Assert.Empty(_events);
        AssertNoInstallerLeft();
    }

    private sealed class Server(Func<string, HttpResponseMessage> serve) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(serve(request.RequestUri!.ToString()));
    }
}
