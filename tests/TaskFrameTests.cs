/*
 * Checks TaskFrameRequest.Parse and TaskFrameWindow.MatchesApp on plain values, without touching
 * real windows.
 */
using Xunit;

namespace CalviRio.Tests;

public class TaskFrameTests
{
    [Fact]
    public void ParseReadsTheAppAndTheWholePinOrNothing()
    {
        Assert.Equal(new TaskFrameRequest("tool.exe"), TaskFrameRequest.Parse("""{"appId":"tool.exe"}"""));
        Assert.Equal(new TaskFrameRequest("tool.exe", 4242, 17, "2026-01-02T03:04:05.0000000Z"), TaskFrameRequest.Parse(
            """{"appId":"tool.exe","windowId":"4242","processId":17,"processStartedAt":"2026-01-02T03:04:05.0000000Z"}"""));
        // Each entry fails one rule: empty or non-JSON text, a non-object, an empty or non-string
        // appId, no appId key, or a partial pin. The rest are a signed windowId that
        // NumberStyles.None rejects, a numeric rather than string windowId, and a string
        // processId, whose TryGetInt32 throws InvalidOperationException that Parse turns into
        // null.
        foreach (var malformed in new[]
        {
            "", "not json", "[]", """{"appId":""}""", """{"appId":7}""", """{"app":"tool.exe"}""",
            """{"appId":"tool.exe","windowId":"4242"}""",
            """{"appId":"tool.exe","windowId":"-1","processId":17,"processStartedAt":"x"}""",
            """{"appId":"tool.exe","windowId":4242,"processId":17,"processStartedAt":"x"}""",
            """{"appId":"tool.exe","windowId":"4242","processId":"17","processStartedAt":"x"}""",
        })
            Assert.Null(TaskFrameRequest.Parse(malformed));
    }

    [Fact]
    public void MatchesAppByPathAppIdFileNameOrBareName()
    {
        var window = new TaskFrameWindow(1, 2, "started", @"C:\Program Files\Tool\Tool.exe", "Vendor.Tool_abc!App");
        Assert.True(window.MatchesApp(@"c:\program files\tool\tool.exe"));
        Assert.True(window.MatchesApp("vendor.tool_abc!app"));
        Assert.True(window.MatchesApp("TOOL.EXE"));
        Assert.True(window.MatchesApp("tool"));
        Assert.False(window.MatchesApp("Tool.ex"));
        Assert.False(window.MatchesApp(@"Tool\Tool.exe"));
        // The bare name matches only an image ending in .exe, so Tool does not match Tool.bin.
        Assert.False(new TaskFrameWindow(1, 2, "started", @"C:\Tool\Tool.bin", "").MatchesApp("Tool"));
    }
}
