using System.IO;

namespace EvsaVan;

internal static class Paths
{
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elbevan");

    public static readonly string PermanentConfig = Path.Combine(Root, "agent.dat");

    /// <summary>
    /// Kept apart from the permanent config, so that AgentWorker sees temporary mode.
    /// </summary>
    public static readonly string TemporaryConfig = Path.Combine(Path.GetTempPath(), "Elbevan", "agent-temporary.dat");

    public static readonly string UpdateDirectory = Path.Combine(Root, "updates");

    /// <summary>
    /// RustDesk's default install place, made absolute for the config when ProgramFiles is empty.
    /// </summary>
    public static readonly string RustDesk = Path.GetFullPath(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RustDesk", "rustdesk.exe"));
}
