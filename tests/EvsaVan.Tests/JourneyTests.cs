using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace EvsaVan.Tests;

/// <summary>
/// Each use of EvsaVan run as a new user would: EvsaVan.exe under Mono and Xvfb against the stand-ins.
/// </summary>
[Collection("stand")]
public sealed class JourneyTests(Stand stand)
{
    /// <summary>
    /// Read on each use, so it shows the RustDesk ID present at that moment and throws once the
    /// RustDesk folder is gone.
    /// </summary>
    private string RustDeskId => File.ReadAllText(Path.Combine(stand.Work, "RustDesk", "id"));

    [Fact]
    public void ConsentWindowStartsTemporarySupportThatEndsWhenItsMessageCloses()
    {
        // Permanent support left by an earlier test would make the window offer the disable
        // button, which the assertion below requires to be absent.
        stand.Removed();
        Process window = stand.EvsaVan("");
        Stand.Click("Solo esta vez");
        Assert.Equal("", Stand.Xdotool("search --name \"^Deshabilitar soporte\""));
        // Find matches from the start of a window name, so this prefix is enough.
        Stand.Click("Autorizo c");
        // The mark is taken before the click, so requests from earlier tests can never match.
        int mark = stand.Requests.Length;
        Stand.Click("Autorizar soporte");
        Assert.True(window.WaitForExit(15000));

        string registration = stand.Expect(mark, "/register/", "support_mode=temporary");
        Assert.Contains("media_permission=granted", registration);
        string heartbeat = stand.Expect(mark, "/heartbeat/", "auto_start=false");
        Assert.Contains("rustdesk_id=" + RustDeskId, heartbeat);
        Assert.True(File.Exists(Paths.TemporaryConfig));
        // This is queued only after registration was seen, so the temporary agent is the one that
        // answers it, and it must refuse with this exact text.
        string update = stand.Queue("{\"action\":\"update_rustdesk\",\"file\":\"rustdesk.exe\"}");
        stand.Expect(mark, $"/actions/{update}/result/", "state=failed", "error=El modo temporal no admite actualización automática de RustDesk.");

        mark = stand.Requests.Length;
        // Closing the message ends temporary support, so OK is clicked until a /disable/ request
        // arrives after the new mark.
        Stand.Dismiss(() => stand.Requests.Skip(mark).Any(r => r.Contains("/disable/")));
        Stand.WaitFor(() => !File.Exists(Paths.TemporaryConfig) && !Directory.Exists(Path.Combine(stand.Work, "RustDesk")));
        // pgrep exits 1 only when no process has the temporary config path on its command line.
        Stand.WaitFor(() => { using Process agents = stand.Start("pgrep", $"-f \"{Paths.TemporaryConfig}\""); agents.WaitForExit(); return agents.ExitCode == 1; });
    }

    [Fact]
    public void PermanentSetupRegistersInstallsRustDeskAndStartsTheTask()
    {
        stand.Removed();
        int mark = stand.Requests.Length;
        stand.Permanent();

        string registration = stand.Expect(mark, "/register/", "support_mode=permanent");
        Assert.Contains("auto_start=true", registration);
        Assert.Contains("media_permission=granted", registration);
        string heartbeat = stand.Expect(mark, "/heartbeat/", "rustdesk_version=1.3.9");
        Assert.Contains("rustdesk_id=" + RustDeskId, heartbeat);
        // The permanent config on disk must not parse as JSON; it is read back only through
        // SecretStore.Load.
        Assert.ThrowsAny<JsonException>(() => JsonDocument.Parse(File.ReadAllBytes(Paths.PermanentConfig)));
        Assert.Equal(Stand.ApiBase, SecretStore.Load(Paths.PermanentConfig, true).ApiBase);
        Assert.Contains($"--agent \"{Paths.PermanentConfig}\"", File.ReadAllText(stand.Task + ".cmd"));
    }

    [Fact]
    public void AgentSendsTheFullInventoryFirstAndLighterHeartbeatsEveryFifteenSeconds()
    {
        stand.Permanent();
        // End and Run restart the agent, so its first heartbeat after the mark carries the full
        // inventory again.
        stand.Schtasks("/End");
        int mark = stand.Requests.Length;
        stand.Schtasks("/Run");

        string first = stand.Expect(mark, "/heartbeat/");
        // Timed from when the first heartbeat is seen. The 0.5 s polling adds lag, so the range is
        // 13–30 s around the 15 s floor rather than exactly 15.
        var clock = Stopwatch.StartNew();
        foreach (string key in new[] { "installed_programs", "running_processes", "windows_services", "windows_update", "network_info" })
            Assert.Contains(key + "=", first);
        // The search starts just past the first heartbeat, so it cannot match that heartbeat
        // again.
        string second = stand.Expect(Array.IndexOf(stand.Requests, first) + 1, "/heartbeat/");
        Assert.InRange(clock.Elapsed.TotalSeconds, 13, 30);
        Assert.DoesNotContain("installed_programs", second);
    }

    [Fact]
    public void AgentRunsQueuedActionsAndReportsEachOutcome()
    {
        stand.Permanent();
        int mark = stand.Requests.Length;
        string restart = stand.Queue("{\"action\":\"restart\"}");
        string unknown = stand.Queue("{\"action\":\"format_c\"}");
        string update = stand.Queue("{\"action\":\"update_rustdesk\",\"file\":\"rustdesk.exe\"}");
        string inventory = stand.Queue("{\"action\":\"refresh_inventory\"}");

        stand.Expect(mark, $"/actions/{restart}/result/", "state=running");
        stand.Expect(mark, $"/actions/{restart}/result/", "state=succeeded");
        Assert.Contains("/r /t 30", File.ReadAllText(Path.Combine(stand.Work, "shutdown.log")));
        stand.Expect(mark, $"/actions/{unknown}/result/", "state=failed", "error=Operación no permitida por Elbevan Agent.");
        stand.Expect(mark, $"/actions/{update}/result/", "state=succeeded");
        Assert.Empty(Directory.GetFiles(Paths.UpdateDirectory, "rustdesk-*"));
        Assert.NotEqual("", RustDeskId);
        // The heartbeat is searched from the "running" report on, which ties the full inventory to
        // this refresh.
        int running = Array.IndexOf(stand.Requests, stand.Expect(mark, $"/actions/{inventory}/result/", "state=running"));
        Assert.Contains("installed_programs", stand.Expect(running, "/heartbeat/"));
        stand.Expect(mark, $"/actions/{inventory}/result/", "state=succeeded");
    }

    [Fact]
    public void AgentUpdatesItselfOnlyToTheApprovedBuild()
    {
        stand.Permanent();
        // The copy differs from the running EvsaVan.exe only by a trailing line, so the byte
        // comparisons below tell the two builds apart.
        byte[] build = [.. File.ReadAllBytes(stand.Exe), .. "build 0.2.1\n"u8.ToArray()];
        File.WriteAllBytes(Path.Combine(stand.Served, "EvsaVan-0.2.1.exe"), build);
        string oldAgent = stand.AgentPid;
        int mark = stand.Requests.Length;
        // This has the right URL and size but a hash that does not belong to the file.
        string forged = stand.Queue("{\"action\":\"update_agent\",\"payload\":{\"version\":\"0.2.1\",\"downloadUrl\":\""
            + Stand.ApiBase + "/files/EvsaVan-0.2.1.exe\",\"size\":" + build.Length + ",\"sha256\":\"" + new string('0', 64) + "\"}}");
        string approved = stand.Queue("{\"action\":\"update_agent\",\"file\":\"EvsaVan-0.2.1.exe\"}");

        // The update must be refused at the SHA-256 check and leave the installed exe untouched.
        stand.Expect(mark, $"/actions/{forged}/result/", "state=failed", "SHA-256");
        Assert.NotEqual(build, File.ReadAllBytes(stand.Exe));
        string succeeded = stand.Expect(mark, $"/actions/{approved}/result/", "state=succeeded");
        Assert.Equal(build, File.ReadAllBytes(stand.Exe));
        stand.Expect(Array.IndexOf(stand.Requests, succeeded), "/heartbeat/");
        // After the swap, heartbeats must come from a new agent process.
        Assert.NotEqual(oldAgent, stand.AgentPid);
    }

    [Fact]
    public void DisableButtonRemovesPermanentSupport()
    {
        stand.Permanent();
        string agent = stand.AgentPid;
        stand.EvsaVan("");
        int mark = stand.Requests.Length;
        Stand.Click("Deshabilitar soporte");

        stand.Expect(mark, "/disable/");
        Stand.Dismiss(() => !File.Exists(Paths.PermanentConfig));
        Assert.False(File.Exists(stand.Task + ".cmd"));
        Assert.False(Directory.Exists(Path.Combine(stand.Work, "RustDesk")));
        // An agent that has exited but not been reaped has an empty cmdline, so that also counts
        // as ended.
        Stand.WaitFor(() => !File.Exists($"/proc/{agent}/cmdline") || File.ReadAllText($"/proc/{agent}/cmdline") == "", 30, "fin del Agent");
        Process window = stand.EvsaVan("");
        Stand.Find("Autorizar soporte");
        Assert.Equal("", Stand.Xdotool("search --name \"^Deshabilitar soporte\""));
        // The window stays open until it is killed here.
        window.Kill();
    }
}
