/*
 * Runs bundled Node scripts with the bundled node.exe in two modes. Start launches the long-lived
 * main script, whose stdin and stdout carry one JSON object per line; stderr lines are appended to
 * host.log. ControlResult writes a request with a fresh id and keeps its completion in replies,
 * and the stdout handler completes it when a line with that id arrives. Run launches a one-shot
 * script and parses its whole stdout as JSON. ReadObject and WriteAtomic read and publish
 * config.json and status.json.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalviRio;

/// <summary>
/// 启动并监督 Node 编写的 Host v3 自动化消息通道。
/// </summary>
internal sealed class HostProcess
{
    private static readonly string Install = AppContext.BaseDirectory;
    private readonly string root;
    /// <summary>
    /// Pending requests keyed by id. An entry is removed by the reply handler or by ControlResult's
    /// finally, so late or unknown replies find nothing and are ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonNode?>> replies = new();
    /// <summary>
    /// Serializes writes so that concurrent requests never interleave inside one stdin line.
    /// </summary>
    private readonly SemaphoreSlim controlWrite = new(1);
    private Process? current;

    public HostProcess(string root) => this.root = root;
    public string ConfigPath => Path.Combine(root, "config.json");
    public string LogPath => Path.Combine(root, "host.log");
    public bool IsRunning => current is { HasExited: false };

    public JsonObject? Status
    {
        get
        {
            // status.json is reported only while the process is alive. Start deletes it first, so
            // a snapshot from an earlier run is never returned.
            if (!IsRunning) return null;
            return ReadObject(Path.Combine(root, "status.json"));
        }
    }

    public void Start(string token, string? codexBin = null)
    {
        if (IsRunning) return;
        current?.Dispose();
        File.Delete(Path.Combine(root, "status.json"));
        var start = NodeCommand(
            "main", "--config", ConfigPath, "--desktop-control");
        start.Environment["CALVIRIO_DESKTOP_HOST_TOKEN"] = token;
        // Removed before the optional set, so that when codexBin is null a value inherited from
        // this process's environment never reaches the host.
        start.Environment.Remove("CALVIRIO_RESOLVED_CODEX_BIN");
        if (codexBin is not null) start.Environment["CALVIRIO_RESOLVED_CODEX_BIN"] = codexBin;
        start.RedirectStandardInput = true;
        var process = new Process { StartInfo = start, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, message) =>
        {
            if (message.Data is not { } data) return;
            try
            {
                var node = JsonNode.Parse(data);
                // A reply resolves to its result, or to an empty object when ok is true but no
                // result is given. It resolves to null when ok is not true. Lines without a
                // pending id, or lines that fail to parse, are dropped.
                if (node?["id"]?.GetValue<string>() is { } id && replies.TryRemove(id, out var reply))
                    reply.TrySetResult(node["ok"]?.GetValue<bool>() == true
                        ? node["result"] ?? new JsonObject() : null);
            }
            catch (JsonException) { }
        };
        process.ErrorDataReceived += (_, message) =>
        {
            if (message.Data is not { } data) return;
            try { File.AppendAllText(LogPath, data + Environment.NewLine, Encoding.UTF8); }
            catch (IOException) { }
        };
        process.Start();
        current = process;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public async Task<bool> Control(string command) =>
        await ControlResult(command) is not null;

    public async Task<JsonNode?> ControlResult(
        string command, object? parameters = null)
    {
        // Reads current once, so a concurrent Start cannot change which process this request is
        // written to.
        var process = current;
        if (process is null || process.HasExited) return null;
        var id = Guid.NewGuid().ToString();
        var completion = new TaskCompletionSource<JsonNode?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing, so a reply that arrives at once still finds its completion.
        replies[id] = completion;
        try
        {
            await controlWrite.WaitAsync();
            try
            {
                await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(
                    new { id, command, @params = parameters }));
                await process.StandardInput.FlushAsync();
            }
            finally { controlWrite.Release(); }
            // A broken pipe, the 8-second timeout and a not-ok reply all return null, which
            // Control maps to false.
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(8));
        }
        catch (IOException) { return null; }
        catch (TimeoutException) { return null; }
        finally { replies.TryRemove(id, out _); }
    }

    public async Task Stop()
    {
        var process = current;
        if (process is null || process.HasExited) return;
        await Control("stop");
        try
        {
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
        }
        catch (TimeoutException)
        {
            if (!process.HasExited) process.Kill();
            await process.WaitForExitAsync();
        }
    }

    public Task<JsonNode> Run(string script, params string[] args) =>
        Run(script, true, args);

    public async Task<JsonNode> Run(
        string script, bool terminateProcessTree, params string[] args)
    {
        // Each Run is a separate process, independent of current. Stdout and stderr are drained
        // concurrently before the wait, so a full pipe cannot stall the child.
        using var process = Process.Start(NodeCommand(script, args))
            ?? throw new IOException("无法启动 CalviRio Host。");
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(90)); }
        catch (TimeoutException)
        {
            if (!process.HasExited) process.Kill(terminateProcessTree);
            throw new IOException("Agent 操作超时。");
        }
        if (process.ExitCode != 0) throw new IOException((await error).Trim());
        return JsonNode.Parse(await output)!;
    }

    public ProcessStartInfo NodeCommand(string script, params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(Install, "runtime", "node.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        start.ArgumentList.Add(Path.Combine(Install, "host", $"{script}.mjs"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["CALVIRIO_WINDOWS_HELPER"] = Environment.ProcessPath;
        return start;
    }

    public static JsonObject? ReadObject(string path)
    {
        // Missing, unreadable or malformed files, and JSON that is not an object, all yield null
        // rather than throwing.
        try { return JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
        catch (IOException) { return null; }
        catch (JsonException) { return null; }
    }

    /// <summary>以同目录临时文件发布配置和诊断快照。</summary>
    public static void WriteAtomic(string path, string data)
    {
        // The unique temp name sits in the same directory, so the move replaces path in a single
        // step. The delete in finally only matters when the write or the move failed and a temp
        // file is left over.
        var temp = path + "." + Guid.NewGuid() + ".tmp";
        try
        {
            File.WriteAllText(temp, data, new UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }
        finally { File.Delete(temp); }
    }
}
