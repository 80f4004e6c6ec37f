/*
 * Deserializes the repository's src/config.json into LauncherConfig and checks the update manifest
 * address it ships with.
 */
using System.Text.Json;
using SolriNia.Models;
using Xunit;

namespace SolriNia.Tests;

public class LauncherConfigTests
{
    [Fact]
    public void ShippedConfig_HasUpdateUrl()
    {
        var config = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(GameLauncherTests.RepoPath("src/config.json")))!;

        Assert.Equal("http://localhost:8080/update.json", config.Server.UpdateJsonUrl);
    }
}
