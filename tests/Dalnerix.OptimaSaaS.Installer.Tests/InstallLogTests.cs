using Dalnerix.OptimaSaaS.Installer;

namespace Dalnerix.OptimaSaaS.Installer.Tests;

public class InstallLogTests
{
    /// <summary>
    /// Tail has no trailing separator, so 20 lines split into exactly 20 parts.
    /// </summary>
    private static string[] Lines(string text) => text.Split(Environment.NewLine);

    [Fact]
    public void TailReturnsAtMostTheLastNLinesWritten()
    {
        // Other tests write to the same log in parallel, so only this test's own lines are checked.
        var marker = Guid.NewGuid().ToString("N");
        for (var i = 1; i <= 30; i++) InstallLog.Write($"tail {marker} {i}");

        var tail = Lines(InstallLog.Tail(20));

        Assert.Equal(20, tail.Length);
        Assert.Contains(tail, l => l.EndsWith($" tail {marker} 30", StringComparison.Ordinal));
        Assert.DoesNotContain(tail, l => l.EndsWith($" tail {marker} 1", StringComparison.Ordinal));
        var own = tail.Where(l => l.Contains(marker, StringComparison.Ordinal)).ToList();
        Assert.All(own, l => Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} tail ", l));
        // The number after the last space gives each line's write order. This test's lines must
        // come back in the order they were written.
        Assert.Equal(own.OrderBy(l => int.Parse(l[(l.LastIndexOf(' ') + 1)..])), own);
        // Asking for zero lines gives an empty string, not an error.
        Assert.Equal("", InstallLog.Tail(0));
    }
}
