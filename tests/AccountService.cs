using System.Diagnostics;
using Xunit;

namespace CalviRio.Tests;

/// <summary>
/// Starts stubs/account-server.mjs on a free loopback port, with its data and update folder in a
/// temporary directory, and points Account.Origin at it before any test reads it.
/// </summary>
public sealed class AccountService : IDisposable
{
    public string Updates { get; }
    private readonly string folder = Directory.CreateTempSubdirectory("calvirio-account-").FullName;
    private readonly Process server;

    public AccountService()
    {
        Updates = Path.Combine(folder, "updates");
        Directory.CreateDirectory(Updates);
        var start = new ProcessStartInfo("node") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "account-server.mjs"), "--port", "0",
            "--data", Path.Combine(folder, "data.json"), "--updates", Updates })
            start.ArgumentList.Add(argument);
        server = Process.Start(start)!;
        var listening = server.StandardOutput.ReadLine() ?? throw new IOException("account server did not start");
        Environment.SetEnvironmentVariable("CALVIRIO_ACCOUNT_ORIGIN", listening["listening ".Length..]);
        // Later lines (verification codes) are drained so the server never blocks on its output.
        _ = server.StandardOutput.ReadToEndAsync();
    }

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
        server.Dispose();
        Directory.Delete(folder, true);
    }
}

[CollectionDefinition("account service")]
public sealed class AccountServiceCollection : ICollectionFixture<AccountService>;
