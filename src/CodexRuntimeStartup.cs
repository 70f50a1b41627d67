/*
 * Manages starting the local Codex background at login for this user. ConfigureLogin writes or
 * removes a Run registry value that relaunches this executable with the restore argument. Restore,
 * reached through that argument, reads config.json and continues only when codexLocalRuntime is
 * true: it resolves the codex command and has the Node host prepare it. ClearEnrollment removes
 * the login value and sets that flag back to false. Both verify the data directory and config file
 * through WindowsFiles before reading them.
 */
using System.Text.Json.Nodes;

namespace CalviRio;

/// <summary>
/// 在 CalviRio 当前登录会话中启动自己的本机 Codex 后台。
/// Windows 的开机项必须指向“桌面登录后阻塞启动”的 Host 程序，
/// 不能直接排队一个立即退出的 `node codex` 命令。
/// </summary>
internal static class CodexRuntimeStartup
{
    private const string LoginEntry = "CalviRioCodexRuntime";
    internal const string RestoreArgument = "--restore-codex-runtime";
    internal const string ClearArgument = "--clear-codex-runtime-enrollment";

    /// <summary>
    /// Returns whether the value existed before the change, not whether the change worked.
    /// Disabling opens the Run key without creating it, so a missing key yields false.
    /// </summary>
    public static bool ConfigureLogin(bool enabled)
    {
        using var key = enabled ? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
            DesktopWindow.StartupKey
        ) : Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            DesktopWindow.StartupKey, writable: true
        );
        if (key is null) return false;
        var previous = key.GetValue(LoginEntry) is not null;
        if (enabled)
            key.SetValue(
                LoginEntry,
                $"\"{Environment.ProcessPath}\" {RestoreArgument}",
                Microsoft.Win32.RegistryValueKind.String
            );
        else if (previous) key.DeleteValue(LoginEntry, throwOnMissingValue: false);
        return previous;
    }

    /// <summary>
    /// Deletes the copy of Codex's config.toml that the host's prepare step keeps when the hand-off
    /// is enabled. It lies in the user's Codex folder, so no root is needed; a missing backup is
    /// not an error.
    /// </summary>
    public static void DeleteBackup()
    {
        var backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".codex", "config.toml.calvirio-backup");
        if (File.Exists(backup)) File.Delete(backup);
    }

    public static async Task Prepare(HostProcess host, string bin)
    {
        // Passing false means a timeout kills only the script's own process, not the processes it
        // started.
        var result = await host.Run(
            "codex-local-runtime", false,
            "--prepare", "--bin", bin
        );
        // Both running true and a non-empty socketPath are required; missing fields or any other
        // values throw.
        if (result?["running"]?.GetValue<bool>() != true
            || result["socketPath"]?.GetValue<string>() is not { Length: > 0 })
            throw new IOException("Codex 未确认本机后台服务已启动。");
    }

    /// <summary>
    /// Returns the exit code for the login launch: 0 when nothing is enabled or preparation
    /// succeeded, 1 when the codex command cannot be resolved or any step throws.
    /// </summary>
    public static async Task<int> Restore(string root)
    {
        try
        {
            var host = new HostProcess(root);
            if (!File.Exists(host.ConfigPath)) return 0;
            WindowsFiles.Verify(root, directory: true);
            WindowsFiles.Verify(host.ConfigPath, directory: false);
            var config = HostProcess.ReadObject(host.ConfigPath);
            if (config?["codexLocalRuntime"]?.GetValue<bool>() != true) return 0;
            var bin = DesktopWindow.CommandPath("codex", config);
            if (bin is null) return 1;
            await Prepare(host, bin);
            return 0;
        }
        catch (Exception) { return 1; }
    }

    public static void ClearEnrollment(string root)
    {
        ConfigureLogin(false);
        var host = new HostProcess(root);
        if (!File.Exists(host.ConfigPath)) return;
        WindowsFiles.Verify(root, directory: true);
        WindowsFiles.Verify(host.ConfigPath, directory: false);
        var config = HostProcess.ReadObject(host.ConfigPath);
        if (config?["codexLocalRuntime"]?.GetValue<bool>() != true) return;
        config["codexLocalRuntime"] = false;
        HostProcess.WriteAtomic(
            host.ConfigPath,
            config.ToJsonString()
        );
    }
}
