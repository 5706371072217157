using System.Diagnostics;
using System.IO;

namespace EvsaVan;

internal static class SelfUpdater
{
    /// <summary>
    /// Stages the approved build and hands over to it; the new process replaces this exe and
    /// reports the outcome. Any failure throws before anything is started.
    /// </summary>
    public static async Task StageAndLaunchAsync(
        ApiClient api, RemoteActionEnvelope action, AgentConfiguration config, CancellationToken cancellation)
    {
        Directory.CreateDirectory(Paths.UpdateDirectory);
        string staged = Path.Combine(Paths.UpdateDirectory, "EvsaVan-" + action.Payload.Version + ".exe");
        await api.DownloadAsync(action.Payload.DownloadUrl, staged, action.Payload.Size, cancellation);
        RustDeskManager.VerifySha256(staged, action.Payload);
        Process.Start(new ProcessStartInfo(staged, $"--finish-update {action.Id} \"{Environment.ProcessPath}\"") { UseShellExecute = false });
    }
}
