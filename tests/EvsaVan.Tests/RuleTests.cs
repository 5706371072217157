using System.IO;
using System.Net;
using System.Text;

namespace EvsaVan.Tests;

/// <summary>
/// The rules that EvsaVan rests on, through the classes that its modes call.
/// </summary>
[Collection("stand")]
public sealed class RuleTests(Stand stand)
{
    [Fact]
    public async Task RegistrationWithAnUnknownInviteFailsWithTheServersText()
    {
        using var api = new ApiClient(Stand.ApiBase);
        // The server's refusal text becomes the exception message unchanged.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => api.RegisterAsync("desconocida", "permanent", false, default));
        Assert.Equal("La invitación no es válida o ya fue usada.", refused.Message);
    }

    /// <summary>
    /// Only an "error" member is taken as the message; "detail" or a body that is not JSON falls
    /// back to the HTTP status.
    /// </summary>
    [Theory]
    [InlineData("{\"error\":\"Token vencido.\"}", "Token vencido.")]
    [InlineData("{\"detail\":\"Token vencido.\"}", "Elbevan Server respondió HTTP 401.")]
    [InlineData("<html>401</html>", "Elbevan Server respondió HTTP 401.")]
    public async Task ErrorBodiesBecomeTheServersTextOrTheHttpError(string body, string message)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:5480/");
        listener.Start();
        // The listener answers one request only, so a second call from DisableAsync would go
        // unanswered.
        Task answer = listener.GetContextAsync().ContinueWith(context =>
        {
            context.Result.Response.StatusCode = 401;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Result.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Result.Response.Close();
        });
        using var api = new ApiClient("http://localhost:5480/api", "token");
        Exception error = await Assert.ThrowsAnyAsync<Exception>(() => api.DisableAsync());
        Assert.Equal(message, error.Message);
        // Awaited so that a fault in the handler fails the test.
        await answer;
    }

    [Theory]
    [InlineData("http://localhost:5443/soporte/api/v1/files/rustdesk.exe", 5632, "no está autorizado")]
    [InlineData("https://otro.example/files/rustdesk.exe", 5632, "no está autorizado")]
    [InlineData("https://localhost:5443/soporte/api/v1/files/rustdesk.exe", 1, "tamaño anunciado")]
    public async Task DownloadsComeOnlyOverHttpsFromTheApiHostWithTheAnnouncedSize(string url, long size, string message)
    {
        string target = Path.Combine(stand.Work, "download.tmp");
        using var api = new ApiClient(Stand.ApiBase, "token");
        Exception refused = await Assert.ThrowsAnyAsync<Exception>(() => api.DownloadAsync(url, target, size, default));
        Assert.Contains(message, refused.Message);
        Assert.False(File.Exists(target));
    }

    [Fact]
    public async Task AnInstallerThatIsNotTheApprovedOneIsNeverRun()
    {
        string installer = Path.Combine(stand.Served, "rustdesk.exe");
        // An empty URL and a hash that does not match the served installer must throw
        // InvalidDataException before anything lands at the RustDesk path.
        var payload = new UpdatePayload("1.3.9", "", new FileInfo(installer).Length, new string('0', 64));
        var config = new AgentConfiguration(Stand.ApiBase, "token", Paths.RustDesk, false);
        await Assert.ThrowsAsync<InvalidDataException>(() => RustDeskManager.InstallApprovedUpdateAsync(installer, payload, config, default));
        Assert.False(File.Exists(Paths.RustDesk));
    }

    [Fact]
    public void AgentKeepsRunningWhenTheServerIsDownButEndsWithoutAnIdentity()
    {
        string config = Path.Combine(stand.Work, "down.dat");
        // No server is started on port 5499, so every heartbeat fails, yet the agent must keep
        // running.
        SecretStore.Save(config, new AgentConfiguration("https://localhost:5499/api", "token", "", false), false);
        var log = new StringBuilder();
        var agent = stand.EvsaVan($"--agent \"{config}\"", line => { lock (log) log.AppendLine(line); });
        Stand.WaitFor(() => { lock (log) return log.ToString().Contains("Heartbeat falló"); });
        Assert.False(agent.HasExited);
        agent.Kill();
        // With no config file there is no identity, so the agent must exit by itself within 60 s.
        Assert.True(stand.EvsaVan($"--agent \"{Path.Combine(stand.Work, "missing.dat")}\"").WaitForExit(60000));
    }
}
