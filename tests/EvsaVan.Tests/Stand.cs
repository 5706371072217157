/*
 * Builds a disposable end-to-end environment for EvsaVan. The constructor clears the permanent
 * config folder, copies the test assemblies into a fresh temp work folder, appends an enrollment
 * block to EvsaVan.exe, and stages a rustdesk stub for serving. It then starts the server script
 * and splits its output into requests at blank lines. Tests launch EvsaVan under mono, wait with
 * Expect for matching requests, and drive Mono's windows through xdotool. Test parallelization is
 * switched off because every test shares one server port and one config folder.
 */
using System.Diagnostics;
using System.IO;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvsaVan.Tests;

/// <summary>
/// xUnit gives every test class in the "stand" collection the same Stand instance.
/// </summary>
[CollectionDefinition("stand")]
public sealed class StandCollection : ICollectionFixture<Stand>;

/// <summary>
/// A new user's machine: the server's stand-in, a work folder with an enrolled EvsaVan.exe, and
/// stubs/bin first on PATH. The server's requests are kept as one text each, its members a line.
/// </summary>
public sealed class Stand : IDisposable
{
    public const string ApiBase = "https://localhost:5443/soporte/api/v1";
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    /// <summary>
    /// The "N" format is 32 hex digits with no hyphens, so each Stand gets its own folder name.
    /// </summary>
    public readonly string Work = Path.Combine(Path.GetTempPath(), "evsavan-" + Guid.NewGuid().ToString("N"));
    public string Served => Path.Combine(Work, "served");
    public string Exe => Path.Combine(Work, "EvsaVan.exe");
    public string Task => Path.Combine(Work, "tasks", "Elbevan_Agent");
    private readonly List<string> _requests = [];

    public Stand()
    {
        // Config left over from an earlier run would make Permanent return at once without setting
        // anything up.
        Forget(Path.GetDirectoryName(Paths.PermanentConfig)!);
        Directory.CreateDirectory(Served);
        // File.Copy does not overwrite, so it throws if a file name appears twice.
        foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll").Append(typeof(Paths).Assembly.Location))
            File.Copy(file, Path.Combine(Work, Path.GetFileName(file)));
        // The invite "prueba" matches the --invites value the server is started with below.
        File.AppendAllText(Exe, "\nELBEVAN_ENROLLMENT_V1\n{\"invite\":\"prueba\",\"apiBase\":\"" + ApiBase + "\"}\n");
        // The server is given this folder through --files, so it offers the stub for download.
        File.Copy(Path.Combine(Root, "stubs", "RustDesk", "bin", "Debug", "net48", "rustdesk.exe"), Path.Combine(Served, "rustdesk.exe"));
        // The server answers 5 s, which the agent raises to its floor of 15 s.
        string request = "";
        // Non-blank lines are trimmed and joined with \n until a blank line closes the request;
        // "POST /a", "  x: 1", "" becomes "POST /a\nx: 1".
        Start("bash", $"\"{Root}/stubs/ElbevanServer/start.sh\" --urls https://localhost:5443 --invites prueba --files \"{Served}\" --heartbeat 5", line =>
        {
            if (line != "") request += (request == "" ? "" : "\n") + line.Trim();
            else if (request != "")
            {
                lock (_requests) _requests.Add(request);
                request = "";
            }
        });
        using var http = new HttpClient();
        // Any HTTP status counts as ready, since GetAsync throws only when it cannot connect; it
        // polls for up to 120 s.
        WaitFor(() => { try { http.GetAsync(ApiBase + "/files/none").Result.Dispose(); return true; } catch { return false; } }, 120);
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can index it while output threads keep
    /// adding.
    /// </summary>
    public string[] Requests { get { lock (_requests) return [.. _requests]; } }

    public Process Start(string file, string arguments, Action<string>? line = null)
    {
        var info = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false, WorkingDirectory = Work, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // The colon is the Unix PATH separator; the stubs in stubs/bin shadow any real tools of
        // the same name.
        info.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + info.EnvironmentVariables["PATH"];
        info.EnvironmentVariables["SCHTASKS_DIR"] = Path.GetDirectoryName(Task);
        Process process = Process.Start(info)!;
        // A null Data marks the end of the stream and is dropped.
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) line?.Invoke(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) line?.Invoke(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public Process EvsaVan(string arguments, Action<string>? line = null) => Start("mono", $"\"{Exe}\" {arguments}", line);

    public void Schtasks(string operation) =>
        Start(Path.Combine(Root, "stubs", "bin", "schtasks.exe"), operation + " /TN \"Elbevan Agent\"").WaitForExit();

    /// <summary>
    /// The pid file sits beside the task path given to the stubs through SCHTASKS_DIR; reading it
    /// throws until it exists.
    /// </summary>
    public string AgentPid => File.ReadAllText(Task + ".pid").Trim();

    /// <summary>
    /// Posts the JSON to the queue and returns the "id" string from the reply.
    /// </summary>
    public string Queue(string json)
    {
        using var http = new HttpClient();
        using var response = http.PostAsync(ApiBase + "/queue/", new StringContent(json, System.Text.Encoding.UTF8, "application/json")).Result;
        return System.Text.Json.JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement.GetProperty("id").GetString()!;
    }

    /// <summary>
    /// The first request from index <paramref name="after"/> on that has all the given parts.
    /// </summary>
    public string Expect(int after, params string[] parts)
    {
        string? found = null;
        // The parts are matched as plain substrings, and every request from index after onward is
        // rescanned every 500 ms for up to 90 s.
        WaitFor(() => (found = Requests.Skip(after).FirstOrDefault(r => parts.All(r.Contains))) is not null, 90, string.Join(" ", parts));
        return found!;
    }

    public static void WaitFor(Func<bool> condition, int seconds = 60, string what = "")
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            // The condition is checked before the deadline, so a late success still passes.
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "Nunca llegó: " + what);
            Thread.Sleep(500);
        }
    }

    public static string Xdotool(string arguments)
    {
        using Process process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }

    /// <summary>
    /// The window that shows this text; Mono gives each control a window of its own.
    /// </summary>
    public static string Find(string text)
    {
        string id = "";
        // The ^ anchors the regex to the start of the window name, and the text is not escaped;
        // empty output means no such window yet.
        WaitFor(() => (id = Xdotool($"search --name \"^{text}\"").Split('\n')[0]) != "", 60, text);
        return id;
    }

    public static void Click(string text) => Xdotool($"mousemove --window {Find(text)} 5 8 click 1");

    /// <summary>
    /// Clicks OK on the process's message box until it ends.
    /// </summary>
    public static void Dismiss(Func<bool> ended) => WaitFor(() =>
    {
        // Each pass clicks the first window named exactly OK; ended, such as WaitForExit(1000),
        // may wait up to a second.
        string ok = Xdotool("search --name \"^OK$\"");
        if (ok != "") Xdotool($"mousemove --window {ok.Split('\n')[0]} 5 5 click 1");
        return ended();
    });

    /// <summary>
    /// Sets up permanent support unless it is there, and waits for its agent's first heartbeat.
    /// </summary>
    public void Permanent()
    {
        if (File.Exists(Paths.PermanentConfig)) return;
        // Taking the mark before launching means a heartbeat sent earlier cannot satisfy the wait.
        int mark = Requests.Length;
        Process setup = EvsaVan("--setup permanent --media-consent");
        Expect(mark, "/heartbeat/");
        Dismiss(() => setup.WaitForExit(1000));
    }

    /// <summary>
    /// Removes permanent support where it is set up.
    /// </summary>
    public void Removed()
    {
        if (!File.Exists(Paths.PermanentConfig)) return;
        Process disable = EvsaVan("--disable");
        Dismiss(() => disable.WaitForExit(1000));
    }

    public void Dispose()
    {
        // pkill -f matches full command lines, so every process started with the work path in its
        // arguments is ended.
        Process.Start("pkill", $"-f {Work}")!.WaitForExit();
        Forget(Path.GetDirectoryName(Paths.PermanentConfig)!);
        Forget(Work);
    }

    private static void Forget(string folder)
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>
    /// Trimming the slash first makes GetDirectoryName move up one level: for "/a/b/" it would
    /// otherwise return "/a/b".
    /// </summary>
    private static string FindRoot(string folder) =>
        Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);
}
