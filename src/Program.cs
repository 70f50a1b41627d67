/*
 * The entry point first handles helper invocations that exit at once: frame capture, private path
 * checks, image conversion, and the Codex restore and clear actions. Any other launch runs the
 * tray GUI as a single instance per user. A later launch signals the running instance through a
 * named event and exits; the running instance then shows its window on the dispatcher. Exceptions
 * end with exit code 1.
 */
using System.Security.Principal;
using System.Windows;

namespace CalviRio;

/// <summary>
/// 保持单个常驻 GUI，登录时可隐藏启动而不打开窗口。
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            if (args is ["--task-frame-capture"]) return TaskFrameCapture.Run();
            // Exit code 2 marks an unknown kind. A failing verification throws into the outer
            // handler, which returns 1.
            if (args is ["--private-path", var kind, var target])
            {
                switch (kind)
                {
                    case "create-directory":
                        WindowsFiles.EnsurePrivateDirectory(target);
                        break;
                    case "directory":
                        WindowsFiles.Verify(target, directory: true);
                        break;
                    case "file":
                        WindowsFiles.Verify(target, directory: false);
                        break;
                    default:
                        return 2;
                }
                return 0;
            }
            // A size that is not a number falls through to the GUI path instead of failing.
            if (args is ["--convert-image", var source, var destination, var size]
                && int.TryParse(size, out var pixels))
            {
                WindowsFiles.ConvertImage(source, destination, pixels);
                return 0;
            }
            // 在干净运行时恢复开机任务。此路径绝不创建单实例，因而不会与已经在托盘中的 CalviRio 争用。
            var directory = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "CalviRio");
            if (args is [CodexRuntimeStartup.RestoreArgument])
                return CodexRuntimeStartup.Restore(directory).GetAwaiter().GetResult();
            if (args is [CodexRuntimeStartup.ClearArgument])
            {
                CodexRuntimeStartup.ClearEnrollment(directory);
                return 0;
            }
            using var user = WindowsIdentity.GetCurrent();
            // The user's SID makes the mutex and event names unique to each user within the
            // session namespace.
            var prefix = @"Local\CalviRio.Desktop." + user.User?.Value;
            using var activation = new EventWaitHandle(
                false, EventResetMode.AutoReset, prefix + ".activate");
            // The mutex is created owned, and only its first creator sees first as true. A later
            // launch just signals activation and exits with 0.
            using var mutex = new Mutex(true, prefix, out var first);
            if (!first)
            {
                activation.Set();
                return 0;
            }
            WindowsFiles.EnsurePrivateDirectory(directory);

            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var window = new DesktopWindow(directory);
            // 公开的关机/注销事件会直接进入同一条退出路径。
            app.SessionEnding += (_, _) => window.StopForSessionEnding();
            // Each set of the auto-reset event shows the window once. The wait stays registered
            // until app.Run returns.
            var incoming = ThreadPool.RegisterWaitForSingleObject(activation,
                (_, _) => app.Dispatcher.InvokeAsync(window.ShowWindow), null, -1, false);
            try
            {
                app.Dispatcher.InvokeAsync(() => window.Launch(args.Contains("--background")));
                return app.Run();
            }
            finally { incoming.Unregister(null); }
        }
        catch (Exception error)
        {
            // The message box appears only for plain or --background launches, so helper and
            // restore invocations fail silently with 1.
            if (args.Length == 0 || args[0] == "--background")
                MessageBox.Show(
                    error.Message, "CalviRio", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            return 1;
        }
    }
}
