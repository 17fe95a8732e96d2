using System.Text.RegularExpressions;
using Xunit;

namespace IntegrityCheckTool.Tests;

/// <summary>
/// Runs under stubs/run, which stands in for the Windows tools and registry the report reads.
/// </summary>
public sealed class HardwareInfoTests
{
    [Fact]
    public void ReportsEverySectionAndPingsOnlyHostNames()
    {
        // Linux's own ping reads "-f -l 1472" as a flood ping that never ends: only the stand-in
        // that stubs/run puts first on PATH may be reached.
        Assert.EndsWith("/stubs/bin", Environment.GetEnvironmentVariable("PATH")?.Split(':')[0]);
        string report = HardwareInfo.Get("localhost");

        int[] sections = new[] { "OS", "CPU", "Disk", "Network", "MTU" }
            .Select(name => report.IndexOf($"=== {name} Information ===\n", StringComparison.Ordinal)).ToArray();
        Assert.All(sections, index => Assert.True(index >= 0));
        Assert.Equal(sections.OrderBy(index => index), sections);
        Assert.Matches(@"OS Name: (?!Unknown)\S", report);
        Assert.Matches(@"Processor Name: (?!Unknown)\S", report);
        Assert.Contains("   MTU  MediaSenseState   Bytes In  Bytes Out  Interface\n", report);
        Assert.Matches(@"(?m)^ +\d+ +1 +\d+ +\d+ +lo$", report);
        Assert.Contains("inet 127.0.0.1", report);
        string mtu = report.Substring(sections[4]);
        Assert.Equal(4, Regex.Matches(mtu, @"bytes from localhost .*icmp_seq=\d").Count);

        Assert.EndsWith("=== MTU Information ===\n", HardwareInfo.Get("not a host"));
    }
}
