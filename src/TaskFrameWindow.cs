/*
 * Carries the chosen window's identity and decides whether an app identifier names it.
 */
using System.Text.Json.Serialization;

namespace CalviRio;

internal sealed record TaskFrameWindow(long Handle, int ProcessId, string ProcessStartedAt, string ImagePath, string AppUserModelId)
{
    public string Executable => ImagePath[(ImagePath.LastIndexOf('\\') + 1)..];

    public bool MatchesApp(string appId)
    {
        StringComparison comparison = StringComparison.OrdinalIgnoreCase;
        // Case-insensitive match on full path, AppUserModelId, file name, or file name without
        // .exe; for example, "TOOL" matches tool.exe.
        return appId.Equals(ImagePath, comparison) || appId.Equals(AppUserModelId, comparison) || appId.Equals(Executable, comparison)
            || (Executable.EndsWith(".exe", comparison) && appId.Equals(Executable[..^4], comparison));
    }
}
