/*
 * Drives HostProcess in a fresh temporary root per test, which is deleted with everything under it
 * on dispose, and gives it an empty JSON object as its config file. The tests cover the service's
 * start, status, control commands and stop. They also cover running a script for its JSON answer
 * or its failure, and reading status files that are not a JSON object.
 */
using Xunit;

namespace CalviRio.Tests;

public sealed class HostProcessTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("calvirio-host-").FullName;
    private readonly HostProcess host;

    public HostProcessTests()
    {
        host = new HostProcess(root);
        File.WriteAllText(host.ConfigPath, "{}");
    }

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task TheServiceStartsGoesOnlineAnswersAndStops()
    {
        host.Start("host-token");
        // Polls up to 100 times at 100 ms, about ten seconds in all, for the status to report
        // online before asserting it.
        for (var wait = 0; wait < 100 && host.Status?["state"]?.GetValue<string>() != "online"; wait++) await Task.Delay(100);
        Assert.Equal("online", host.Status?["state"]?.GetValue<string>());

        var reload = await host.ControlResult("reloadCodex");
        Assert.True(reload?["applied"]?.GetValue<bool>());
        Assert.False(await host.Control("no-such-command"));

        await host.Stop();
        Assert.False(host.IsRunning);
        Assert.Null(host.Status);
    }

    [Fact]
    public async Task RunReturnsTheScriptsJsonAndRaisesItsFailure()
    {
        var project = Directory.CreateDirectory(Path.Combine(root, "project")).FullName;
        var added = await host.Run("project-command", "--config", host.ConfigPath, "add", project);
        Assert.Equal(project, added["projects"]![0]!["path"]!.GetValue<string>());

        var failure = await Assert.ThrowsAsync<IOException>(() => host.Run("project-command", "--config", host.ConfigPath, "remove", "5"));
        Assert.Equal("找不到这个项目。", failure.Message);
    }

    [Fact]
    public void AMalformedStatusFileReadsAsNull()
    {
        var status = Path.Combine(root, "status.json");
        // A truncated object and a JSON array must both read as null.
        HostProcess.WriteAtomic(status, """{"state":""");
        Assert.Null(HostProcess.ReadObject(status));
        HostProcess.WriteAtomic(status, "[]");
        Assert.Null(HostProcess.ReadObject(status));
    }
}
