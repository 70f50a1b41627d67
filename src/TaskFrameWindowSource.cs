/*
 * Turns the --task-frame-capture request line into a window. TaskFrameRequest names the app and
 * may pin the window that an earlier answer returned. TaskFrameWindowSource walks the top-level
 * windows in z-order and picks the first visible, not minimized, not cloaked window of another
 * process that matches; CanCapture re-checks that window during the capture. No WinRT or WPF
 * types, so this file also compiles for the tests.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace CalviRio;

/// <summary>
/// The pins are all three present or all absent: an earlier answer's windowId (a digit string),
/// processId and processStartedAt.
/// </summary>
internal sealed record TaskFrameRequest(string AppId, long? WindowId = null, int? ProcessId = null, string? ProcessStartedAt = null)
{
    public static TaskFrameRequest? Parse(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("appId", out var app)
                || app.ValueKind != JsonValueKind.String || app.GetString() is not { Length: > 0 } appId)
                return null;
            var hasWindow = root.TryGetProperty("windowId", out var window);
            var hasProcess = root.TryGetProperty("processId", out var process);
            var hasStart = root.TryGetProperty("processStartedAt", out var started);
            if (!hasWindow && !hasProcess && !hasStart) return new TaskFrameRequest(appId);
            return hasWindow && hasProcess && hasStart && window.ValueKind == JsonValueKind.String
                && long.TryParse(window.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out var handle)
                && process.TryGetInt32(out var processId)
                && started.ValueKind == JsonValueKind.String && started.GetString() is { Length: > 0 } startedAt
                ? new TaskFrameRequest(appId, handle, processId, startedAt)
                : null;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException) { return null; }
    }
}

internal static class TaskFrameWindowSource
{
    public static TaskFrameWindow? Select(TaskFrameRequest request)
    {
        TaskFrameWindow? found = null;
        EnumWindows((handle, _) =>
        {
            if (IsCloaked(handle) || Describe(handle) is not { } window || window.ProcessId == Environment.ProcessId
                || !window.MatchesApp(request.AppId)
                || request.WindowId is { } pinned && (window.Handle != pinned || window.ProcessId != request.ProcessId
                    || window.ProcessStartedAt != request.ProcessStartedAt))
                return true;
            found = window;
            return false;
        }, 0);
        return found;
    }

    /// <summary>The same window of the same process (same start time), still visible and not minimized.</summary>
    public static bool CanCapture(TaskFrameWindow target) =>
        Describe((nint)target.Handle) is { } current
        && current.ProcessId == target.ProcessId && current.ProcessStartedAt == target.ProcessStartedAt;

    /// <summary>Null for a window that is gone, hidden or minimized, or whose process can't be read.</summary>
    private static TaskFrameWindow? Describe(nint handle)
    {
        if (!IsWindowVisible(handle) || IsIconic(handle) || GetWindowThreadProcessId(handle, out var processId) == 0) return null;
        var process = OpenProcess(0x1000, false, processId); // PROCESS_QUERY_LIMITED_INFORMATION
        if (process == 0) return null;
        try
        {
            var path = new StringBuilder(1024);
            var length = path.Capacity;
            if (!GetProcessTimes(process, out var created, out _, out _, out _) || !QueryFullProcessImageName(process, 0, path, ref length))
                return null;
            var modelLength = 130; // APPLICATION_USER_MODEL_ID_MAX_LENGTH
            var model = new StringBuilder(modelLength);
            var appUserModelId = GetApplicationUserModelId(process, ref modelLength, model) == 0 ? model.ToString() : "";
            return new TaskFrameWindow(handle, (int)processId,
                DateTime.FromFileTimeUtc(created).ToString("O", CultureInfo.InvariantCulture), path.ToString(), appUserModelId);
        }
        finally { CloseHandle(process); }
    }

    private static bool IsCloaked(nint handle) =>
        DwmGetWindowAttribute(handle, 14, out var cloaked, sizeof(int)) == 0 && cloaked != 0; // DWMWA_CLOAKED

    private delegate bool EnumWindowsProc(nint handle, nint parameter);

    [DllImport("user32")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32")]
    private static extern bool IsWindowVisible(nint handle);

    [DllImport("user32")]
    private static extern bool IsIconic(nint handle);

    [DllImport("user32")]
    private static extern uint GetWindowThreadProcessId(nint handle, out uint processId);

    [DllImport("dwmapi")]
    private static extern int DwmGetWindowAttribute(nint handle, int attribute, out int value, int size);

    [DllImport("kernel32", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32")]
    private static extern bool GetProcessTimes(nint process, out long created, out long exited, out long kernel, out long user);

    [DllImport("kernel32", CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder path, ref int length);

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern int GetApplicationUserModelId(nint process, ref int length, StringBuilder id);
}
