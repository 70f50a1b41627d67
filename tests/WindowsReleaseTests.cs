/*
 * Checks WindowsRelease.Parse and RequiresUpdate on inline manifests. Against the shared stub
 * account server, it then serves a manifest and an installer from the fixture's updates folder and
 * fetches both the way the update client does. Channel is shared by both classes, so the parsed
 * download path and the served path agree.
 */
using System.Text.Json;
using Xunit;

namespace CalviRio.Tests;

public class WindowsReleaseTests
{
    internal const string Channel = "/calvirio/updates/windows/x64";
    private const string Valid = """{"code":12,"name":"1.2.0","fileName":"Setup.exe","size":3,"sha256":"ab","minimumCode":10}""";

    private static WindowsRelease? Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        return WindowsRelease.Parse(document.RootElement, Channel);
    }

    [Fact]
    public void MalformedManifestsGiveNull()
    {
        Assert.NotNull(Parse(Valid));
        // Each case reaches null a different way. A non-object or null root makes GetProperty
        // throw InvalidOperationException, and a string code does the same in GetInt32. A missing
        // size throws KeyNotFoundException. A null name, and a minimumCode of 1e20 that no int
        // holds, throw FormatException. The last two file names are rejected by the file-name
        // check.
        foreach (var malformed in new[]
        {
            "[]", "null",
            Valid.Replace("\"size\":3,", ""),
            Valid.Replace("\"code\":12", "\"code\":\"12\""),
            Valid.Replace("\"name\":\"1.2.0\"", "\"name\":null"),
            Valid.Replace("\"minimumCode\":10", "\"minimumCode\":1e20"),
            Valid.Replace("Setup.exe", "../Setup.exe"),
            Valid.Replace("Setup.exe", ".."),
        })
            Assert.Null(Parse(malformed));
    }

    [Fact]
    public void RequiresUpdateOnlyBelowTheMinimum()
    {
        var release = Parse(Valid)!;
        // With minimumCode 10, only a build below 10 must update: 9 does, while 10 and 11 do not.
        Assert.True(release.RequiresUpdate(9));
        Assert.False(release.RequiresUpdate(10));
        Assert.False(release.RequiresUpdate(11));
    }
}

[Collection("account service")]
public class ServedReleaseTests(AccountService service)
{
    [Fact]
    public async Task AServedManifestGivesAReleaseDownloadedFromTheChannel()
    {
        const string channel = WindowsReleaseTests.Channel;
        // The spaces in this name are escaped in DownloadPath, so the download below also checks
        // that the escaped path reaches the file.
        var installer = "CalviRio Setup 1.2.0.exe";
        var bytes = "installer bytes"u8.ToArray();
        File.WriteAllBytes(Path.Combine(service.Updates, installer), bytes);
        File.WriteAllText(Path.Combine(service.Updates, "latest.json"), JsonSerializer.Serialize(new
        {
            code = 12, name = "1.2.0", fileName = installer, size = bytes.Length,
            sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant(), minimumCode = 10
        }));
        // As the window's update client: the account origin as base address, no redirects.
        using var updates = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = Account.Origin };

        using var manifest = JsonDocument.Parse(await updates.GetStringAsync(channel + "/latest.json"));
        var release = WindowsRelease.Parse(manifest.RootElement, channel)!;
        Assert.Equal(12, release.Code);
        Assert.StartsWith(channel + "/", release.DownloadPath);

        var downloaded = await updates.GetByteArrayAsync(release.DownloadPath);
        Assert.Equal(release.Size, downloaded.Length);
        // Convert.ToHexString gives upper case while the manifest holds lower case, hence the
        // case-insensitive comparison.
        Assert.Equal(release.Sha256, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(downloaded)), StringComparer.OrdinalIgnoreCase);
    }
}
