/*
 * One release as the update channel's latest.json describes it: its code and name, the installer's
 * file name, byte size and SHA-256 in hex, and the minimum build code that is still supported. The
 * installer is fetched from the channel path itself, since the update client's base address is
 * the account origin and it follows no redirects.
 */
using System.Text.Json;

namespace CalviRio;

internal sealed record WindowsRelease(int Code, string Name, long Size, string Sha256, string FileName, string DownloadPath, int MinimumCode)
{
    /// <summary>True when the running build is older than the oldest one the release still supports.</summary>
    public bool RequiresUpdate(int buildCode) => buildCode < MinimumCode;

    /// <summary>
    /// Returns null for a manifest that is not an object, lacks a field, holds a field of the wrong
    /// JSON type, or names the installer with anything but a plain file name.
    /// </summary>
    public static WindowsRelease? Parse(JsonElement manifest, string channel)
    {
        try
        {
            string Text(string name) => manifest.GetProperty(name) is { ValueKind: JsonValueKind.String } value
                ? value.GetString()! : throw new FormatException();
            var fileName = Text("fileName");
            if (fileName is "" or "." or ".." || fileName.IndexOfAny(['/', '\\']) >= 0) return null;
            return new WindowsRelease(
                manifest.GetProperty("code").GetInt32(),
                Text("name"),
                manifest.GetProperty("size").GetInt64(),
                Text("sha256"),
                fileName,
                channel + "/" + Uri.EscapeDataString(fileName),
                manifest.GetProperty("minimumCode").GetInt32());
        }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}
