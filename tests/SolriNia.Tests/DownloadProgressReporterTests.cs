/*
 * Checks the thresholds the progress reporter keeps: bytes added before any expected total are
 * counted but not reported, a report fires once 262,144 bytes build up since the last one, and
 * ReportFinal reports the current totals again.
 */
using SolriNia.Services;
using Xunit;

namespace SolriNia.Tests;

public class DownloadProgressReporterTests
{
    [Fact]
    public void ReportsAgainstExpected_Every256KB_AndOnceAtTheEnd()
    {
        var reports = new List<(long, long)>();
        var reporter = new DownloadProgressReporter((current, total) => reports.Add((current, total)));

        reporter.AddDownloaded(300_000);
        Assert.Empty(reports);

        reporter.AddExpected(1_000_000);
        reporter.AddDownloaded(100);
        reporter.AddDownloaded(262_143);
        Assert.Equal(new[] { (300_100L, 1_000_000L) }, reports);

        // This brings the bytes since the 300,100 report to exactly 262,144.
        reporter.AddDownloaded(1);
        reporter.ReportFinal();
        Assert.Equal(new[] { (300_100L, 1_000_000L), (562_244L, 1_000_000L), (562_244L, 1_000_000L) }, reports);
    }
}
