using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace EvsaVan;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case null:
                ApplicationConfiguration.Initialize();
                Application.Run(new MainForm());
                break;
            case "--setup": Elevated(() => SetupAsync(args.ElementAtOrDefault(1) == "permanent", args.Contains("--media-consent"))); break;
            case "--disable": Elevated(DisableAsync); break;
            case "--agent": RunAgent(args[1], args.ElementAtOrDefault(2) == "--parent" ? int.Parse(args[3]) : 0); break;
            case "--finish-update":
                // The staged build runs from the update folder; its libraries stand beside the exe
                // it replaces.
                AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
                    Path.Combine(Path.GetDirectoryName(args[2])!, new AssemblyName(e.Name).Name + ".dll") is var library && File.Exists(library)
                        ? Assembly.LoadFrom(library) : null;
                FinishUpdateAsync(args[1], args[2]).GetAwaiter().GetResult(); break;
        }
    }

    /// <summary>
    /// Starts this exe again with administrator rights; a declined prompt throws.
    /// </summary>
    internal static void RelaunchElevated(string arguments) =>
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!, arguments) { UseShellExecute = true, Verb = "runas" });

    /// <summary>
    /// The elevated modes tell the user their outcome, failures included.
    /// </summary>
    private static void Elevated(Func<Task<string>> work)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            MessageBox.Show(work().GetAwaiter().GetResult(), "EvsaVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo completar la operación.\n\n" + ex.Message, "EvsaVan", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Registers the device, keeps its identity, installs the approved RustDesk and starts the
    /// agent: through the scheduled task when permanent, else as a child that outlives this
    /// process only until it notices.
    /// </summary>
    private static async Task<string> SetupAsync(bool permanent, bool mediaConsent)
    {
        EnrollmentOverlay overlay = EnrollmentOverlayReader.Read();
        RegistrationResponse registration;
        using (var anonymous = new ApiClient(overlay.ApiBase))
            registration = await anonymous.RegisterAsync(overlay.Invite, permanent ? "permanent" : "temporary", mediaConsent, CancellationToken.None);
        var config = new AgentConfiguration(overlay.ApiBase, registration.AgentToken, Paths.RustDesk, mediaConsent);
        string configPath = permanent ? Paths.PermanentConfig : Paths.TemporaryConfig;
        SecretStore.Save(configPath, config, permanent);

        Directory.CreateDirectory(Paths.UpdateDirectory);
        string installer = Path.Combine(Paths.UpdateDirectory, "rustdesk-" + registration.RustDesk.Version + ".download");
        using (var api = new ApiClient(config.ApiBase, config.AgentToken))
            await api.DownloadAsync(registration.RustDesk.DownloadUrl, installer, registration.RustDesk.Size, CancellationToken.None);
        await RustDeskManager.InstallApprovedUpdateAsync(installer, registration.RustDesk, config, CancellationToken.None);
        try { File.Delete(installer); } catch { }

        string agent = $"--agent \"{configPath}\"";
        if (permanent)
        {
            string command = $"\"{Environment.ProcessPath}\" {agent}".Replace("\"", "\\\"");
            await Schtasks($"/Create /TR \"{command}\" /SC ONSTART /RU SYSTEM /RL HIGHEST /F");
            await Schtasks("/Run");
            return "El soporte remoto permanente quedó habilitado.";
        }
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"{agent} --parent {Process.GetCurrentProcess().Id}") { UseShellExecute = false });
        return "El soporte remoto está activo. Cierra este mensaje para terminarlo.";
    }

    /// <summary>
    /// A failed call to the server does not stop the local removal.
    /// </summary>
    private static async Task<string> DisableAsync()
    {
        AgentConfiguration config = SecretStore.Load(Paths.PermanentConfig, true);
        using (var api = new ApiClient(config.ApiBase, config.AgentToken))
            try { await api.DisableAsync(); } catch { }
        // A task that is not running, or that a failed setup never created, is no reason to stop.
        try { await Schtasks("/End"); } catch { }
        try { await Schtasks("/Delete /F"); } catch { }
        await RustDeskManager.UninstallAsync(config.RustDeskPath);
        File.Delete(Paths.PermanentConfig);
        return "El soporte remoto quedó deshabilitado.";
    }

    /// <summary>
    /// The agent ends when its worker does: the parent gone, no identity, or a self-update.
    /// </summary>
    private static void RunAgent(string configPath, int parentPid)
    {
        HostApplicationBuilder builder = Host.CreateApplicationBuilder();
        builder.Services.AddSingleton(new AgentOptions(configPath, parentPid));
        builder.Services.AddHostedService<AgentWorker>();
        using IHost host = builder.Build();
        host.Run();
    }

    /// <summary>
    /// Runs from the staged build: replaces the installed exe, which stays locked for a while
    /// after the old agent stops, reports the outcome and starts the task again.
    /// </summary>
    private static async Task FinishUpdateAsync(string actionId, string target)
    {
        AgentConfiguration config = SecretStore.Load(Paths.PermanentConfig, true);
        using (var api = new ApiClient(config.ApiBase, config.AgentToken))
        {
            try
            {
                for (int attempt = 1; ; attempt++)
                {
                    try { File.Copy(Environment.ProcessPath!, target, true); break; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && attempt < 30) { await Task.Delay(1000); }
                }
                await api.ReportActionAsync(actionId, "succeeded", "Elbevan Agent fue actualizado.");
            }
            catch (Exception ex) { await api.ReportActionAsync(actionId, "failed", error: ex.Message); }
        }
        await Schtasks("/Run");
    }

    /// <summary>
    /// Runs one schtasks.exe operation, such as "/Run", on the agent's task.
    /// </summary>
    private static Task<string> Schtasks(string operation) =>
        RustDeskManager.RunAsync("schtasks.exe", operation + " /TN \"Elbevan Agent\"", 15000, CancellationToken.None);
}
