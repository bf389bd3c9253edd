// Runs the built Program.exe under mono as the browser or the user starts it, each run with a HOME
// of its own: Mono keeps the registry under $HOME/.mono/registry.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// Tests the built Program.exe end to end by running it under mono, each run with a fresh temporary
/// HOME so that the registry it writes lands in files the test can read back. InstallTests checks
/// the scheme and browser-policy values after installing. JobTests share one StandInServer fixture,
/// which starts the built Server.exe on port 3000 and writes job files into its folder. The tests
/// then pass Program.exe an irmaestro link and read the events the server stored for that job.
/// </summary>
internal static class Launch {
    public static readonly string Root = FindRoot();
    /// <summary>
    /// The path is fixed to the Debug net48 build, so Program.exe must be built before the tests
    /// run.
    /// </summary>
    public static readonly string ProgramExe = Path.Combine(Root, "src", "bin", "Debug", "net48", "Program.exe");

    /// <summary>
    /// Walks up from the test assembly's folder to the first ancestor that holds
    /// src/Program.csproj.
    /// </summary>
    private static string FindRoot() {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "Program.csproj"))) dir = dir.Parent;
        return dir.FullName;
    }

    public static string NewFolder() {
        // GUID format "N" gives 32 hex digits with no dashes, so every call gets a new folder.
        // Nothing here deletes it.
        string path = Path.Combine(Path.GetTempPath(), "helper-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static Process Start(string home, string file, params string[] args) {
        // Only standard output is redirected, so the child's standard error still goes to the test
        // console.
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        // A null home keeps the inherited HOME, as the server and xdotool need.
        if (home != null) psi.Environment["HOME"] = home;
        return Process.Start(psi);
    }

    public static (int exit, string output) Wait(Process process) {
        // Reading starts before the wait so that a child filling the stdout pipe isn't blocked
        // until the 60-second timeout.
        var output = process.StandardOutput.ReadToEndAsync();
        bool exited = process.WaitForExit(60000);
        // Kills the whole process tree before the assertion fails, so that a hung run doesn't
        // outlive the test.
        if (!exited) process.Kill(true);
        Assert.True(exited, "timed out");
        return (process.ExitCode, output.Result);
    }

    public static (int exit, string output) Run(string home, params string[] args) {
        using Process process = Start(home, "mono", new[] { ProgramExe }.Concat(args).ToArray());
        return Wait(process);
    }

    public static string RegValue(string home, string key, string name) {
        // Each slash in key becomes a folder level, e.g. "software/classes/irmaestro" gives
        // <home>/.mono/registry/CurrentUser/software/classes/irmaestro/values.xml.
        string file = Path.Combine(home, ".mono", "registry", "CurrentUser", key, "values.xml");
        // Single throws if the name is missing or repeated. The name "" selects the key's default
        // value.
        return XDocument.Load(file).Root.Elements("value").Single(v => (string)v.Attribute("name") == name).Value;
    }
}

public class InstallTests {
    // The two local origins, then the apiBase of helper.json (this machine's stand-in server).
    private static readonly string[] Origins = { "http://localhost:3000", "http://127.0.0.1:3000", "http://127.0.0.1:3000" };

    private static JsonElement[] Policy(string home, string browser) {
        // The policy value is a JSON array held as a string, and each element is one protocol
        // entry.
        string value = Launch.RegValue(home, "software/policies/" + browser, "AutoLaunchProtocolsFromOrigins");
        return JsonDocument.Parse(value).RootElement.EnumerateArray().ToArray();
    }

    private static void AssertInstalled(string home, string output) {
        Assert.Contains("NorbeLio Helper is installed on this PC.", output);
        // The scheme key must carry an empty "URL Protocol" value. The open command must quote
        // both the exe path and %1.
        Assert.Equal("", Launch.RegValue(home, "software/classes/irmaestro", "URL Protocol"));
        Assert.Equal("\"" + Launch.ProgramExe + "\" \"%1\"", Launch.RegValue(home, "software/classes/irmaestro/shell/open/command", ""));
        foreach (string browser in new[] { "google/chrome", "microsoft/edge" }) {
            // Single also requires that each browser has exactly one irmaestro entry.
            JsonElement entry = Policy(home, browser).Single(e => e.GetProperty("protocol").GetString() == "irmaestro");
            Assert.Equal(Origins, entry.GetProperty("allowed_origins").EnumerateArray().Select(o => o.GetString()));
        }
    }

    [Theory]
    [InlineData(null)]
    [InlineData("--install")]
    [InlineData("/install")]
    public void Install_registers_the_scheme_and_the_browser_policies(string arg) {
        string home = Launch.NewFolder();
        // A null case runs Program.exe with no arguments at all, not with a null argument.
        var (exit, output) = Launch.Run(home, arg == null ? new string[0] : new[] { arg });
        Assert.Equal(0, exit);
        AssertInstalled(home, output);
    }

    [Fact]
    public void Install_keeps_other_protocols_and_replaces_its_own_origins() {
        string home = Launch.NewFolder();
        string chrome = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "policies", "google", "chrome");
        Directory.CreateDirectory(chrome);
        // Seeds Chrome's policy in Mono's values.xml layout with a foreign mailto entry and a
        // stale irmaestro entry.
        string before = "[{\"protocol\":\"mailto\",\"allowed_origins\":[\"https://mail.test\"]}," +
                        "{\"protocol\":\"irmaestro\",\"allowed_origins\":[\"https://old.test\"]}]";
        new XElement("values", new XElement("value", new XAttribute("name", "AutoLaunchProtocolsFromOrigins"),
            new XAttribute("type", "string"), before)).Save(Path.Combine(chrome, "values.xml"));

        var (exit, output) = Launch.Run(home, "--install");
        Assert.Equal(0, exit);
        AssertInstalled(home, output);
        JsonElement[] entries = Policy(home, "google/chrome");
        // Two entries mean the stale irmaestro entry was replaced rather than kept next to the new
        // one.
        Assert.Equal(2, entries.Length);
        // GetRawText compares exact JSON text, so the mailto entry must come back first, with the
        // same property order and no added whitespace.
        Assert.Equal("{\"protocol\":\"mailto\",\"allowed_origins\":[\"https://mail.test\"]}", entries[0].GetRawText());
    }

    [Fact]
    public void Link_without_a_token_gives_the_hint_then_installs() {
        string home = Launch.NewFolder();
        // The link has no token.
        var (exit, output) = Launch.Run(home, "irmaestro:open?job=5");
        Assert.Equal(0, exit);
        Assert.StartsWith("NorbeLio Helper: This program is started from NorbeLio.", output);
        AssertInstalled(home, output);
    }
}

/// <summary>The built stand-in server on 127.0.0.1:3000, where helper.json points Program.exe, with a jobs folder of its own.</summary>
public sealed class StandInServer : IDisposable {
    public readonly string Jobs = Launch.NewFolder();
    private readonly Process server;

    public StandInServer() {
        // A null home lets the server inherit HOME. Jobs is passed as the server's jobs folder,
        // and no port is passed, so it uses 3000.
        server = Launch.Start(null, "mono", Path.Combine(Launch.Root, "stubs", "server", "bin", "Debug", "net48", "Server.exe"), Jobs);
        // Polls until the port accepts a connection. Attempts 0 to 99 swallow the SocketException
        // and sleep 100 ms, so the fixture waits about 10 seconds before attempt 100 lets the
        // exception fail it.
        for (int attempt = 0; ; attempt++) {
            try {
                using (new TcpClient("127.0.0.1", 3000)) return;
            } catch (SocketException) when (attempt < 100) {
                Thread.Sleep(100);
            }
        }
    }

    public string NewJob(string payloadJson, string token = "secret") {
        string id = Guid.NewGuid().ToString("N");
        // payloadJson is spliced in raw and the token is not escaped, so both must already be
        // valid inside JSON.
        File.WriteAllText(Path.Combine(Jobs, id + ".json"), "{\"token\":\"" + token + "\",\"payload\":" + payloadJson + "}");
        return id;
    }

    public string[] EventTypes(string id, out JsonElement[] events) {
        // Throws if Program.exe posted no event, because then the .events file was never created.
        events = File.ReadAllLines(Path.Combine(Jobs, id + ".events")).Select(e => JsonDocument.Parse(e).RootElement).ToArray();
        return events.Select(e => e.GetProperty("type").GetString()).ToArray();
    }

    public void Dispose() {
        // Only the process is stopped. The Jobs folder stays on disk.
        server.Kill();
        server.Dispose();
    }
}

/// <summary>
/// The fixture gives all these tests one server, and each job gets a new GUID id so their files
/// don't collide.
/// </summary>
public class JobTests : IClassFixture<StandInServer> {
    /// <summary>
    /// A 24-character Base64 string of 16 random bytes, used as the workbook content so that the
    /// merged result can be compared byte for byte.
    /// </summary>
    private static readonly string Workbook = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
    private readonly StandInServer server;

    public JobTests(StandInServer server) {
        this.server = server;
    }

    private static string Link(string id, string kind, string token = "secret") {
        // Link("ab", "irm") gives "irmaestro:open?job=ab&token=secret&kind=irm".
        return "irmaestro:open?job=" + id + "&token=" + token + "&kind=" + kind;
    }

    [Fact]
    public void Bot_job_relays_the_events_with_the_merged_workbook() {
        string id = server.NewJob("{\"excel_workbook_base64\":\"" + Workbook + "\"}");
        File.WriteAllText(Path.Combine(server.Jobs, id + ".stop"), "");  // only a brc job heeds Stop
        Assert.Equal(0, Launch.Run(Launch.NewFolder(), Link(id, "irm")).exit);
        JsonElement[] events;
        Assert.Equal(new[] { "progress", "done" }, server.EventTypes(id, out events));
        // The runner copies the workbook unchanged as the merged one, so its Base64 must equal the
        // input.
        Assert.Equal(Workbook, events[1].GetProperty("merged_workbook_base64").GetString());
        // The runner's local merged_path and work_dir must not reach the server.
        Assert.False(events[1].TryGetProperty("merged_path", out _) || events[1].TryGetProperty("work_dir", out _));
    }

    [Fact]
    public void Brc_job_stops_the_bot_when_the_server_says_stop() {
        string id = server.NewJob("{\"excel_workbook_base64\":\"" + Workbook + "\"}");
        // The .stop file makes the control route answer stop = true before the run begins.
        File.WriteAllText(Path.Combine(server.Jobs, id + ".stop"), "");
        Assert.Equal(0, Launch.Run(Launch.NewFolder(), Link(id, "brc")).exit);
        JsonElement[] events;
        Assert.Equal(new[] { "progress", "stopped" }, server.EventTypes(id, out events));
    }

    [Fact]
    public void Bot_crash_is_reported_as_fatal() {
        // A payload with no workbook makes the runner exit with code 2.
        string id = server.NewJob("{}");
        // Program.exe itself still exits 0 after reporting the crash as a single fatal event.
        Assert.Equal(0, Launch.Run(Launch.NewFolder(), Link(id, "dump")).exit);
        JsonElement[] events;
        Assert.Equal(new[] { "fatal" }, server.EventTypes(id, out events));
        Assert.Equal("The bot stopped unexpectedly (exit 2).", events[0].GetProperty("message").GetString());
    }

    [Fact]
    public void Wrong_token_exits_with_the_servers_message() {
        string id = server.NewJob("{}");
        // The server rejects the token with 401.
        var (exit, output) = Launch.Run(Launch.NewFolder(), Link(id, "irm", "wrong"));
        Assert.Equal(1, exit);
        Assert.Contains("The token is not the one of this job.", output);
    }

    [Fact]
    public void Folder_pick_posts_the_chosen_folder() {
        string home = Launch.NewFolder();
        string id = server.NewJob("{}");
        using Process helper = Launch.Start(home, "mono", Launch.ProgramExe, Link(id, "folder"));
        // On the test command's display: click Personal (which is $HOME) in the dialog's tree, then OK.
        using Process user = Launch.Start(null, "xdotool", "search", "--sync", "--name", "Browse For Folder", "sleep", "1",
            "mousemove", "--window", "%1", "100", "87", "click", "1", "sleep", "0.5",
            "mousemove", "--window", "%1", "175", "296", "click", "1");
        // Waits for xdotool to finish its clicks first, then for the helper to post the folder and
        // exit.
        Assert.Equal(0, Launch.Wait(user).exit);
        Assert.Equal(0, Launch.Wait(helper).exit);
        // The stored body must be exactly {"path": home}, because Personal resolves to the HOME
        // given to this run.
        Assert.Equal("{\"path\":\"" + home + "\"}", File.ReadAllText(Path.Combine(server.Jobs, id + ".folder")));
    }
}
