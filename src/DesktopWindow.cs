/*
 * Hosts the whole desktop companion in one WPF window, which is a WebView2 page served from a
 * local folder, and a tray icon that stays after the window is hidden. The page sends JSON
 * commands with GUID ids. OnMessage checks each one, routes it through Perform under commandLock,
 * and posts a JSON reply that carries the same id. A five-second monitor loop and the one-minute
 * update timer run alongside the commands. They share the settings object, the device list, the
 * update state and the DeepSeek preparation fields, all of which Snapshot reports back to the
 * page. Quit cancels the shared lifetime token and tears everything down in a fixed order.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using WebView2 = Microsoft.Web.WebView2.Wpf.WebView2;
using WinForms = System.Windows.Forms;
using Microsoft.Win32;

namespace CalviRio;

internal sealed class DesktopWindow : Window
{
  /// <summary>
  /// True only when the assembly carries CalviRioDistributionChannel=manual metadata. Such a build
  /// reads its manifest from the manual channel, and DownloadUpdate opens the download page in a
  /// browser instead of fetching and verifying the installer itself.
  /// </summary>
  private static readonly bool ManualUpdates = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().Any(attribute => attribute.Key == "CalviRioDistributionChannel" && attribute.Value == "manual");
  private static string UpdateChannel => ManualUpdates
    ? "/calvirio/updates/windows/x64/manual"
    : "/calvirio/updates/windows/x64";
  /// <summary>
  /// Redirects are off, so a 3xx answer to the manifest request is treated as a failed check in
  /// FetchUpdate. Responses are capped at 32 KiB when buffered, and a request gives up after 15
  /// seconds.
  /// </summary>
  private readonly HttpClient updates = new(new HttpClientHandler { AllowAutoRedirect = false })
  {
    BaseAddress = Account.Origin,
    Timeout = TimeSpan.FromSeconds(15),
    MaxResponseContentBufferSize = 32768
  };
  private readonly System.Windows.Threading.DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromMinutes(1) };
  private WindowsRelease? availableUpdate;
  private JsonElement? updateManifest;
  private Task? updateCheck;
  private Task? updateStartup;
  /// <summary>
  /// Names the cache file after the hex SHA-256 of the origin URI plus the channel path. Each
  /// origin and channel pair keeps its own seen, prompted and manifest record, and switching
  /// between them never reuses a stale manifest.
  /// </summary>
  private string UpdateCachePath
  {
    get
    {
      var channel = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Account.Origin.AbsoluteUri + UpdateChannel)));
      return Path.Combine(root, "updates-" + channel + ".json");
    }
  }
  private string? updateError;
  /// <summary>
  /// seenUpdate and promptedUpdate hold release codes, not flags. A release counts as unread while
  /// its code is above seenUpdate, and it may be offered in the ordinary prompt only while its code
  /// is above both values.
  /// </summary>
  private int seenUpdate;
  private int promptedUpdate;
  private bool markUpdateOnCompletion;
  private bool RequiredUpdate => availableUpdate?.RequiresUpdate(BuildCode) == true;
  /// <summary>
  /// Interaction is blocked while a required update is known, and during the short startup wait of
  /// BeginInteractiveUpdate. After that wait finishes, a build with no required update is let
  /// through even if the check is still running.
  /// </summary>
  private bool UpdateBlocksInteraction => RequiredUpdate || updateStartup?.IsCompleted == false;
  /// <summary>
  /// The update prompt and the timed re-checks only happen while the window is shown, focused and
  /// not minimized.
  /// </summary>
  private bool CanPresentUpdate => IsVisible && IsActive && WindowState != WindowState.Minimized;
  private bool downloadingUpdate;
  private (WindowsRelease Release, string Path)? downloadedUpdate;
  /// <summary>
  /// A finished download only counts while it still matches the current availableUpdate by both
  /// code and SHA-256, and the file still exists. A newer manifest, or a deleted file, hides the
  /// downloaded state from the page and from RevealUpdate.
  /// </summary>
  private string? DownloadedUpdatePath
  {
    get
    {
      return downloadedUpdate is { Release.Code: var code, Path: var path }
        && code == availableUpdate?.Code
        && downloadedUpdate.Value.Release.Sha256 == availableUpdate?.Sha256
        && File.Exists(path)
        ? path
        : null;
    }
  }
  private object? UpdateReleaseDetails()
  {
    return availableUpdate is not { } release
      ? null
      : new { code = release.Code, name = release.Name, size = release.Size };
  }
  /// <summary>
  /// Example: the available code is 12, seenUpdate is 10 and promptedUpdate is 12. Then unread is
  /// true, because 12 &gt; 10. ordinaryPrompt is false, because 12 is not above max(10, 12). The
  /// release stays marked in the page without being offered again.
  /// </summary>
  private object UpdateStatus() => new
  {
    phase = RequiredUpdate ? "required" : UpdateBlocksInteraction ? "pending" : "ready",
    release = UpdateReleaseDetails(),
    ordinaryPrompt = CanPresentUpdate && !UpdateBlocksInteraction && availableUpdate?.Code > Math.Max(seenUpdate, promptedUpdate),
    unread = availableUpdate?.Code > seenUpdate,
    checking = updateCheck is { IsCompleted: false },
    error = updateError,
    downloading = downloadingUpdate,
    downloaded = DownloadedUpdatePath is not null,
    manual = ManualUpdates
  };

  /// <summary>
  /// Runs before the account and host exist, so the last known manifest can mark an update as
  /// required before any network answer arrives. A missing, oversized (over 64 KiB) or malformed
  /// file, or any of the caught exceptions, leaves the counters at 0 and no update known.
  /// </summary>
  private void RestoreUpdateCache()
  {
    try
    {
      if (!File.Exists(UpdateCachePath)) return;
      WindowsFiles.Verify(UpdateCachePath);
      if (new FileInfo(UpdateCachePath).Length > 65536) return;
      using var document = JsonDocument.Parse(File.ReadAllBytes(UpdateCachePath));
      if (document.RootElement.ValueKind != JsonValueKind.Object) return;
      // A missing field, a non-number or a value outside the int range all fall back to 0, which
      // makes every positive release code count as unread.
      seenUpdate = document.RootElement.TryGetProperty("seen", out var seen) && seen.ValueKind == JsonValueKind.Number && seen.TryGetInt32(out var value) ? value : 0;
      promptedUpdate = document.RootElement.TryGetProperty("prompted", out var prompted) && prompted.ValueKind == JsonValueKind.Number && prompted.TryGetInt32(out var promptedValue) ? promptedValue : 0;
      // A stored null manifest means the last check found no update, so nothing is applied and
      // availableUpdate stays null.
      if (document.RootElement.TryGetProperty("manifest", out var manifest) && manifest.ValueKind is not JsonValueKind.Null) ApplyUpdateManifest(manifest);
    }
    catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { }
  }

  private void SaveUpdateCache()
  {
    // Writes the raw manifest rather than the parsed release, so RestoreUpdateCache runs it
    // through the same WindowsRelease.Parse and BuildCode comparison on the next start.
    try { HostProcess.WriteAtomic(UpdateCachePath, JsonSerializer.Serialize(new { manifest = updateManifest, seen = seenUpdate, prompted = promptedUpdate })); }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
  }

  /// <summary>
  /// A null manifest, a release code of 0 or below, or a code not above this build's BuildCode all
  /// clear availableUpdate. The element is cloned because the caller's JsonDocument is disposed
  /// once this returns.
  /// </summary>
  private void ApplyUpdateManifest(JsonElement? manifest)
  {
    var release = manifest is null ? null : WindowsRelease.Parse(manifest.Value, UpdateChannel);
    availableUpdate = release is { Code: > 0 } && release.Code > BuildCode ? release : null;
    updateManifest = manifest?.Clone();
  }

  /// <summary>
  /// Returns the same task on every later call, so the blocking wait in UpdateBlocksInteraction
  /// happens at most once per run. When the cached manifest already makes the update required, the
  /// task completes at once and the required state keeps the page blocked.
  /// </summary>
  private Task BeginInteractiveUpdate()
  {
    if (updateStartup is not null) return updateStartup;
    var check = RefreshUpdate();
    // Start immediately when the signed update is known. Otherwise wait briefly
    // for a current answer, but never hold an offline user out of their account.
    updateStartup = RequiredUpdate
      ? Task.CompletedTask
      : Task.WhenAny(check, Task.Delay(TimeSpan.FromSeconds(3), lifetime.Token));
    return updateStartup;
  }
  private void TickUpdate()
  {
    if (CanPresentUpdate) RefreshUpdate();
  }
  /// <summary>
  /// Raises seenUpdate to the current release code and persists it. Nothing is written when there
  /// is no release or it is already seen.
  /// </summary>
  private void MarkUpdateSeen()
  {
    if (availableUpdate is not { } release || release.Code <= seenUpdate) return;
    seenUpdate = release.Code;
    SaveUpdateCache();
  }
  /// <summary>
  /// The page acknowledges a release by its code as a plain digit string; NumberStyles.None rejects
  /// signs and whitespace. It fails when the window can't present, the update is required, or the
  /// code is not the current release. Re-acknowledging an already-prompted code returns true
  /// without writing.
  /// </summary>
  private bool AcknowledgeUpdate(string? code)
  {
    if (!CanPresentUpdate || RequiredUpdate
        || !int.TryParse(code, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value)
        || availableUpdate?.Code != value)
      return false;
    if (value > promptedUpdate)
    {
      promptedUpdate = value;
      SaveUpdateCache();
    }
    return true;
  }
  /// <summary>
  /// Concurrent callers share one in-flight check. A manual request marks the current release seen
  /// at once. It also sets markUpdateOnCompletion so that a newer release found by that check, even
  /// one already in flight, is marked seen too.
  /// </summary>
  private Task RefreshUpdate(bool manual = false)
  {
    if (manual) { MarkUpdateSeen(); markUpdateOnCompletion = true; }
    if (updateCheck is { IsCompleted: false }) return updateCheck;
    return updateCheck = FetchUpdate();
  }

  /// <summary>
  /// A 204 answer means no update is offered and clears availableUpdate. Any status other than 200
  /// or 204 becomes an IOException whose message reaches updateError. The cache is only rewritten
  /// after a successful answer, so a failed check keeps the previous manifest and counters.
  /// </summary>
  private async Task FetchUpdate()
  {
    updateError = null;
    try
    {
      using var response = await updates.GetAsync(UpdateChannel + "/latest.json", lifetime.Token);
      if (response.StatusCode == HttpStatusCode.NoContent)
      {
        ApplyUpdateManifest(null);
      }
      else if (response.StatusCode != HttpStatusCode.OK)
      {
        throw new IOException($"检查更新失败（HTTP {(int)response.StatusCode}）。");
      }
      else
      {
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(lifetime.Token));
        ApplyUpdateManifest(document.RootElement);
      }
      if (markUpdateOnCompletion) MarkUpdateSeen();
      SaveUpdateCache();
    }
    catch (Exception exception) when (exception is IOException or JsonException or HttpRequestException or OperationCanceledException)
    {
      // Only IOException messages come from this code's own throws and reach the page as written.
      // Network, parse and cancel failures are all shown as one general retry message.
      updateError = exception is IOException ? exception.Message : "无法检查更新，请稍后重试。";
    }
    finally
    {
      markUpdateOnCompletion = false;
    }
  }

  /// <summary>
  /// Requires a prior check. Manual builds only open the download page, while other builds ask for
  /// a destination and then download and verify there. The downloadingUpdate flag makes a second
  /// request during a download return at once, and a cancelled save dialog leaves downloadedUpdate
  /// unchanged.
  /// </summary>
  private async Task DownloadUpdate()
  {
    var release = availableUpdate ?? throw new IOException("请先检查更新。");
    if (ManualUpdates)
    {
      Open(new Uri(Account.Origin, UpdateChannel + "/download").AbsoluteUri);
      return;
    }
    if (downloadingUpdate) return;
    downloadingUpdate = true;
    try
    {
      var destination = new SaveFileDialog
      {
        FileName = release.FileName,
        Filter = "CalviRio 安装包 (*.exe)|*.exe"
      };
      if (destination.ShowDialog(this) != true) return;
      await DownloadInstaller(release, destination.FileName);
      downloadedUpdate = (release, destination.FileName);
    }
    finally
    {
      downloadingUpdate = false;
    }
  }

  /// <summary>
  /// The installer is written to a unique temporary file next to the destination. It only replaces
  /// the destination after the byte count, the SHA-256 from the manifest and InstallerTrust.Verify
  /// all pass. The finally always deletes the temporary name; after a successful move no file
  /// exists there, and File.Delete ignores a missing file.
  /// </summary>
  private async Task DownloadInstaller(WindowsRelease release, string destination)
  {
    var temporary = destination + "." + Guid.NewGuid() + ".tmp.exe";
    try
    {
      using var response = await updates.GetAsync(release.DownloadPath, HttpCompletionOption.ResponseHeadersRead, lifetime.Token);
      response.EnsureSuccessStatusCode();
      // Linked to the lifetime token, so either quitting or ten minutes of total transfer time
      // cancels the body read.
      using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
      timeout.CancelAfter(TimeSpan.FromMinutes(10));
      await using (var input = await response.Content.ReadAsStreamAsync(timeout.Token))
      using (var digest = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256))
      {
        long total = 0;
        await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
          var buffer = new byte[128 * 1024];
          int read;
          while ((read = await input.ReadAsync(buffer, timeout.Token)) > 0)
          {
            total += read;
            // Stops as soon as the stream passes the manifest size, instead of writing an
            // oversized body to disk first.
            if (total > release.Size) throw new IOException("下载文件大小与更新清单不一致。");
            digest.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
          }
        }
        // A short body passes the per-chunk size check, so the exact size is compared again here
        // together with the hash. The hex digest is uppercase, hence the case-insensitive
        // comparison with the manifest value.
        if (total != release.Size || !string.Equals(
          Convert.ToHexString(digest.GetHashAndReset()),
          release.Sha256,
          StringComparison.OrdinalIgnoreCase))
        {
          throw new IOException("更新安装包校验失败。");
        }
        // Runs on the thread pool so the window stays responsive while InstallerTrust.Verify
        // inspects the file.
        await Task.Run(() => InstallerTrust.Verify(temporary));
        File.Move(temporary, destination, true);
      }
    }
    finally
    {
      File.Delete(temporary);
    }
  }

  /// <summary>
  /// Explorer is started from the Windows folder by full path, without the shell, and receives
  /// "/select,&lt;path&gt;" as one argument so it highlights the verified installer.
  /// </summary>
  private void RevealUpdate()
  {
    var path = DownloadedUpdatePath ?? throw new IOException("请先下载安装包。");
    var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")) { UseShellExecute = false };
    info.ArgumentList.Add("/select," + path);
    Process.Start(info)?.Dispose();
  }
  /// <summary>
  /// Current-user Run key; Snapshot reports startup as enabled when an "CalviRio" value exists under
  /// it.
  /// </summary>
  internal const string StartupKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
  /// <summary>
  /// SystemEvents raises this off the UI thread, so the forced DeepSeek re-check is sent to the
  /// dispatcher. It is skipped once the dispatcher is shutting down.
  /// </summary>
  private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs args)
  {
    if (args.Mode != PowerModes.Resume || Dispatcher.HasShutdownStarted) return;
    _ = Dispatcher.InvokeAsync(() => CheckDeepSeekInstallation(force: true));
  }
  private static readonly Uri Index = new("https://calvirio.local/index.html");
  private const string WebOrigin = "calvirio.local";
  /// <summary>
  /// Falls back to "0.1.0" when the assembly has no version. BuildCode, by contrast, is the file
  /// version's private part and is the only value compared with release codes.
  /// </summary>
  private static readonly string VersionName = Assembly.GetExecutingAssembly().GetName().Version is { } version ? $"{version.Major}.{version.Minor}.{version.Build}" : "0.1.0";
  private static readonly int BuildCode = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FilePrivatePart;
  private readonly string root;
  private readonly Account account;
  private readonly HostProcess host;
  private readonly WinForms.NotifyIcon tray;
  private readonly WebView2 browser = new();
  /// <summary>
  /// Serializes page commands, startup work, and the monitor loop's account and device refresh.
  /// SemaphoreSlim is not reentrant, so code holding it must not wait on it again.
  /// </summary>
  private readonly SemaphoreSlim commandLock = new(1);
  private JsonObject settings;
  private JsonObject? devices;
  private bool deviceListFailed;
  /// <summary>
  /// Throttles device reads: RefreshDevices pushes this four seconds ahead, and the monitor loop
  /// skips its refresh until then.
  /// </summary>
  private DateTime nextDeviceRead = DateTime.MinValue;
  private bool quitting;
  private readonly Dictionary<string, string> selectedAgentPaths = new();
  private string? notice;
  private string? problem;
  private Task? initialization;
  private Task? browserSetup;
  private readonly CancellationTokenSource lifetime = new();
  private static readonly HandoffEntry CodexDesktopHandoff = new("codexDesktop", "Codex 桌面", "unsupported", "这个桌面版暂不能在手机上继续对话。");
  private readonly SemaphoreSlim deepSeekPluginLock = new(1);
  /// <summary>
  /// Serialized snapshot of the inputs that decide DeepSeek preparation. A preparation run compares
  /// it with its own copy to learn whether it has been superseded, and null forces the next check
  /// to start over.
  /// </summary>
  private string? preparationKey;
  private bool checkingDeepSeek;
  private bool prepareAgain;
  private bool reloadForNextPreparation;
  private Task preparationTask = Task.CompletedTask;
  private bool hasDeepSeekRuntime;
  private string? deepSeekSetupError;
  private bool deepSeekGeneralFailure;
  private readonly HashSet<string> deepSeekFailedProfiles = new();
  private string? guidanceHome;
  private DateTime retryPreparation = DateTime.MinValue;
  private int retryDelaySeconds;
  /// <summary>
  /// All DeepSeek preparation waits on this: not quitting, not paused, a host token present, the
  /// host process running, and "deepseekEnabled" set.
  /// </summary>
  private bool CanPrepareDeepSeek => !quitting && !Paused && account.HostToken is not null && host.IsRunning
    && (settings["deepseekEnabled"]?.GetValue<bool>() ?? false);
  /// <summary>
  /// Forces a fresh preparation with a host reload, waits for it, then reduces the state to one
  /// answer for the page. The order is: stopped, still checking, setup error, no runtime, failed
  /// profile, plugin guidance, ready, pending. An empty profileId means any profile.
  /// </summary>
  private async Task<object> RetryDeepSeekConnection(string profileId = "")
  {
    if (!CanPrepareDeepSeek) throw new IOException("请先在「设备」启动连接服务，并启用 DeepSeek。");
    // Only the empty value and the three profile names prepared automatically are accepted.
    if (profileId is not ("" or "desktop" or "web" or "headless")) throw new IOException("此入口需要在原程序中完成设置。");
    CheckDeepSeekInstallation(force: true, reloadHost: true);
    // A preparation can start another one in its finally block (through prepareAgain), which
    // replaces preparationTask. The loop awaits until the task it just awaited is still the
    // current one.
    while (preparationTask is var active)
    {
      await active;
      if (active == preparationTask) break;
    }
    if (!CanPrepareDeepSeek) return new { state = "pending", message = "连接服务已停止。" };
    if (checkingDeepSeek) return new { state = "pending", message = "正在等待 DeepSeek 连接。" };
    if (deepSeekSetupError is not null && (profileId.Length == 0 || deepSeekGeneralFailure || deepSeekFailedProfiles.Contains(profileId)))
      return new { state = "error", message = "连接失败，可以重试。" };
    if (!hasDeepSeekRuntime) return new { state = "missing", message = "请先安装 DeepSeek。" };
    var agent = HostAgent(host.Status, "deepseek");
    var rows = agent?["profiles"] as JsonArray;
    var selected = rows?.Where(profile => profileId.Length == 0 || profile?["id"]?.GetValue<string>() == profileId).ToArray();
    if (selected?.Any(profile => profile?["installed"]?.GetValue<bool>() == false || profile?["reason"]?.GetValue<string>() == "failed") == true)
      return new { state = "error", message = "连接失败，可以重试。" };
    if (guidanceHome is not null && profileId is "" or "desktop")
      return new { state = "guidance", message = "请在 DeepSeek 中启用插件。" };
    // A profile reporting a capability counts as ready only when that capability is "send".
    // Profiles without a capability fall back to their status, where "ready" or "wakeable" counts.
    if (selected?.Any(profile =>
    {
      var capability = profile?["capability"]?.GetValue<string>();
      if (capability == "send") return true;
      if (capability is not null) return false;
      var status = profile?["status"]?.GetValue<string>();
      return status is "ready" or "wakeable";
    }) == true)
      return new { state = "ready", message = "可以在手机上继续对话。" };
    return new { state = "pending", message = "正在等待 DeepSeek 连接。" };
  }
  /// <summary>
  /// Called from the monitor loop, account changes, power resume and commands. When preparation is
  /// not allowed, it clears all state so Snapshot shows nothing stale. While a run is active, it
  /// only records that another run is needed.
  /// </summary>
  private void CheckDeepSeekInstallation(bool force = false, bool reloadHost = false)
  {
    if (!CanPrepareDeepSeek)
    {
      preparationKey = null;
      prepareAgain = false;
      reloadForNextPreparation = false;
      hasDeepSeekRuntime = false;
      guidanceHome = null;
      deepSeekSetupError = null;
      deepSeekFailedProfiles.Clear();
      deepSeekGeneralFailure = false;
      return;
    }
    var desktop = DesktopPath("deepseek");
    var command = CommandPath("deepseek");
    var homes = DeepSeekHomes();
    // Any change to the owner, host id, found desktop or CLI path, or home list changes this key.
    // That supersedes a running preparation and skips the retry wait below.
    var key = JsonSerializer.Serialize(new { owner = account.Profile?["id"], account.HostId, desktop, cli = command, homes });
    if (checkingDeepSeek)
    {
      if (key != preparationKey) preparationKey = null;
      prepareAgain |= force || preparationKey is null;
      reloadForNextPreparation |= reloadHost;
      return;
    }
    // Unforced calls with an unchanged key wait until retryPreparation. A clean run leaves it at
    // MaxValue, so the same inputs are prepared again only when forced or when the key changes.
    if (!force && key == preparationKey && DateTime.UtcNow < retryPreparation) return;
    // A new key restarts the error backoff at its floor.
    if (key != preparationKey) retryDelaySeconds = 0;
    preparationKey = key;
    hasDeepSeekRuntime = desktop is not null || command is not null;
    deepSeekSetupError = null;
    deepSeekFailedProfiles.Clear();
    deepSeekGeneralFailure = false;
    guidanceHome = null;
    // Held at MaxValue while the run is active; the run's finally sets the real retry time.
    retryPreparation = DateTime.MaxValue;
    reloadHost |= reloadForNextPreparation;
    reloadForNextPreparation = false;
    if (hasDeepSeekRuntime)
      preparationTask = PrepareDeepSeek(key, homes, desktop is not null, command is not null, reloadHost);
  }
  /// <summary>
  /// Runs deepseek-setup for each home and each applicable profile. The desktop profile needs the
  /// desktop app, and web and headless need the CLI. A ready result triggers a host reload at the
  /// end. Each step first checks IsCurrent, so a superseded or stopped run returns without writing
  /// state.
  /// </summary>
  private async Task PrepareDeepSeek(
    string key,
    List<string> homes,
    bool hasDesktop,
    bool hasCommand,
    bool reloadHost)
  {
    checkingDeepSeek = true;
    // A launch which cannot find the DeepSeek CLI is quiescent, not a
    // successfully configured workspace. Keep listening for the installation.
    var deferred = false;
    try
    {
      foreach (var home in homes)
        foreach (var profile in new[] { "desktop", "web", "headless" })
        {
          if (profile == "desktop" && !hasDesktop || profile != "desktop" && !hasCommand) continue;
          // Shares the lock with SetUpDeepSeek, so automatic and user-requested setup never run
          // the helper at the same time.
          await deepSeekPluginLock.WaitAsync(lifetime.Token);
          try
          {
            // Also stops when the home was removed from settings while this run waited for the
            // lock.
            if (!IsCurrent() || !DeepSeekHomes().Contains(home, StringComparer.OrdinalIgnoreCase)) return;
            // A user who chooses manual management for a successfully configured
            // profile has taken responsibility for it. Removal still uses the
            // real helper so a manually-entered home can clear its own state.
            if (ManualDeepSeekProfiles().Contains(ProfileKey(home, profile))) continue;
            var result = await host.Run(
              "deepseek-setup",
              "--config", host.ConfigPath,
              "--profile", profile,
              "--home", home);
            if (!IsCurrent()) return;
            // Only the first home that asks for in-app guidance is kept.
            if (result?["state"]?.GetValue<string>() == "guidance" && guidanceHome is null)
              guidanceHome = home;
            if (result?["state"]?.GetValue<string>() == "ready")
              reloadHost = true;
            if (result?["state"]?.GetValue<string>() == "deferred")
              deferred = true;
          }
          catch (Exception exception) when (exception is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
          {
            if (!IsCurrent()) return;
            deepSeekSetupError ??= exception.Message;
            // Failures are recorded by profile name only. Any home failing the "web" profile makes
            // RetryDeepSeekConnection report "web" as failed.
            deepSeekFailedProfiles.Add(profile);
          }
          finally { deepSeekPluginLock.Release(); }
        }
      // IsCurrent is checked again after the reload call because the preparation may have been
      // superseded while waiting for the host's answer.
      if (reloadHost && IsCurrent() && !await host.Control("reloadDeepSeek") && IsCurrent())
      {
        deepSeekGeneralFailure = true;
        deepSeekSetupError ??= "连接服务暂未确认 DeepSeek 配置，稍后会自动重试。";
      }
    }
    catch (OperationCanceledException)
    {
      // Cancellation only comes from quitting, so no error is recorded; the finally below still
      // clears checkingDeepSeek.
      return;
    }
    catch (Exception exception)
    {
      if (IsCurrent())
      {
        deepSeekGeneralFailure = true;
        deepSeekSetupError = exception.Message;
      }
    }
    finally
    {
      if (IsCurrent())
      {
        if (deepSeekSetupError is not null)
        {
          // Backoff after an error: from 0 the clamp gives 15 seconds, then 30, 60, 120, 240, and
          // at most 300 on later failures. A deferred result with no error re-checks after one
          // minute.
          retryDelaySeconds = Math.Clamp(retryDelaySeconds * 2, 15, 300);
          retryPreparation = DateTime.UtcNow.AddSeconds(retryDelaySeconds);
        }
        else
        {
          retryDelaySeconds = 0;
          if (deferred) retryPreparation = DateTime.UtcNow.AddMinutes(1);
        }
      }
      checkingDeepSeek = false;
      if (prepareAgain)
      {
        prepareAgain = false;
        // Runs a forced check that a call made during this run asked for; it may start the next
        // preparation and replace preparationTask.
        CheckDeepSeekInstallation(true, false);
      }
    }
    bool IsCurrent() => CanPrepareDeepSeek && key == preparationKey;
  }
  /// <summary>
  /// Trailing separators are trimmed so "C:\home\" and "C:\home" name the same profile key.
  /// </summary>
  private static string ProfileKey(string home, string profile)
    => Path.TrimEndingDirectorySeparator(home) + "|" + profile;
  private HashSet<string> ManualDeepSeekProfiles()
    => new(settings["deepseekManualProfiles"]?.Deserialize<string[]>() ?? [], StringComparer.OrdinalIgnoreCase);

  /// <summary>
  /// Runs the helper for one user-chosen home and profile. When the result is not "deferred",
  /// removing a known profile adds it to the manual set, which automatic preparation then skips,
  /// and setting it up takes it back out. Settings are saved only when the set changed.
  /// </summary>
  private async Task<JsonNode> SetUpDeepSeek(string home, string profile, bool remove)
  {
    await deepSeekPluginLock.WaitAsync(lifetime.Token);
    try
    {
      var arguments = new List<string> { "--config", host.ConfigPath, "--profile", profile, "--home", home };
      if (remove) arguments.Add("--remove");
      var setup = await host.Run("deepseek-setup", arguments.ToArray());
      var state = setup?["state"]?.GetValue<string>();
      if ((profile is "desktop" or "web" or "headless") && state != "deferred")
      {
        var manual = ManualDeepSeekProfiles();
        var key = ProfileKey(home, profile);
        if (remove ? manual.Add(key) : manual.Remove(key))
        {
          settings["deepseekManualProfiles"] = JsonSerializer.SerializeToNode(manual);
          SaveSettings();
        }
        // Removing the desktop profile from the home that asked for guidance clears that guidance.
        if (remove && guidanceHome == home && profile == "desktop") guidanceHome = null;
      }
      return setup!;
    }
    finally { deepSeekPluginLock.Release(); }
  }
  /// <summary>
  /// The update cache is restored first, so a cached required update already applies when the page
  /// asks for its first status. Settings come from the host's config file, or an empty object when
  /// it can't be read.
  /// </summary>
  public DesktopWindow(string root)
  {
    this.root = root;
    RestoreUpdateCache();
    account = new Account(root);
    host = new HostProcess(root); settings = HostProcess.ReadObject(host.ConfigPath) ?? []; Title = "CalviRio"; WindowStartupLocation = WindowStartupLocation.CenterScreen;
    browser.Width = 750; browser.Height = 573; SizeToContent = SizeToContent.WidthAndHeight;
    Content = browser;
    var menu = new WinForms.ContextMenuStrip();
    var serviceItem = new WinForms.ToolStripLabel("服务状态");
    menu.Items.Add(serviceItem);
    menu.Items.Add(new WinForms.ToolStripSeparator());
    var windowItem = menu.Items.Add("打开主窗口", null, (_, _) => ShowWindow())!;
    var errorItem = new WinForms.ToolStripLabel { Visible = false };
    menu.Items.Add(errorItem);
    menu.Items.Add(new WinForms.ToolStripSeparator());
    var quitItem = menu.Items.Add("退出 CalviRio", null, (_, _) => _ = Quit());
    tray = new WinForms.NotifyIcon { Icon = new System.Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "CalviRio.ico")), Text = "CalviRio", ContextMenuStrip = menu, Visible = true };
    // The service line, its colored bullet, the error line and the tray tooltip are rebuilt from
    // the host status each time the menu opens, rather than kept current in the background.
    menu.Opening += (_, _) =>
    {
      var status = host.Status;
      var state = status?["state"]?.GetValue<string>();
      serviceItem.Text = Paused ? "服务已暂停" : state == "online" ? "服务已连接" : "服务" + ConnectionTitle(status);
      var bullet = Paused
        ? System.Drawing.SystemColors.GrayText
        : state switch
        {
          "online" => System.Drawing.Color.SeaGreen,
          "error" => System.Drawing.Color.Firebrick,
          "starting" or "stopping" or "offline" => System.Drawing.Color.DarkOrange,
          _ => System.Drawing.SystemColors.GrayText
        };
      SetTrayGlyph(serviceItem, "●", bullet);
      SetTrayGlyph(windowItem, "\uE7C4", null);
      SetTrayGlyph(quitItem, "\uE7E8", null);
      var line = problem?.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
      errorItem.Visible = !string.IsNullOrWhiteSpace(line);
      // Only the first non-empty line of the problem is shown, cut to 28 characters plus an
      // ellipsis; the full text goes into the tooltip.
      errorItem.Text = line?.Length > 28 ? line[..28] + "…" : line;
      errorItem.ToolTipText = problem;
      tray.Text = "CalviRio，" + serviceItem.Text;
    };
    tray.DoubleClick += (_, _) => ShowWindow(); Activated += (_, _) => TickUpdate();
    SystemEvents.PowerModeChanged += OnPowerModeChanged;
    updateTimer.Tick += (_, _) => TickUpdate();
    // The first layout sizes the window to fit the browser at 750×573. The code then measures the
    // frame size, switches to manual sizing, and sets the window and minimum sizes so the page
    // area is 750×573 and at least 650×475. The browserSetup check keeps this and the browser
    // setup to a single run.
    Loaded += (_, _) =>
    {
      if (browserSetup is not null) return;
      var chromeWidth = ActualWidth - browser.ActualWidth;
      var chromeHeight = ActualHeight - browser.ActualHeight;
      SizeToContent = SizeToContent.Manual;
      Width = 750 + chromeWidth;
      Height = 573 + chromeHeight;
      MinWidth = 650 + chromeWidth;
      MinHeight = 475 + chromeHeight;
      browser.ClearValue(FrameworkElement.WidthProperty);
      browser.ClearValue(FrameworkElement.HeightProperty);
      browserSetup = InitializeBrowser();
    };
    // Closing only hides the window so the tray icon keeps running. Quit sets quitting first,
    // which lets the close go through.
    Closing += (_, args) => { if (quitting) return; args.Cancel = true; Hide(); };
  }

  /// <summary>
  /// A tint draws a colored dot; no tint draws the glyph from the icon font. The (glyph, color)
  /// pair stored in Tag skips redrawing when nothing changed. Otherwise the previous bitmap is
  /// disposed before it is replaced, because menu openings would otherwise leak one bitmap each
  /// time.
  /// </summary>
  private static void SetTrayGlyph(WinForms.ToolStripItem item, string glyph, System.Drawing.Color? tint = null)
  {
    if (Equals(item.Tag, (glyph, tint ?? System.Drawing.SystemColors.MenuText))) return;
    var bitmap = new System.Drawing.Bitmap(32, 32);
    using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) using (var brush = new System.Drawing.SolidBrush(tint ?? System.Drawing.SystemColors.MenuText))
    {
      graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      if (tint is not null) graphics.FillEllipse(brush, 9, 9, 14, 14);
      else using (var font = new System.Drawing.Font("Segoe Fluent Icons", 26, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel))
      using (var format = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center })
      {
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        graphics.DrawString(glyph, font, brush, new System.Drawing.RectangleF(0, 0, 32, 32), format);
      }
    }
    item.Image?.Dispose();
    item.Image = bitmap;
    item.Tag = (glyph, tint ?? System.Drawing.SystemColors.MenuText);
  }

  /// <summary>
  /// Account initialization starts only once, even if Launch runs again. A background launch starts
  /// everything except showing the window.
  /// </summary>
  public void Launch(bool background)
  {
    updateTimer.Start();
    initialization ??= InitializeAccount();
    MonitorAccount();
    if (!background) ShowWindow();
  }

  public void ShowWindow()
  {
    if (quitting) return;
    // Starts the blocking startup update check the first time the window is shown; a background
    // launch does not start it.
    _ = BeginInteractiveUpdate();
    Show();
    if (WindowState == WindowState.Minimized)
      WindowState = WindowState.Normal;
    Activate();
  }
  private async Task InitializeBrowser()
  {
    try
    {
      // WebView2 user data is kept under this app's root folder, not in a shared location.
      var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, Path.Combine(root, "WebView2"));
      await browser.EnsureCoreWebView2Async(environment);
      var core = browser.CoreWebView2;
      // The page loads from a virtual host mapped to the bundled desktop folder. Navigation to any
      // other URI is cancelled, and popups, permissions and downloads are all refused, so the
      // window only ever shows that page.
      core.SetVirtualHostNameToFolderMapping(WebOrigin, Path.Combine(AppContext.BaseDirectory, "desktop"), Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Deny);
      core.Settings.AreHostObjectsAllowed = false;
      core.Settings.AreDevToolsEnabled = false;
      core.Settings.IsStatusBarEnabled = false;
      core.Settings.AreDefaultContextMenusEnabled = false;
      core.NavigationStarting += (_, args) => { if (args.Uri != Index.AbsoluteUri) args.Cancel = true; };
      core.NewWindowRequested += (_, args) => args.Handled = true;
      core.PermissionRequested += (_, args) => args.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;
      core.DownloadStarting += (_, args) => args.Cancel = true;
      core.WebMessageReceived += (_, args) => _ = OnMessage(args);
      browser.Source = Index;
    }
    catch (Exception exception)
    {
      // If the runtime is missing or fails to start, the window shows a plain error text in place
      // of the page.
      Content = new TextBlock { Text = "无法加载 CalviRio 界面。请检查 Microsoft Edge WebView2 运行时。\n" + exception.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24) };
    }
  }

  /// <summary>
  /// Restores the session, then starts the host or stops it for a signed-out account, then loads
  /// devices, all under commandLock. The remembered startup target is only read here and launched
  /// after the lock is released, because StartAgentAfterInitialization takes the same lock.
  /// </summary>
  private async Task InitializeAccount()
  {
    string? startup = null;
    await commandLock.WaitAsync();
    try
    {
      await RestoreAccount(retryClaim: false);
      if (account.Token is null && !account.ClaimPending)
        await StopSignedOutHost();
      else
        ApplyAccount();
      await RefreshDevices(automatic: true);
      if (settings["startupTarget"]?.GetValue<string>() is { Length: > 0 } target)
        startup = target;
    }
    catch (Exception exception)
    {
      problem = exception.Message;
    }
    finally
    {
      commandLock.Release();
    }
    if (startup is not null) await StartAgentAfterInitialization(startup);
  }
  /// <summary>
  /// Waits at most three seconds for the update answer and gives up when a required update is
  /// known. For the shared DeepSeek terminal, it also polls every 300 ms, for up to 18 seconds,
  /// until the host reports "online". Under the lock it checks that the target is still the
  /// configured one before launching.
  /// </summary>
  private async Task StartAgentAfterInitialization(string target)
  {
    try
    {
      var check = RefreshUpdate();
      // A signed required update must be known before a remembered target can
      // read state or open an agent. New work resumes after the update finishes.
      if (RequiredUpdate)
        return;
      await Task.WhenAny(check, Task.Delay(TimeSpan.FromSeconds(3), lifetime.Token));
      if (RequiredUpdate || quitting)
        return;
      if (target == "deepseekTerminal" && host.IsRunning)
      {
        var until = Stopwatch.StartNew();
        while (!quitting && !RequiredUpdate && host.IsRunning && until.Elapsed < TimeSpan.FromSeconds(18))
        {
          var state = host.Status?["state"]?.GetValue<string>();
          if (state == "online") break;
          await Task.Delay(300);
        }
      }
      await commandLock.WaitAsync(lifetime.Token);
      try
      {
        if (!quitting && !RequiredUpdate
            && settings["startupTarget"]?.GetValue<string>() == target)
        {
          await LaunchAgent(target);
        }
      }
      finally { commandLock.Release(); }
    }
    catch (OperationCanceledException) { }
    catch (Exception exception) { problem = exception.Message; }
  }

  private async Task OnMessage(Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs message)
  {
    // Messages from any other source, and messages over 32 KiB, are ignored. Without a GUID id, a
    // command string and an args object, nothing is replied, since no reply could be matched.
    if (message.Source != Index.AbsoluteUri || message.WebMessageAsJson.Length > 32 * 1024) return;
    string? id = null;
    try
    {
      var request = JsonNode.Parse(message.WebMessageAsJson);
      id = request?["id"]?.GetValue<string>();
      if (!Guid.TryParse(id, out _) || request?["command"]?.GetValue<string>() is not { } command ||
        request["args"] is not JsonObject args) return;
      // The status and update commands run without commandLock and without the update gate, so the
      // page can still show and carry out an update while other work is blocked.
      if (command == "status") { Reply(new { id, ok = true, data = Snapshot() }); return; }
      if (command is "checkUpdates")
      {
        await RefreshUpdate(manual: true);
        if (updateError is not null) throw new IOException(updateError);
        Reply(new { id, ok = true, data = UpdateReleaseDetails() });
        return;
      }
      if (command is "acknowledgeUpdate") { Reply(new { id, ok = true, data = AcknowledgeUpdate(args["code"]?.GetValue<string>()) }); return; }
      if (command is "downloadUpdate") { await DownloadUpdate(); Reply(new { id, ok = true }); return; }
      if (command is "revealUpdate") { RevealUpdate(); Reply(new { id, ok = true }); return; }
      if (command is "quitForUpdate")
      {
        Reply(new { id, ok = true });
        await Quit();
        return;
      }
      // Checked before and after taking the lock, because the update state can change while
      // waiting.
      if (UpdateBlocksInteraction)
        throw new IOException("请先完成 CalviRio 更新检查。");
      await commandLock.WaitAsync();
      try
      {
        if (UpdateBlocksInteraction)
          throw new IOException("请先完成 CalviRio 更新检查。");
        // Clears the previous problem and notice so the next Snapshot only shows what this command
        // produced.
        problem = null; notice = null;
        Reply(new { id, ok = true, data = await Perform(command, args) });
      }
      finally { commandLock.Release(); }
    }
    catch (Exception exception) { if (id is not null) Reply(new { id, ok = false, error = exception.Message }); }
  }

  private void Reply<T>(T value)
  {
    // After quitting starts, the browser is being disposed, so replies are dropped.
    if (quitting) return;
    browser.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(value));
  }

  private bool Paused => settings["paused"]?.GetValue<bool>() ?? false;
  private void SaveSettings() => HostProcess.WriteAtomic(host.ConfigPath, settings.ToJsonString());

  /// <summary>
  /// Points the host config at the relay origin and this device's identity. "deepseekEnabled" is
  /// set only if absent, so a user's false survives. When this call starts the host, DeepSeek
  /// preparation is forced because the host's state is new.
  /// </summary>
  private void ApplyAccount()
  {
    if (quitting || account.HostToken is not { } token) return;
    settings["relayUrl"] = Account.Origin.GetLeftPart(UriPartial.Authority);
    settings["hostId"] = account.HostId;
    settings["accountId"] = account.Profile?["id"]?.GetValue<string>();
    settings["deepseekEnabled"] ??= true;
    SaveSettings();
    var started = !Paused && !host.IsRunning;
    if (started)
      host.Start(token, CommandPath("codex"));
    CheckDeepSeekInstallation(force: started);
  }

  /// <summary>
  /// Every five seconds, DeepSeek preparation is re-checked without the lock. Wait(0) skips the
  /// account and device refresh while a command holds the lock, instead of queuing behind it. The
  /// continue statements inside the try still release the lock through the finally.
  /// </summary>
  private async Task MonitorAccount()
  {
    try
    {
      using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
      while (await timer.WaitForNextTickAsync(lifetime.Token))
      {
        // Prepare from the last applied local state immediately.
        CheckDeepSeekInstallation();
        if (DateTime.UtcNow < nextDeviceRead || !commandLock.Wait(0)) continue;
        try
        {
          if (account.LogoutPending || account.ClaimPending) continue;
          if (account.HostToken is null)
          {
            await RestoreAccount(); ApplyAccount();
          }
          else if (!Paused && !host.IsRunning) ApplyAccount();
          await RefreshDevices(automatic: true);
        }
        catch (AccountException error) when (error.Status == HttpStatusCode.Unauthorized)
        {
          account.Forget(); devices = null; deviceListFailed = false; await host.Stop(); problem = error.Message;
        }
        catch (Exception exception) { problem = exception.Message; }
        finally { commandLock.Release(); }
      }
    }
    catch (OperationCanceledException) { }
  }

  /// <summary>
  /// Tries one recovery route and, if the server answers unauthorized, the other. Only a second
  /// unauthorized answer forgets the account. Other failures pass to the caller.
  /// </summary>
  private async Task RestoreAccount(bool retryClaim = false)
  {
    try
    {
      if (retryClaim) await account.RetryDeviceClaim();
      else await account.Restore();
    }
    catch (AccountException exception) when (exception.Status == HttpStatusCode.Unauthorized)
    {
      try
      {
        if (retryClaim) await account.Restore();
        else await account.RetryDeviceClaim();
      }
      catch (AccountException second) when (second.Status == HttpStatusCode.Unauthorized) { account.Forget(); }
    }
  }
  /// <summary>
  /// The device read is throttled even when it fails or is skipped. The answer must contain both a
  /// "hosts" and a "phones" array; otherwise it is reported as a protocol mismatch. Automatic
  /// refreshes hide their failures unless the answer is unauthorized. When this device is missing
  /// from the hosts list, it was removed remotely, so the account is forgotten and the host
  /// stopped.
  /// </summary>
  private async Task RefreshDevices(bool automatic = false)
  {
    nextDeviceRead = DateTime.UtcNow.AddSeconds(4);
    if (account.Token is null) { devices = null; deviceListFailed = false; return; }
    if (account.LogoutPending || account.ClaimPending) return;
    JsonArray rows;
    try
    {
      var response = await account.Request("devices", null, account.Token);
      if ((rows = response["hosts"] as JsonArray) is null || response["phones"] is not JsonArray)
        throw new IOException("电脑端和账号中继的设备协议版本不同，请更新后重试。");
      devices = response;
      deviceListFailed = false;
    }
    catch (Exception exception)
    {
      deviceListFailed = true;
      if (!automatic || exception is AccountException { Status: HttpStatusCode.Unauthorized }) throw;
      return;
    }
    if (account.HostToken is not null && !rows.Any(item => item?["id"]?.GetValue<string>() == account.HostId))
    {
      account.Forget(); devices = null; await host.Stop();
      notice = "此电脑已从账号设备中移除，请重新登录。";
    }
  }
  /// <summary>
  /// Reports a phone only when the device list loaded, the service is running and online, and the
  /// controller the host claims matches the relay's controller for this host by both id and
  /// intentId.
  /// </summary>
  private JsonNode? CurrentPhone(JsonObject? status)
  {
    if (deviceListFailed || Paused || status?["state"]?.GetValue<string>() != "online") return null;
    if (status?["controller"] is not { } claimed) return null;
    if (devices?["hosts"]?.AsArray().FirstOrDefault(item => item?["id"]?.GetValue<string>() == account.HostId)?["controller"] is not { } controller) return null;
    // Pairing identity alone survives browser switching. A phone hand-off needs
    // the reconnectable attachment, not merely the same phone enrollment.
    return controller["id"]?.GetValue<string>() == claimed["id"]?.GetValue<string>()
      && controller["intentId"]?.GetValue<string>() == claimed["intentId"]?.GetValue<string>()
      ? controller
      : null;
  }

  private string ConnectionTitle(JsonObject? status) => status?["state"]?.GetValue<string>() switch
  {
    "online" => "在线",
    "offline" => "已离线",
    "error" => "连接错误",
    _ => host.IsRunning ? "连接中" : "已停止"
  };

  /// <summary>
  /// Agents whose profiles come only from host detection; the page gets no launch targets for them,
  /// and any profile the host hasn't reported yet shows as "checking".
  /// </summary>
  private static object AutomaticAgent(JsonObject? status, string id, string name, string desktopId, string cliId)
  {
    object Profile(string sourceId, string profileId)
    {
      var rows = HostAgent(status, sourceId)?["profiles"] as JsonArray;
      var row = rows?.FirstOrDefault(row => row?["id"]?.GetValue<string>() == profileId);
      return new
      {
        id = profileId,
        status = row?["status"]?.GetValue<string>() ?? "checking",
        message = row?["message"]?.GetValue<string>(),
        installed = row?["installed"]?.GetValue<bool>(),
        reason = row?["reason"]?.GetValue<string>(),
        capability = row?["capability"]?.GetValue<string>()
      };
    }
    var profiles = new[] { Profile(desktopId, "desktop"), Profile(cliId, "cli") };
    return new { id, name, automatic = true, profiles, canSignIn = false, targets = Array.Empty<object>() };
  }

  private object Snapshot()
  {
    // While a sign-out still needs a fresh sign-in, the page is sent no profile, even if one is
    // still cached.
    var profile = account.LogoutNeedsSignIn ? null : account.Profile;
    var status = host.Status;
    var agents = new[] {
      Agent("codex", "Codex", "codexDesktop", "codexTerminal", status),
      Agent("claude", "Claude Code", "claudeDesktop", "claudeTerminal", status),
      Agent("deepseek", "DeepSeek Harness", "deepseekDesktop", "deepseekTerminal", status),
      AutomaticAgent(status, "antigravity", "Antigravity", "antigravity", "antigravity"),
      AutomaticAgent(status, "workbuddy", "WorkBuddy", "workbuddy", "workbuddy-code")
    };
    using var startup = Registry.CurrentUser.OpenSubKey(StartupKey);
    return new {
      name = Account.Name, account = profile?["email"]?.GetValue<string>() ?? profile?["phone"]?.GetValue<string>() ?? (profile is not null ? "CalviRio 账号" : null),
      email = profile?["email"], phoneNumber = profile?["phone"], hasPassword = profile?["hasPassword"], hostId = account.HostId,
      connection = ConnectionTitle(status), connectionAction = account.LogoutPending ? "logout" : account.HostToken is null ? "register" : Paused ? "resume" : host.IsRunning ? "pause" : "start",
      deepSeekPreparation = new { checking = checkingDeepSeek, hasRuntime = hasDeepSeekRuntime, error = deepSeekSetupError, failedProfiles = deepSeekFailedProfiles.ToArray(), guidanceHome },
      deepSeekHomes = DeepSeekHomes(), deepSeekEnabled = settings["deepseekEnabled"]?.GetValue<bool>() ?? false,
      canEnableMobileHandoff = CanEnableMobileHandoff, codexLocalRuntime = CodexLocalRuntime, paused = Paused,
      phone = CurrentPhone(status), hosts = devices?["hosts"], phones = devices?["phones"], deviceListFailed,
      agents, error = problem, notice, startup = startup?.GetValue("CalviRio") is not null, nativeSettings = false,
      codexHistory = settings["includeCodexHistory"]?.GetValue<bool>() ?? false,
      deepSeekHistory = settings["includeDeepSeekHistory"]?.GetValue<bool>() ?? false,
      preferred = settings["preferredAgent"]?.GetValue<string>(),
      canEditRuntime = true, version = VersionName, update = UpdateStatus(),
      claimPending = account.ClaimPending,
      logoutNeedsSignIn = account.LogoutNeedsSignIn,
      confirmedDeviceClaims = account.ConfirmedDeviceClaims,
      startupTarget = settings["startupTarget"]?.GetValue<string>()
    };
  }

  /// <summary>
  /// The shared DeepSeek terminal is only offered while the host runs and reports the agent ready.
  /// Both DeepSeek targets also need "deepseekEnabled"; the other agents only need their terminal
  /// or desktop binary to be found.
  /// </summary>
  private object Agent(string id, string name, string desktopId, string terminalId, JsonObject? status)
  {
    var row = HostAgent(status, id);
    var hostStatus = row?["status"]?.GetValue<string>();
    var hasDesktop = DesktopPath(id) is not null;
    var hasCommand = CommandPath(id) is not null;
    var deepSeekEnabled = id == "deepseek" ? settings["deepseekEnabled"]?.GetValue<bool>() == true : true;
    var hasTerminal = hasCommand && deepSeekEnabled &&
      (id != "deepseek" || (host.IsRunning && hostStatus == "ready"));
    return new
    {
      id, name, installedDesktop = hasDesktop, installedCli = hasCommand,
      canSignIn = id is "codex" or "claude" && hasCommand,
      reason = row?["reason"]?.GetValue<string>(),
      state = hostStatus,
      profiles = row?["profiles"],
      cliPath = settings[id + "Bin"],
      desktopPath = settings[id + "DesktopApp"],
      status = hostStatus switch { "ready" => "已就绪", "offline" => "未连接", _ => hostStatus ?? "等待检测" },
      detail = row?["message"]?.GetValue<string>(),
      handoff = id == "codex" ? new[] { CodexCliHandoff(status), CodexDesktopHandoff } : null,
      setup = id switch { "claude" => "启用 Claude Code", "deepseek" => "准备连接", _ => null },
      targets = new[] { new { id = desktopId, label = "打开桌面", available = hasDesktop && deepSeekEnabled }, new { id = terminalId, label = id == "deepseek" ? "打开共享终端" : "打开终端", available = hasTerminal } }
    };
  }

  /// <summary>
  /// Falls back to a single .dsh folder in the user profile when no homes are configured or the
  /// list is empty.
  /// </summary>
  private List<string> DeepSeekHomes() =>
    settings["deepseekHomes"]?.Deserialize<List<string>>() is { Count: > 0 } homes
      ? homes : [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dsh")];

  /// <summary>
  /// Clearing preparationKey makes the next check treat its inputs as new. If the running host
  /// doesn't confirm the reload, it is restarted through ApplyAccount unless the caller opted out.
  /// </summary>
  private async Task ReloadDeepSeek(bool restartOnFailure = true)
  {
    preparationKey = null;
    CheckDeepSeekInstallation();
    if (host.IsRunning && !await host.Control("reloadDeepSeek"))
    {
      if (!restartOnFailure) return;
      await host.Stop();
      ApplyAccount();
    }
  }

  private async Task<object?> Perform(string command, JsonObject args)
  {
    switch (command)
    {
      case "login": case "register":
        var login = args["login"]?.GetValue<string>()?.Trim() ?? "";
        await SignIn(await account.Request(command, new {
          login,
          password = args["password"]?.GetValue<string>() ?? "",
          existingHost = command == "login" ? args["existingHost"]?.GetValue<string>() : null,
          link = args["link"]?.GetValue<string>() ?? ""
        }));
        return null;
      case "claimDevice": await SignIn(await account.Request("claim-device", new { link = args["link"]?.GetValue<string>() ?? "" })); return null;
      case "sendCode": await account.Request("codes", new { login = args["login"]?.GetValue<string>()?.Trim() ?? "" }); return null;
      case "resetPassword": await SignIn(await account.Request("reset-password", new { login = args["login"]?.GetValue<string>()?.Trim() ?? "", code = args["code"]?.GetValue<string>() ?? "", password = args["password"]?.GetValue<string>() ?? "" })); return null;
      case "changePassword": await account.Request("password", new { password = args["password"]?.GetValue<string>() ?? "", newPassword = args["newPassword"]?.GetValue<string>() ?? "" }, account.Token); return null;
      case "projects": return await Projects("list");
      // Prefers a row whose path equals the submitted path with whitespace and quotes trimmed.
      // Failing that, it takes the first row that is enabled or has an order list.
      case "addProject":
        {
          var projects = await Projects("add", args["path"]?.GetValue<string>() ?? "");
          // A project's supplied path may be quoted or spelled differently from
          // the canonical row later assigned by the host. Prefer an exact path
          // match, then identify a newly appended project by its changed state.
          var selected = args["path"]?.GetValue<string>()?.Trim().Trim('"');
          var index = projects?.AsArray().FirstOrDefault(item => item?["path"]?.GetValue<string>() == selected)?["index"]?.GetValue<int>();
          if (index is null && projects is not null)
          {
            var orderedProjects = projects.AsArray().Where(item => item is not null).Cast<JsonNode>().ToArray();
            var added = orderedProjects.FirstOrDefault(item =>
              item?["enabled"]?.GetValue<bool>() == true || item?["order"]?.AsArray().Count > 0);
            index = added?["index"]?.GetValue<int>();
          }
          return new { selected = index, projects };
        }
      case "removeProject": return await Projects("remove", args.ContainsKey("index") ? args["index"]?.GetValue<int>().ToString() : args["name"]?.GetValue<string>() ?? "");
      case "moveProject": await Projects("order", args["order"] is JsonArray rows ? string.Join(",", rows.Select(item => item!.GetValue<int>())) : ""); return null;
      case "disableAgent": settings[args["id"]!.GetValue<string>() + "Bin"] = null; SaveSettings(); return null;
      case "autoAgent": settings[args["id"]!.GetValue<string>() + "Bin"] = null; SaveSettings(); return null;
      case "setIncludeHistory": settings[args["key"]?.GetValue<string>() == "codex" ? "includeCodexHistory" : "includeDeepSeekHistory"] = args["enabled"]?.GetValue<bool>() == true; SaveSettings(); return null;
      // Duplicates are dropped, and only "codex" or "claude" in first place becomes the preferred
      // agent; anything else clears it.
      case "setAgentOrder": { var order = args["order"]?.AsArray().Select(item => item!.GetValue<string>()).Distinct().ToArray() ?? []; settings["preferredAgent"] = order.FirstOrDefault() is "codex" or "claude" ? order[0] : null; SaveSettings(); return null; }
      case "clearHistory": await host.Run("history"); return null;
      // Pausing saves the flag first and then quits the whole application, so no reply follows.
      case "pause": settings["paused"] = true; SaveSettings(); await Quit(); return null;
      case "resume": settings["paused"] = false; SaveSettings(); ApplyAccount(); return null;
      case "rename": await account.Request("rename", new { name = args["name"]?.GetValue<string>()?.Trim() ?? "" }, account.Token); return null;
      case "logout": await SignOut(); return null;
      case "revoke": await account.Request("revoke", new { hostId = args["hostId"]?.GetValue<string>() ?? "" }, account.Token); await RefreshDevices(); return null;
      case "revokePhone":
        {
          if (args["phoneId"]?.GetValue<string>() is not { } phoneId)
            throw new IOException("请选择要移除的手机。");
          await account.Request("revoke-phone", new { phoneId }, account.Token);
          await RefreshDevices();
          return null;
        }
      case "startAgent": await host.Control("start"); return null;
      case "stopAgent": await host.Control("stop"); return null;
      case "enableCodexHandoff": return await EnableCodexHandoff();
      case "deleteCodexHandoffBackup":
        {
          CodexRuntimeStartup.DeleteBackup();
          var entry = CodexCliHandoff(host.Status);
          return new
          {
            state = entry.State,
            message = entry.State == "disabled"
              ? "未发现可删除的备份。"
              : entry.Detail
          };
        }
      case "disableCodexHandoff": await DisableCodexHandoff(); return null;
      case "enableClaudeHandoff": return await EnableClaudeHandoff();
      case "disableClaudeHandoff":
        // Any failure still gets a notice that the phone connection will close after the current
        // task.
        try { await host.Run("main", "--config", host.ConfigPath, "--disable-claude-code"); notice = "已关闭 Claude Code 手机连接。"; }
        catch { notice = "Claude Code 中的插件回到未启用状态。当前任务完成后将关闭手机连接。"; }
        return null;
      case "enableMobileHandoff": return await EnableMobileHandoff();
      case "setDeepSeekEnabled": SaveHandoffSetting("deepseekEnabled", args["enabled"]?.GetValue<bool>() != false); return null;
      case "refreshDeepSeek":
        await ReloadDeepSeek(false);
        return new { enabled = settings["deepseekEnabled"]?.GetValue<bool>() != false, hasRuntime = hasDeepSeekRuntime, error = deepSeekSetupError };
      case "retryDeepSeekConnection":
        return await RetryDeepSeekConnection(args["profileId"]?.GetValue<string>() ?? "");
      case "setUpDeepSeek":
        {
          var homeName = args["homeName"]?.GetValue<string>()?.Trim();
          if (string.IsNullOrWhiteSpace(homeName))
            throw new IOException("请填写 DeepSeek 工作区名称。");
          if (homeName.Length > 128 || homeName.Any(character => char.IsControl(character) || Path.GetInvalidFileNameChars().Contains(character)))
            throw new IOException("DeepSeek 工作区名称只能包含文件夹名允许的字符。");
          var homes = DeepSeekHomes();
          if (!homes.Any(path => Path.GetFileName(Path.TrimEndingDirectorySeparator(path)).Equals(homeName, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("找不到这个 DeepSeek 工作区。");
          var home = Path.TrimEndingDirectorySeparator(
            Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(homes[0]))!, homeName));
          if (!home.Equals(Path.TrimEndingDirectorySeparator(homes[0]), StringComparison.OrdinalIgnoreCase)
            && File.Exists(Path.Combine(home, "workspaces.json")))
            throw new IOException("已存在相同名称的 DeepSeek 工作区。");
          var setup = await SetUpDeepSeek(home, args["profile"]?.GetValue<string>() ?? "", args["remove"]?.GetValue<bool>() == true);
          // A forced preparation follows and is awaited, so the reply reflects the new setup.
          CheckDeepSeekInstallation(true);
          await preparationTask;
          return new { state = setup?["state"]?.GetValue<string>() };
        }
      case "reloadDeepSeek": await ReloadDeepSeek(); return null;
      case "launchAgent": await LaunchAgent(args["id"]!.GetValue<string>()); return null;
      case "launchDeepSeek":
        {
          if (account.HostToken is null) throw new IOException("请先登录 CalviRio。");
          if (settings["deepseekEnabled"]?.GetValue<bool>() != true) throw new IOException("请先开启 DeepSeek 的手机连接。");
          var home = args["home"]?.GetValue<string>()?.Trim();
          if (string.IsNullOrWhiteSpace(home)) throw new IOException("请填写 DeepSeek CLI 或桌面版数据目录。");
          await LaunchAgent("deepseek" + (args["app"]?.GetValue<bool>() == true ? "Desktop" : "Terminal"), Path.TrimEndingDirectorySeparator(home));
          // Sends its own reply to the requestId from args, in addition to the normal reply for
          // the message id.
          Reply(new { id = args["requestId"]?.GetValue<string>(), ok = true });
          return null;
        }
      case "bringDevice":
        {
          var phoneId = args["phoneId"]?.GetValue<string>() ?? "";
          // The device package name is built from the phone id, and the notice depends on whether
          // the host reports that it started the app.
          var result = await host.Run("open-device",
            "--config", host.ConfigPath,
            "--device-id", phoneId,
            "--device-package", $"com.calvirio.calvirio.device.{phoneId}");
          notice = result?["result"]?.GetValue<string>() == "started" ? "已重启手机版 CalviRio。" : "未发现手机版 CalviRio。请在手机中打开 CalviRio。";
          return null;
        }
      case "installAgent": Open(AgentInstallationGuide(args["id"]!.GetValue<string>(), args["profile"]?.GetValue<string>() ?? "")); return null;
      default: throw new InvalidOperationException("未知的台前调度命令。");
    }
  }

  /// <summary>
  /// Every project change goes through the host helper, and the reply's "projects" array is passed
  /// to the page unchanged.
  /// </summary>
  private async Task<JsonNode?> Projects(string verb, string? value = null)
  {
    var arguments = new List<string> { "--config", host.ConfigPath, verb };
    if (value is not null) arguments.Add(value);
    var result = await host.Run("project-command", arguments.ToArray());
    return result?["projects"];
  }

  /// <summary>
  /// Activation always happens. During a pending sign-out the host is stopped instead of started.
  /// Otherwise the host token from before activation is kept, so ApplyClaim can restart the host
  /// only when the token changed.
  /// </summary>
  private async Task SignIn(JsonObject result)
  {
    var profile = result["account"]?.AsObject();
    var token = result["token"]?.GetValue<string>();
    var deviceClaim = result["deviceClaim"]?.GetValue<string>();
    if (account.LogoutPending)
    {
      await account.Activate(profile, token, deviceClaim);
      await StopSignedOutHost();
      return;
    }
    var priorHostToken = account.HostToken;
    await account.Activate(profile, token, deviceClaim);
    await ApplyClaim(priorHostToken);
    await RefreshDevices(automatic: false);
  }
  /// <summary>
  /// A changed host token means a different device identity, so cached devices are dropped and the
  /// old host stopped before ApplyAccount starts it again.
  /// </summary>
  private async Task ApplyClaim(string? priorHostToken)
  {
    if (priorHostToken != account.HostToken)
    {
      devices = null;
      deviceListFailed = false;
      await host.Stop();
    }
    ApplyAccount();
  }
  private async Task SignOut()
  {
    await account.SignOut();
    await StopSignedOutHost();
  }
  // A confirmed sign-out has no durable device token. Clear every cached
  // account/device view before it can render or publish another stale state.
  private async Task StopSignedOutHost()
  {
    await host.Stop();
    devices = null;
    deviceListFailed = false;
    // Saved only when an account id was actually stored.
    if (settings.Remove("accountId"))
      SaveSettings();
  }
  public void StopForSessionEnding() => _ = Quit();
  /// <summary>
  /// Runs once. Cancelling the lifetime token first ends the update waits, the monitor loop and
  /// pending lock waits. The preparation task is awaited so it doesn't write to a destroyed window.
  /// The host stops before the tray and browser are disposed and the application shuts down.
  /// </summary>
  private async Task Quit()
  {
    if (quitting) return;
    quitting = true;
    SystemEvents.PowerModeChanged -= OnPowerModeChanged;
    updateTimer.Stop();
    lifetime.Cancel();
    updates.Dispose();
    // Let an already-running provider setup observe its cancellation and avoid
    // writing its completion result to a window being destroyed.
    await preparationTask;
    await host.Stop(); var menu = tray.ContextMenuStrip; tray.Dispose();
    // Release the generated menu glyphs together with the menu.
    if (menu is not null)
    {
      // Disposing the menu leaves the generated glyph bitmaps, so each item's image is disposed
      // here first.
      foreach (WinForms.ToolStripItem item in menu.Items) item.Image?.Dispose();
      menu.Dispose();
    }
    browser.Dispose();
    Application.Current.Shutdown();
  }

  private static void Open(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });

  private bool CodexLocalRuntime => settings["codexLocalRuntime"]?.GetValue<bool>() == true;

  private bool CanEnableMobileHandoff => account.HostToken is not null && !Paused && host.IsRunning;

  /// <summary>
  /// Runs the three enable steps in order, each of which turns its own failure into an error entry,
  /// and adds the fixed unsupported entry for the Codex desktop app.
  /// </summary>
  private async Task<HandoffEntry[]> EnableMobileHandoff()
  {
    if (!CanEnableMobileHandoff) throw new IOException("请先登录 CalviRio 并启动服务。");
    return new[]
    {
      await EnableCodexHandoff(),
      CodexDesktopHandoff,
      await EnableClaudeHandoff(),
      await EnableDeepSeekHandoff()
    };
  }

  /// <summary>
  /// The checks run in priority order: missing binary, handoff off, service stopped, failed while
  /// online, host runtime or socket not reported, then the agent's own status. A "ready" agent only
  /// shows as ready while the host is online.
  /// </summary>
  private HandoffEntry CodexCliHandoff(JsonObject? hostStatus)
  {
    HandoffEntry Entry(string state, string detail) => new("codexCli", "Codex 终端版", state, detail);
    if (CommandPath("codex") is null) return Entry("missing", "请先安装 Codex 终端版。");
    if (!CodexLocalRuntime) return Entry("disabled", "开启手机连接后，可以从手机继续终端版对话。");
    if (Paused || account.HostToken is null) return Entry("pending", "请在「设备」启动连接服务。");
    var status = HostAgent(hostStatus, "codex");
    if (hostStatus?["state"]?.GetValue<string>() == "online" && status?["reason"]?.GetValue<string>() == "failed")
      return Entry("error", "Codex 终端版连接失败，可以重试。");
    if (hostStatus?["codexLocalRuntime"]?.GetValue<bool>() != true || hostStatus["codexSocketPath"] is null)
      return Entry("pending", "等待 CalviRio 连接本机 Codex 后台服务。现有会话可继续运行。");
    return status?["status"]?.GetValue<string>() switch
    {
      "ready" when hostStatus["state"]?.GetValue<string>() == "online" => Entry("ready", "本机后台服务已连接。可在常用终端打开 Codex。"),
      "ready" => Entry("pending", "连接服务恢复后即可在手机使用。"),
      "setup" => Entry("signIn", "请在电脑上登录 Codex。"),
      "error" => Entry("error", "Codex 终端版连接失败，可以重试。"),
      _ => Entry("pending", "正在检查 Codex 是否就绪。")
    };
  }

  /// <summary>
  /// Prepares the runtime, configures login, persists the setting, and then asks a running host to
  /// reload Codex. A reload with no answer, or any exception, becomes the generic error entry, not
  /// a thrown error.
  /// </summary>
  private async Task<HandoffEntry> EnableCodexHandoff()
  {
    if (CommandPath("codex") is not { } codex) return CodexCliHandoff(null);
    try
    {
      await CodexRuntimeStartup.Prepare(host, codex);
      var loginChanged = CodexRuntimeStartup.ConfigureLogin(true);
      if (!CodexLocalRuntime)
      {
        try { SaveHandoffSetting("codexLocalRuntime", true); }
        catch { if (!loginChanged) CodexRuntimeStartup.ConfigureLogin(false); throw; }
      }
      var unanswered = host.IsRunning && await host.ControlResult("reloadCodex") is null;
      if (unanswered) throw new IOException("未收到连接结果。");
      return CodexCliHandoff(host.Status);
    }
    catch (Exception)
    {
      return new HandoffEntry("codexCli", "Codex 终端版", "error", "Codex 终端版连接失败。请确认已登录 Codex，再重试。");
    }
  }

  /// <summary>
  /// The setting is saved first. The finally makes sure the host reload and the notice still happen
  /// if ConfigureLogin throws.
  /// </summary>
  private async Task DisableCodexHandoff()
  {
    SaveHandoffSetting("codexLocalRuntime", false);
    try { CodexRuntimeStartup.ConfigureLogin(false); }
    finally
    {
      // A stopped host counts as applied; a running host must report applied=true, otherwise the
      // notice says the change takes effect after the current task.
      var applied = !host.IsRunning || (await host.ControlResult("reloadCodex"))?["applied"]?.GetValue<bool>() == true;
      notice = applied ? "已关闭 Codex 终端版的手机连接。" : "当前任务完成后将关闭手机连接。";
    }
  }

  private async Task<HandoffEntry> EnableClaudeHandoff()
  {
    if (CommandPath("claude") is null)
      return new HandoffEntry("claude", "Claude Code", "missing", "请先安装 Claude Code 终端版。");
    try
    {
      // A "signedOut" account takes priority over the status when the entry is chosen.
      var result = await host.Run("main", "--config", host.ConfigPath, "--setup-claude");
      return result?["account"]?.GetValue<string>() == "signedOut"
        ? new HandoffEntry("claude", "Claude Code", "signIn", "插件已启用。请在电脑上完成 Claude Code 登录。")
        : result?["status"]?.GetValue<string>() == "ready"
          ? new HandoffEntry("claude", "Claude Code", "ready", "Claude Code 插件已启用。")
          : new HandoffEntry("claude", "Claude Code", "pending", "插件已启用。正在检查 Claude Code 是否就绪。");
    }
    catch (Exception)
    {
      return new HandoffEntry("claude", "Claude Code", "error", "Claude Code 插件启用失败，可以重试。");
    }
  }

  /// <summary>
  /// Enables DeepSeek and reloads without restarting the host. The state is then read from the
  /// host's profile rows, so a reload that is still in progress reports pending.
  /// </summary>
  private async Task<HandoffEntry> EnableDeepSeekHandoff()
  {
    if (CommandPath("deepseek") is null && DesktopPath("deepseek") is null)
      return new HandoffEntry("deepseek", "DeepSeek", "missing", "安装 DeepSeek Harness 后可准备连接。");
    try
    {
      SaveHandoffSetting("deepseekEnabled", true);
      await ReloadDeepSeek(restartOnFailure: false);
      var rows = HostAgent(host.Status, "deepseek")?["profiles"] as JsonArray;
      var ready = rows?.Any(profile => profile?["status"]?.GetValue<string>() is "ready" or "wakeable") == true;
      return ready
        ? new HandoffEntry("deepseek", "DeepSeek", "ready", "可以在手机上继续对话。")
        : new HandoffEntry("deepseek", "DeepSeek", "pending", "正在准备已安装的入口。桌面插件可在 DeepSeek 中启用。");
    }
    catch (Exception)
    {
      return new HandoffEntry("deepseek", "DeepSeek", "error", "无法启用 DeepSeek。请在 Agent 页检查安装状态。");
    }
  }

  // Persist enabled handoffs before they can contribute to an online report.
  private void SaveHandoffSetting(string key, bool enabled)
  {
    // Copy-on-write: the change goes into a deep clone, and the previous object is restored if
    // saving fails, so in-memory settings never show a value that isn't on disk.
    var previous = settings;
    settings = (JsonObject)settings.DeepClone();
    settings[key] = enabled;
    try { SaveSettings(); }
    catch { settings = previous; throw; }
  }

  private static JsonNode? HostAgent(JsonObject? status, string id) =>
    (status?["agents"] as JsonArray)?.FirstOrDefault(agent => agent?["id"]?.GetValue<string>() == id);

  private static string AgentInstallationGuide(string id, string profile) => id switch
  {
    "codex" => "https://learn.chatgpt.com/docs/codex/cli",
    "claude" => "https://code.claude.com/docs/en/setup#install-claude-code",
    "deepseek" => "https://www.deepseek.com/harness/",
    "antigravity" => "https://antigravity.google/docs/getting-started/",
    "workbuddy" when profile == "cli" => "https://www.codebuddy.cn/docs/cli/installation",
    "workbuddy" => "https://www.codebuddy.cn/docs/workbuddy/FirstTask",
    _ => throw new InvalidOperationException("找不到安装方式。")
  };

  private string? DesktopPath(string id) => DesktopPath(id, settings);
  /// <summary>
  /// A configured path is used only if it is a fully qualified .exe that exists. Otherwise the
  /// known install locations are searched in order: Programs under local app data, Program Files,
  /// then local app data itself.
  /// </summary>
  private static string? DesktopPath(string id, JsonObject settings)
  {
    if (settings[id + "DesktopApp"]?.GetValue<string>() is { } found && Path.IsPathFullyQualified(found)
      && Path.GetExtension(found).Equals(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(found)) return found;
    string[] paths = id switch
    {
      "deepseek" => [@"DeepSeek Harness\DeepSeek Harness.exe"],
      "claude" => [@"Claude\Claude.exe", @"AnthropicClaude\Claude.exe"],
      "codex" => [@"Codex\Codex.exe"],
      _ => []
    };
    var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    return new[] { Path.Combine(local, "Programs"), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), local }
      .SelectMany(folder => paths.Select(path => Path.Combine(folder, path)))
      .FirstOrDefault(File.Exists);
  }

  private string? CommandPath(string id) => CommandPath(id, settings);
  /// <summary>
  /// The order is: a valid custom path, the Codex-specific locations, the CLI bundled with the
  /// DeepSeek desktop app, then the user's .local\bin and every fully qualified PATH entry. Only
  /// DeepSeek accepts a .cmd, and it looks for both dsh.exe and dsh.cmd.
  /// </summary>
  internal static string? CommandPath(string id, JsonObject settings)
  {
    // An explicitly chosen custom command should not silently become a
    // different terminal that the user never chose for this agent.
    if (settings[id + "Bin"]?.GetValue<string>() is { } custom && Path.IsPathFullyQualified(custom)
      && (Path.GetExtension(custom).Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
        (id == "deepseek" && Path.GetExtension(custom).Equals(".cmd", StringComparison.OrdinalIgnoreCase))) &&
      File.Exists(custom)) return custom;
    // A non-empty but unusable custom Codex path returns null instead of falling back to another
    // binary.
    if (id == "codex" && !string.IsNullOrEmpty(settings[id + "Bin"]?.GetValue<string>())) return null;
    var stable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin");
    if (id == "codex")
    {
      var npm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm", "node_modules", "@openai");
      var candidates = new[] {
        Path.Combine(stable, "codex.exe"),
        Path.Combine(npm, "codex", "node_modules", "@openai", "codex-win32-x64", "vendor", "x86_64-pc-windows-msvc", "codex", "codex.exe"),
        Path.Combine(npm, @"codex-win32-x64\vendor\x86_64-pc-windows-msvc\codex\codex.exe")
      };
      // These are Codex's real platform binaries.
      if (candidates.FirstOrDefault(File.Exists) is { } nativeCodex) return nativeCodex;
    }
    if (id == "deepseek" && DesktopPath("deepseek", settings) is { } deepSeekDesktop)
    {
      var cli = Path.Combine(Path.GetDirectoryName(deepSeekDesktop)!, "resources", "runtime", "cli", "bin", "dsh.cmd");
      if (File.Exists(cli)) return cli;
    }
    return new[] { stable }.Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
      .Select(folder => folder.Trim().Trim('"')).Where(Path.IsPathFullyQualified)
      .SelectMany(folder => (id == "deepseek" ? new[] { "dsh.exe", "dsh.cmd" } : [id + ".exe"]).Select(name => Path.Combine(folder, name)))
      .FirstOrDefault(File.Exists);
  }

  /// <summary>
  /// Builds one command line. Each path must be fully qualified and free of quotes. Trailing
  /// backslashes are doubled so the closing quote stays a quote: "C:\dir\" ends as "C:\dir\\"
  /// followed by the quote, and the receiver reads it back as C:\dir\.
  /// </summary>
  internal static string BuildAcpCommand(string node, string script, string cli, string home, string state, bool mobileApprovals)
  {
    static string Quoted(string path)
    {
      if (!Path.IsPathFullyQualified(path) || path.Contains('"')) throw new IOException("无效的 ACP 启动路径。");
      return $"\"{path}{new string('\\', path.Length - path.TrimEnd('\\').Length)}\"";
    }
    return $"{Quoted(node)} {Quoted(script)} acp --dsh {Quoted(cli)} --home {Quoted(home)} --state-dir {Quoted(state)}{(mobileApprovals ? " --mobile-approvals" : "")}";
  }

  private async Task LaunchAgent(string id, string? selectedDeepSeekHome = null)
  {
    if (id is "deepseekDesktop" or "deepseekTerminal" && settings["deepseekEnabled"]?.GetValue<bool>() != true) throw new IOException("请先开启 DeepSeek 的手机连接。");
    // The working folder is the first available project, falling back to the user profile.
    var workspace = (await Projects("list"))?.AsArray().FirstOrDefault(item => item?["available"]?.GetValue<bool>() == true)?["path"]?.GetValue<string>() ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    // An explicitly selected home wins, then the first configured home, then the default .dsh
    // folder.
    var deepSeekHome = selectedDeepSeekHome ?? settings["deepseekHomes"]?.AsArray().FirstOrDefault()?.GetValue<string>()
      ?? Path.Combine(userProfile, ".dsh");
    var node = Path.Combine(AppContext.BaseDirectory, "runtime", "node.exe");
    switch (id)
    {
      case "codexTerminal":
        LaunchTerminal(workspace, Required(CommandPath("codex")));
        break;
      case "claudeTerminal":
        LaunchTerminal(workspace, Required(CommandPath("claude")), useCalviRioHelper: true);
        break;
      case "deepseekTerminal":
        // The shared DeepSeek terminal runs the bundled Node script, which receives this app's
        // state folder, the chosen home and the working folder.
        LaunchTerminal(workspace, node, [Path.Combine(AppContext.BaseDirectory, "host", "deepseek-cli.mjs"), "terminal", "--state-dir", root, "--home", deepSeekHome, "--cwd", workspace], useCalviRioHelper: true);
        break;
      case "codexDesktop":
        Process.Start(StartInfo(Required(DesktopPath("codex")), workspace))?.Dispose();
        break;
      case "claudeDesktop":
        Process.Start(StartInfo(Required(DesktopPath("claude")), workspace))?.Dispose();
        break;
      case "deepseekDesktop":
        var desktop = StartInfo(Required(DesktopPath("deepseek")), workspace);
        // The desktop app receives the chosen home and this app's state folder through environment
        // variables.
        desktop.Environment["DSH_HOME"] = deepSeekHome;
        desktop.Environment["CALVIRIO_STATE_DIR"] = root;
        Process.Start(desktop)?.Dispose();
        break;
      default:
        throw new InvalidOperationException("未知的 Agent 启动入口。");
    }
    // The target is saved only when it differs from the last one, which avoids rewriting the
    // config file on every launch.
    if (settings["lastOpenedTarget"]?.GetValue<string>() != id)
    {
      settings["lastOpenedTarget"] = id;
      SaveSettings();
    }
  }
  /// <summary>
  /// Always opens a new Windows Terminal window with a single tab. The terminal is looked up at its
  /// app execution alias in local app data, and a missing alias is an error. The helper variable
  /// passes this process's own path on to the launched command.
  /// </summary>
  private void LaunchTerminal(string cwd, string executable, string[]? args = null, bool useCalviRioHelper = false)
  {
    var wt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "wt.exe");
    if (!File.Exists(wt)) throw new IOException("请安装 Windows Terminal 后重试。");
    var commandArguments = new[] { "-w", "new", "new-tab", "-d", cwd, executable }.Concat(args ?? []).ToArray();
    var info = StartInfo(wt, cwd, commandArguments);
    if (useCalviRioHelper) info.Environment["CALVIRIO_WINDOWS_HELPER"] = Environment.ProcessPath!;
    Process.Start(info)?.Dispose();
  }

  /// <summary>
  /// Arguments go through ArgumentList, so each one is quoted separately and no shell interprets
  /// them.
  /// </summary>
  private static ProcessStartInfo StartInfo(string file, string directory, params string[] args)
  {
    var info = new ProcessStartInfo(file) { UseShellExecute = false, WorkingDirectory = directory };
    foreach (var argument in args) info.ArgumentList.Add(argument);
    return info;
  }
  private static string Required(string? value) => value ?? throw new IOException("Agent 未安装或共享服务尚未就绪。");

  /// <summary>
  /// The JSON names are lowercase so the page reads these entries the same way as the anonymous
  /// objects in Snapshot.
  /// </summary>
  private sealed record HandoffEntry(
    [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("state")] string State,
    [property: System.Text.Json.Serialization.JsonPropertyName("detail")] string Detail);
}
