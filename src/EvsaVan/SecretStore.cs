using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace EvsaVan;

internal static class SecretStore
{
    /// <summary>
    /// The permanent config is protected for the machine, since the SYSTEM task reads what the
    /// administrator wrote; a temporary one only for the current user.
    /// </summary>
    public static void Save(string path, AgentConfiguration config, bool permanent)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(config, Json.Options), null, Scope(permanent)));
    }

    public static AgentConfiguration Load(string path, bool permanent) =>
        JsonSerializer.Deserialize<AgentConfiguration>(
            ProtectedData.Unprotect(File.ReadAllBytes(path), null, Scope(permanent)), Json.Options)
        ?? throw new InvalidDataException("La identidad del dispositivo no es válida.");

    private static DataProtectionScope Scope(bool permanent) =>
        permanent ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
}
