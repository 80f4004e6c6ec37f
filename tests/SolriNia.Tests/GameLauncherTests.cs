/*
 * Tests the game launcher against a temporary folder: a missing client file throws, the client is
 * started from the base folder with unsafe characters stripped from its arguments, and a running
 * process named l2.bin is ended.
 */
using System.Diagnostics;
using SolriNia.Models;
using SolriNia.Services;
using Xunit;

namespace SolriNia.Tests;

public sealed class GameLauncherTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("solrinia-game-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Walks up parent folders until one holds SolriNia.sln.
    /// </summary>
    internal static string RepoPath(string relative)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "SolriNia.sln")))
            dir = dir.Parent!;
        return Path.Combine(dir.FullName, relative);
    }

    [Fact]
    public void MissingExe_Throws()
    {
        Assert.Throws<FileNotFoundException>(() => GameLauncher.StartGame(_dir, new GameConfig { ExePath = "l2.bin" }));
    }

    /// <summary>
    /// The first case loses &amp;, |, &lt;, &gt;, ^ and %, while blank arguments fall back to
    /// IP=127.0.0.1.
    /// </summary>
    [Theory]
    [InlineData("IP=localhost&calc|x<y>z^%P%", "IP=localhostcalcxyzP")]
    [InlineData("  ", "IP=127.0.0.1")]
    public void StartGame_RunsClientThroughCmd_FromBaseDir_WithCleanArgs(string args, string expected)
    {
        var stubs = RepoPath("stubs");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(stubs + Path.PathSeparator))
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        var ran = Path.Combine(_dir, "ran.txt");
        // The client written here is a shell script that records its working folder and arguments;
        // writing to .tmp and then renaming keeps the poll from reading a partial file.
        File.WriteAllText(Path.Combine(_dir, "l2.bin"), $"echo \"$PWD $*\" > '{ran}.tmp' && mv '{ran}.tmp' '{ran}'\n");

        GameLauncher.StartGame(_dir, new GameConfig { ExePath = "l2.bin", Args = args });

        var watch = Stopwatch.StartNew();
        while (!File.Exists(ran) && watch.Elapsed < TimeSpan.FromSeconds(10))
            Thread.Sleep(50);
        Assert.Equal($"{_dir} {expected}", File.ReadAllText(ran).Trim());
    }

    [Fact]
    public void TerminateGameProcesses_EndsL2Bin()
    {
        var exe = Path.Combine(_dir, "l2.bin");
        // Runs sleep under the name l2.bin so the process to end carries the client's name.
        File.Copy("/bin/sleep", exe);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var client = Process.Start(exe, "30");

        GameLauncher.TerminateGameProcesses();

        Assert.True(client.WaitForExit(5000));
    }
}
