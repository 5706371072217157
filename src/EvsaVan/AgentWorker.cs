/*
 * Runs as a hosted background service that loads the device identity once and then loops, posting
 * heartbeats with machine telemetry at an interval the server chooses. Each cycle first checks the
 * parent process; if it has exited, the agent tears itself down. A heartbeat carries a full
 * inventory at most every ten minutes. A reply may carry a remote action, which ExecuteAction runs
 * and reports; only a launched agent update ends the loop. The permanent flag, derived from the
 * config path, is passed along and blocks update actions in temporary mode.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO;

namespace EvsaVan;

internal sealed class AgentWorker(AgentOptions options, ILogger<AgentWorker> logger, IHostApplicationLifetime lifetime) : BackgroundService
{
    private readonly AgentOptions _options = options;
    private readonly ILogger<AgentWorker> _logger = logger;
    private readonly IHostApplicationLifetime _lifetime = lifetime;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Permanent mode means the config path resolves to the permanent config file. The
        // comparison ignores case, so a relative path or a different casing that resolves to that
        // same file still counts.
        bool permanent = Path.GetFullPath(_options.ConfigPath).Equals(
            Path.GetFullPath(Paths.PermanentConfig), StringComparison.OrdinalIgnoreCase);
        AgentConfiguration config;
        try
        {
            // Without a loadable identity there is nothing to authenticate with, so the worker
            // ends, and the host with it, instead of retrying.
            config = SecretStore.Load(_options.ConfigPath, permanent);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "No se pudo cargar la identidad del dispositivo");
            _lifetime.StopApplication();
            return;
        }
        using var api = new ApiClient(config.ApiBase, config.AgentToken);
        // MinValue makes the very first heartbeat carry a full inventory.
        DateTime nextInventory = DateTime.MinValue;
        // Used until the first successful reply supplies the server's interval.
        int heartbeatSeconds = 30;
        while (!stoppingToken.IsCancellationRequested)
        {
            // When the parent process is gone, the agent disables itself on the server, uninstalls
            // RustDesk, stops the host and deletes its config; a failed server call does not stop
            // the local cleanup.
            if (_options.ParentPid > 0 && !IsRunning(_options.ParentPid))
            {
                try { await api.DisableAsync(stoppingToken); } catch { }
                await RustDeskManager.UninstallAsync(config.RustDeskPath);
                _lifetime.StopApplication();
                try { File.Delete(_options.ConfigPath); return; } catch { return; }
            }
            try
            {
                string rustDeskId = await RustDeskManager.GetIdAsync(config.RustDeskPath, stoppingToken);
                bool fullInventory = DateTime.UtcNow >= nextInventory;
                HeartbeatResponse response = await api.HeartbeatAsync(
                    MachineInfo.Collect(rustDeskId, config.RustDeskPath, permanent, config.MediaConsent, fullInventory), stoppingToken);
                // This is only reached after a successful post, so a failed full heartbeat leaves
                // the deadline unchanged and the next cycle tries the full inventory again.
                if (fullInventory) nextInventory = DateTime.UtcNow.AddMinutes(10);
                // Keeps the server value within 15–300 seconds. For example, 5 becomes 15, 600
                // becomes 300, and a missing value of 0 becomes 15.
                heartbeatSeconds = Math.Clamp(response.HeartbeatSeconds, 15, 300);
                if (response.Action is not null && await ExecuteAction(api, config, response.Action, permanent, stoppingToken))
                {
                    _lifetime.StopApplication();
                    return;
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception exception) { _logger.LogWarning(exception, "Heartbeat falló"); }
            // This line is outside the try, so cancelling during the wait throws out of
            // ExecuteAsync rather than looping again.
            await Task.Delay(TimeSpan.FromSeconds(heartbeatSeconds), stoppingToken);
        }
    }

    private static bool IsRunning(int pid)
    {
        // Any exception, such as no process with that id, counts as not running.
        try { return !Process.GetProcessById(pid).HasExited; } catch { return false; }
    }

    /// <summary>
    /// Returns true only after an agent update has been staged and launched, telling the loop to
    /// stop the host. Every other outcome returns false, including failures, which are reported to
    /// the server instead of thrown.
    /// </summary>
    private static async Task<bool> ExecuteAction(
        ApiClient api, AgentConfiguration config, RemoteActionEnvelope action, bool permanent,
        CancellationToken cancellation)
    {
        // This report sits outside the try, so if it fails the action never runs and the exception
        // reaches the heartbeat loop's warning handler.
        await api.ReportActionAsync(action.Id, "running", cancellation: cancellation);
        try
        {
            switch (action.Action)
            {
                // Both power actions go through shutdown.exe with a 30-second delay and a
                // 15-second process timeout.
                case "restart": await RustDeskManager.RunAsync("shutdown.exe", "/r /t 30 /d p:4:1 /c \"Reinicio solicitado por Multiservicios Elbevan\"", 15000, cancellation); break;
                case "shutdown": await RustDeskManager.RunAsync("shutdown.exe", "/s /t 30 /d p:4:1 /c \"Apagado solicitado por Multiservicios Elbevan\"", 15000, cancellation); break;
                case "refresh_inventory":
                    string rustDeskId = await RustDeskManager.GetIdAsync(config.RustDeskPath, cancellation);
                    // Forces a full-inventory heartbeat at once. Its response is discarded, so any
                    // action it carries is ignored.
                    await api.HeartbeatAsync(MachineInfo.Collect(rustDeskId, config.RustDeskPath, permanent, config.MediaConsent, true), cancellation); break;
                case "update_agent":
                    if (!permanent) throw new InvalidOperationException("El modo temporal no admite actualización automática del Agent.");
                    await SelfUpdater.StageAndLaunchAsync(api, action, config, cancellation);
                    // Returns before the success report, so the server only ever sees "running"
                    // for this action.
                    return true;
                case "update_rustdesk":
                    if (!permanent) throw new InvalidOperationException("El modo temporal no admite actualización automática de RustDesk.");
                    Directory.CreateDirectory(Paths.UpdateDirectory);
                    string installer = Path.Combine(Paths.UpdateDirectory, "rustdesk-" + action.Payload.Version + ".download");
                    await api.DownloadAsync(action.Payload.DownloadUrl, installer, action.Payload.Size, cancellation);
                    await RustDeskManager.InstallApprovedUpdateAsync(installer, action.Payload, config, cancellation);
                    // A delete failure is ignored and leaves the installer in the update
                    // directory.
                    try { File.Delete(installer); } catch { }
                    break;
                // Any action name not listed here is reported as failed with this message.
                default: throw new InvalidOperationException("Operación no permitida por Elbevan Agent.");
            }
            await api.ReportActionAsync(action.Id, "succeeded", "La operación fue completada por Windows.", cancellation: cancellation);
        }
        catch (Exception exception) { await api.ReportActionAsync(action.Id, "failed", error: exception.Message, cancellation: cancellation); }
        return false;
    }
}
