/*
 * Acts as a per-user handler for the irmaestro: URL scheme. Run with no argument or an install
 * switch, it registers the scheme under HKCU and merges Chrome and Edge
 * AutoLaunchProtocolsFromOrigins policies so the listed origins can launch it without a prompt.
 * Launched with an irmaestro: URL, it reads the job id, token and kind from the URL. It then
 * either shows a folder picker and posts the chosen path, or fetches a job payload, writes it as
 * JSON to a bundled runner's stdin and relays each JSON line the runner prints back to the server
 * as an event. For brc jobs a background thread polls the server for a stop request and winds the
 * runner down, and the API base is re-read from an optional helper.json on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program {
    private const string DefaultApiBase = "http://203.0.113.10";
    /// <summary>
    /// Size limit for a merged workbook before base64 encoding; EventForServer turns a larger one
    /// into a fatal event instead of sending it.
    /// </summary>
    private const int MaxWorkbookBytes = 36700160;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

    /// <summary>
    /// Shows a message box with no owner window and blocks until the user dismisses it; Install and
    /// Main route all user-facing messages through here.
    /// </summary>
    private static void Tell(string message) {
        MessageBox(IntPtr.Zero, message, "NorbeLio Helper", 0x00000040);
    }

    private static string AppDir() {
        // helper.json and the runner are both looked up relative to this directory, so moving the
        // executable without them changes both lookups.
        return Path.GetDirectoryName(typeof(Program).Assembly.Location);
    }

    private static string ApiBase() {
        string configPath = Path.Combine(AppDir(), "helper.json");
        if (!File.Exists(configPath)) return DefaultApiBase;
        try {
            var serializer = new JavaScriptSerializer();
            var config = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(configPath));
            object value;
            if (config != null && config.TryGetValue("apiBase", out value) && value != null) {
                string url = value.ToString().Trim().TrimEnd('/');
                if (url.Length > 0) return url;
            }
        } catch (Exception) {
            // Fall back to the default API when the installed helper.json is malformed.
        }
        return DefaultApiBase;
    }

    private static void Install() {
        string exePath = typeof(Program).Assembly.Location;
        // The shell replaces %1 with the launching URL, so Main receives the whole irmaestro:...
        // string as args[0]; the quotes keep paths with spaces together.
        string command = "\"" + exePath + "\" \"%1\"";
        // Written under HKCU Software\Classes, so it needs no elevation and applies to the current
        // user only; the empty "URL Protocol" value marks the key as a URL scheme.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\irmaestro")) {
            key.SetValue("", "URL:NorbeLio Helper");
            key.SetValue("URL Protocol", "");
            using (RegistryKey shell = key.CreateSubKey(@"shell\open\command")) {
                shell.SetValue("", command);
            }
        }
        // Runs after the scheme is registered. WriteProtocolPolicy swallows failures per browser,
        // so Install still reaches the confirmation message.
        AllowBrowserAutoLaunch();

        Tell("NorbeLio Helper is installed on this PC.\n\nClose Chrome or Edge if it is open, then open it again. After that, IRMaestro and e-Authorization start this Helper without the \"Open NorbeLio Helper?\" question.\n\nKeep this program in the folder you extracted, next to the irmaestro_runner folder.");
    }

    /// <summary>Origins that may launch the Helper without the browser's confirmation prompt.</summary>
    private static string[] AllowedOrigins() {
        // Two localhost origins on port 3000 plus the configured API base. ApiBase never returns
        // an empty string, so the third entry is always added.
        var origins = new List<string>();
        origins.Add("http://localhost:3000");
        origins.Add("http://127.0.0.1:3000");
        string apiBase = ApiBase();
        if (apiBase.Length > 0) origins.Add(apiBase);
        return origins.ToArray();
    }

    /// <summary>
    /// Keeps every existing policy entry and only rewrites allowed_origins on entries whose
    /// protocol equals irmaestro case-insensitively. Their origins are replaced, not appended to,
    /// and entries for other protocols pass through unchanged. Empty or unparsable input starts
    /// from an empty list, so a null value produces
    /// [{"protocol":"irmaestro","allowed_origins":[three origins]}].
    /// </summary>
    private static string MergeAutoLaunch(string existing) {
        var serializer = new JavaScriptSerializer();
        var entries = new List<Dictionary<string, object>>();
        if (!string.IsNullOrWhiteSpace(existing)) {
            try {
                var parsed = serializer.Deserialize<List<Dictionary<string, object>>>(existing);
                if (parsed != null) entries.AddRange(parsed);
            } catch (Exception) {
                // Start a fresh policy value when the existing one is invalid.
            }
        }

        bool found = false;
        // Every matching entry is updated, so duplicate irmaestro entries all end up with the same
        // origin list.
        foreach (var entry in entries) {
            object protocol;
            if (entry.TryGetValue("protocol", out protocol) && protocol != null &&
                string.Equals(protocol.ToString(), "irmaestro", StringComparison.OrdinalIgnoreCase)) {
                found = true;
                entry["allowed_origins"] = AllowedOrigins();
            }
        }
        if (!found) {
            var entry = new Dictionary<string, object>();
            entry["protocol"] = "irmaestro";
            entry["allowed_origins"] = AllowedOrigins();
            entries.Add(entry);
        }
        return serializer.Serialize(entries);
    }

    private static void WriteProtocolPolicy(string subkey) {
        try {
            // CreateSubKey opens the key or creates it. The current value is read with "as
            // string", so a value of another registry type is treated as absent and overwritten.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subkey)) {
                if (key == null) return;
                string currentText = key.GetValue("AutoLaunchProtocolsFromOrigins") as string;
                key.SetValue(
                    "AutoLaunchProtocolsFromOrigins",
                    MergeAutoLaunch(currentText),
                    RegistryValueKind.String);
            }
        } catch (Exception) {
            // Best effort: the chooser still works when the policy cannot be written.
        }
    }

    private static void AllowBrowserAutoLaunch() {
        // Chrome and Edge each read this policy name from their own HKCU policy key, so the same
        // merge runs on both independently.
        WriteProtocolPolicy(@"Software\Policies\Google\Chrome");
        WriteProtocolPolicy(@"Software\Policies\Microsoft\Edge");
    }

    private static bool TryParseLaunch(string arg, out string jobId, out string token, out string kind) {
        jobId = "";
        token = "";
        kind = "irm";
        // Null is treated as empty, and surrounding whitespace and double quotes around the
        // argument are removed before the scheme test.
        string trimmed = (arg ?? "").Trim().Trim('"');
        if (!trimmed.StartsWith("irmaestro:", StringComparison.OrdinalIgnoreCase)) return false;
        int q = trimmed.IndexOf('?');
        if (q < 0) return false;
        string query = trimmed.Substring(q + 1);
        foreach (string part in query.Split('&')) {
            // A limit of 2 keeps any further '=' inside the value, such as base64 padding in a
            // token.
            string[] kv = part.Split(new char[] { '=' }, 2);
            if (kv.Length != 2) continue;
            string key = Uri.UnescapeDataString(kv[0]);
            string value = Uri.UnescapeDataString(kv[1]);
            if (key == "job") jobId = value.Trim();
            else if (key == "token") token = value.Trim();
            else if (key == "kind") kind = value.Trim().ToLowerInvariant();
        }
        // Any kind outside this set, including a missing one, falls back to irm, which RunJob uses
        // in the API path.
        if (kind != "brc" && kind != "dump" && kind != "folder" && kind != "sion" && kind != "nn") kind = "irm";
        return jobId.Length > 0 && token.Length > 0;
    }

    /// <summary>
    /// Creates a new HttpClient per call and blocks on the result. A non-success status becomes an
    /// InvalidOperationException carrying the response's JSON "message" field if present, otherwise
    /// the status code. A connection failure becomes a generic unreachable message, and other
    /// exceptions such as a timeout propagate unchanged.
    /// </summary>
    private static string Request(string method, string url, string token, string jsonBody, int timeoutSeconds) {
        using (HttpClient client = new HttpClient()) {
            client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
            var req = new HttpRequestMessage(new HttpMethod(method), url);
            req.Headers.TryAddWithoutValidation("Accept", "application/json");
            // The launch token from the URL is sent as a bearer token on every request.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            req.Headers.TryAddWithoutValidation("User-Agent", "IRMaestroHelper");
            if (jsonBody != null) {
                req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            }
            try {
                HttpResponseMessage res = client.SendAsync(req).GetAwaiter().GetResult();
                string body = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!res.IsSuccessStatusCode) {
                    // Default text, e.g. a 403 with a non-JSON body gives "The server rejected the
                    // job (403)."; a parseable message field replaces it.
                    string message = "The server rejected the job (" + (int)res.StatusCode + ").";
                    try {
                        var serializer = new JavaScriptSerializer();
                        var err = serializer.Deserialize<Dictionary<string, object>>(body);
                        if (err != null) {
                            object backend;
                            if (err.TryGetValue("message", out backend) && backend != null) message = backend.ToString();
                        }
                    } catch (Exception) { }
                    throw new InvalidOperationException(message);
                }
                return body;
            } catch (HttpRequestException) {
                throw new InvalidOperationException("Unable to reach the NorbeLio server from this PC.");
            }
        }
    }

    /// <summary>
    /// Prefers irmaestro_runner\irmaestro_runner.exe under the app directory, then
    /// irmaestro_runner.exe beside the helper; null means neither exists.
    /// </summary>
    private static string RunnerPath() {
        string baseDir = AppDir();
        string sub = Path.Combine(baseDir, "irmaestro_runner", "irmaestro_runner.exe");
        if (File.Exists(sub)) return sub;
        string side = Path.Combine(baseDir, "irmaestro_runner.exe");
        if (File.Exists(side)) return side;
        return null;
    }

    private static void PostEvent(string kind, string jobId, string token, string eventJson) {
        string url = ApiBase() + "/api/v1/helper/" + kind + "/jobs/" + Uri.EscapeDataString(jobId) + "/events";
        // Unlike TryPostEvent, this throws on any failure; the 180-second timeout allows for
        // events that carry an inlined workbook.
        Request("POST", url, token, eventJson, 180);
    }

    private static bool IsTerminalLine(string text) {
        // A plain substring test on the raw runner line for a done, fatal or stopped type, with or
        // without one space after the colon. Any other spacing is not recognised as terminal.
        return text.IndexOf("\"type\": \"done\"", StringComparison.Ordinal) >= 0 ||
               text.IndexOf("\"type\": \"fatal\"", StringComparison.Ordinal) >= 0 ||
               text.IndexOf("\"type\": \"stopped\"", StringComparison.Ordinal) >= 0 ||
               text.IndexOf("\"type\":\"done\"", StringComparison.Ordinal) >= 0 ||
               text.IndexOf("\"type\":\"fatal\"", StringComparison.Ordinal) >= 0 ||
               text.IndexOf("\"type\":\"stopped\"", StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Swallows every failure; RunJob counts a terminal event as delivered only when this returns
    /// true.
    /// </summary>
    private static bool TryPostEvent(string kind, string jobId, string token, string eventJson) {
        try {
            PostEvent(kind, jobId, token, eventJson);
            return true;
        } catch (Exception) {
            return false;
        }
    }

    private static void PostFatal(string kind, string jobId, string token, string message) {
        // The JSON is built by hand, so backslashes and line breaks become spaces and double
        // quotes become single quotes to keep the string literal valid. A null message uses a
        // default text.
        string safe = (message ?? "The bot stopped unexpectedly.").Replace("\\", " ").Replace("\"", "'").Replace("\r", " ").Replace("\n", " ");
        // Cut to 180 characters; delivery is best effort through TryPostEvent.
        if (safe.Length > 180) safe = safe.Substring(0, 180);
        TryPostEvent(kind, jobId, token, "{\"type\":\"fatal\",\"message\":\"" + safe + "\"}");
    }

    /// <summary>
    /// Rewrites one runner event for upload. It drops merged_path, work_dir and download_folder,
    /// and if merged_path names an existing file it inlines that file as merged_workbook_base64. A
    /// file over MaxWorkbookBytes instead turns the event into a fatal with a size message, keeping
    /// its other fields. A line that parses to null passes through unchanged, while a parse error
    /// throws and RunJob drops that line.
    /// </summary>
    private static string EventForServer(string eventJson) {
        var serializer = new JavaScriptSerializer();
        // Raised because events can carry a base64 workbook, which can exceed the serializer's
        // default length limit.
        serializer.MaxJsonLength = int.MaxValue;
        var data = serializer.Deserialize<Dictionary<string, object>>(eventJson);
        if (data == null) return eventJson;

        object mergedPath;
        data.TryGetValue("merged_path", out mergedPath);
        data.Remove("merged_path");
        data.Remove("work_dir");
        data.Remove("download_folder");

        if (mergedPath != null && File.Exists(mergedPath.ToString())) {
            byte[] merged = File.ReadAllBytes(mergedPath.ToString());
            if (merged.Length > MaxWorkbookBytes) {
                data["type"] = "fatal";
                data["message"] = "The workbook is too large to send to the server.";
            } else {
                data["merged_workbook_base64"] = Convert.ToBase64String(merged);
            }
        }

        return serializer.Serialize(data);
    }

    /// <summary>
    /// Builds &lt;temp&gt;\irmaestro-ebrc-&lt;jobId&gt;&lt;suffix&gt; and resolves it. A job id
    /// whose separators or ".." lead outside the temp directory fails the prefix test and throws.
    /// </summary>
    private static string JobTempPath(string jobId, string suffix) {
        string baseDir = Path.GetFullPath(Path.GetTempPath());
        // The trailing separator makes the prefix test exact, so a sibling directory such as Temp2
        // does not pass as Temp.
        if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) {
            baseDir += Path.DirectorySeparatorChar;
        }
        string full = Path.GetFullPath(Path.Combine(baseDir, "irmaestro-ebrc-" + jobId + suffix));
        if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("The job id is not valid.");
        }
        return full;
    }

    /// <summary>
    /// If the payload carries an inline workbook, this decodes it to the job's temp .xlsx, replaces
    /// the base64 field with excel_path, and adds stop_file. The stop_file value is that path plus
    /// ".stop", which is exactly what EbrcStopFile returns and WatchStop writes. The payload is
    /// changed in place and serialized for the runner's stdin, and invalid base64 throws a
    /// FormatException that Main catches.
    /// </summary>
    private static string PreparePayload(string jobId, Dictionary<string, object> payload) {
        object b64;
        if (payload.TryGetValue("excel_workbook_base64", out b64) && b64 != null) {
            payload.Remove("excel_workbook_base64");
            byte[] bytes = Convert.FromBase64String(b64.ToString());
            string localPath = JobTempPath(jobId, ".xlsx");
            File.WriteAllBytes(localPath, bytes);
            payload["excel_path"] = localPath;
            payload["stop_file"] = localPath + ".stop";
        }
        var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        return serializer.Serialize(payload);
    }

    private sealed class StopSignal {
        /// <summary>
        /// Set by the WatchStop thread and read by RunJob after Join to choose between posting a
        /// stopped or a fatal event.
        /// </summary>
        public volatile bool requested;
    }

    /// <summary>
    /// The steps run in order: fetch and validate data.payload, write any workbook, locate the
    /// runner, start it and feed it the payload, then relay its stdout until it closes. A terminal
    /// line counts as sent only when its post succeeds; after exit, if none did, a stopped or fatal
    /// event is posted. The finally block disposes the process and removes both temp files once the
    /// runner has started.
    /// </summary>
    private static void RunJob(string kind, string jobId, string token) {
        // Pull the payload from the server.
        string jobUrl = ApiBase() + "/api/v1/helper/" + kind + "/jobs/" + Uri.EscapeDataString(jobId);
        string jobJson = Request("GET", jobUrl, token, null, 120);
        var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        var envelope = serializer.Deserialize<Dictionary<string, object>>(jobJson);
        object dataObj;
        if (envelope == null || !envelope.TryGetValue("data", out dataObj)) {
            throw new InvalidOperationException("The server did not return a job.");
        }
        var data = dataObj as Dictionary<string, object>;
        if (data == null) throw new InvalidOperationException("The server did not return a job.");
        object payloadObj;
        if (!data.TryGetValue("payload", out payloadObj)) throw new InvalidOperationException("The server did not return a job.");
        var payload = payloadObj as Dictionary<string, object>;
        if (payload == null) throw new InvalidOperationException("The server did not return a job.");

        string stdinJson = PreparePayload(jobId, payload);

        // Bundled console bot
        string runner = RunnerPath();
        if (runner == null) {
            // Reported to the server first; the throw then reaches Main, which posts another fatal
            // event for this kind and shows the message.
            PostEvent(kind, jobId, token, "{\"type\":\"fatal\",\"message\":\"The bot is not installed next to the Helper on this PC.\"}");
            throw new InvalidOperationException("The bot is not installed next to the Helper on this PC.");
        }

        var psi = new ProcessStartInfo();
        psi.FileName = runner;
        psi.UseShellExecute = false;
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        psi.CreateNoWindow = true;
        psi.WorkingDirectory = Path.GetDirectoryName(runner);

        Process process = Process.Start(psi);
        try {
        var signal = new StopSignal();
        // The whole payload is written, then stdin is closed so the runner reads it up to end of
        // input.
        process.StandardInput.Write(stdinJson);
        process.StandardInput.Close();

        Thread stopThread = null;
        // Only brc jobs get a stop watcher; other kinds run until the runner exits on its own.
        if (kind == "brc") {
            string stopFile = EbrcStopFile(jobId);
            stopThread = new Thread(delegate () {
                WatchStop(kind, jobId, token, stopFile, process, signal);
            });
            stopThread.IsBackground = true;
            stopThread.Start();
        }

        bool terminalSent = false;
        string line;
        while ((line = process.StandardOutput.ReadLine()) != null) {
            string text = line.Trim();
            // Lines that do not start with '{', such as plain log output or blank lines, are not
            // forwarded.
            if (text.Length == 0 || text[0] != '{') continue;
            // Checked on the raw line, before EventForServer may rewrite the event.
            bool terminal = IsTerminalLine(text);
            string outJson;
            try {
                outJson = EventForServer(text);
            } catch (Exception) {
                outJson = null;
            }
            if (outJson == null) continue;
            if (TryPostEvent(kind, jobId, token, outJson) && terminal) terminalSent = true;
        }

        process.WaitForExit();
        // WatchStop returns once the process has exited or after it forced termination, so
        // signal.requested is settled after Join.
        if (stopThread != null) stopThread.Join();

        if (!terminalSent) {
            if (signal.requested) {
                TryPostEvent(kind, jobId, token,
                    "{\"type\":\"stopped\",\"message\":\"Processing stopped. Drafts that were not finished stay on Draft e-BRC.\"}");
            } else {
                // Includes the runner's exit code, e.g. "(exit 1)", and PostFatal cleans and
                // truncates it.
                PostFatal(kind, jobId, token, "The bot stopped unexpectedly (exit " + process.ExitCode + ").");
            }
        }
        } finally {
            if (process != null) process.Dispose();
            try {
                // File.Delete does not throw for a missing file. If JobTempPath rejects the id,
                // the exception is swallowed here and the second delete is skipped.
                File.Delete(EbrcStopFile(jobId));
                File.Delete(JobTempPath(jobId, ".xlsx"));
            } catch (Exception) {
            }
        }
    }

    private static string EbrcStopFile(string jobId) {
        return JobTempPath(jobId, ".xlsx.stop");
    }

    /// <summary>
    /// Returns true when the control body contains "stop":true (with or without one space) or when
    /// the server answers 401 or 404, so a rejected token or missing job also stops the run. Other
    /// statuses, timeouts and network errors return false, and the watcher keeps polling.
    /// </summary>
    private static bool PollStop(string kind, string jobId, string token) {
        string url = ApiBase() + "/api/v1/helper/" + kind + "/jobs/" + Uri.EscapeDataString(jobId) + "/control";
        try {
            using (HttpClient client = new HttpClient()) {
                client.Timeout = TimeSpan.FromSeconds(15);
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.TryAddWithoutValidation("Accept", "application/json");
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                req.Headers.TryAddWithoutValidation("User-Agent", "IRMaestroHelper");
                HttpResponseMessage res = client.SendAsync(req).GetAwaiter().GetResult();
                int status = (int)res.StatusCode;
                if (status == 401 || status == 404) return true;
                if (!res.IsSuccessStatusCode) return false;
                string body = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return body.IndexOf("\"stop\":true", StringComparison.Ordinal) >= 0 ||
                       body.IndexOf("\"stop\": true", StringComparison.Ordinal) >= 0;
            }
        } catch (Exception) {
            return false;
        }
    }

    private static void WatchStop(
        string kind,
        string jobId,
        string token,
        string stopFile,
        Process process,
        StopSignal signal) {
        // Polls about once a second plus request time while the runner is alive.
        while (!process.HasExited) {
            if (!PollStop(kind, jobId, token)) {
                Thread.Sleep(1000);
                continue;
            }

            // Recorded before the stop file is written, so RunJob reports "stopped" even if the
            // runner ends before the file appears.
            signal.requested = true;
            try {
                File.WriteAllText(stopFile, "stop");
            } catch (Exception) {
            }

            // Gives the runner 20 seconds to notice the stop file and exit by itself.
            if (process.WaitForExit(20000)) return;
            try {
                var killer = new ProcessStartInfo();
                killer.FileName = "taskkill";
                // /T /F force-ends the runner and any child processes it started; Process.Kill is
                // the fallback if taskkill cannot be started.
                killer.Arguments = "/PID " + process.Id + " /T /F";
                killer.CreateNoWindow = true;
                killer.UseShellExecute = false;
                Process.Start(killer);
            } catch (Exception) {
                try { process.Kill(); } catch (Exception) { }
            }
            return;
        }
    }

    private static void PickFolder(string jobId, string token) {
        string chosen = "";
        using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
            dialog.Description = "Select the folder for e-BRC PDFs";
            dialog.ShowNewFolderButton = true;
            // The dialog is owned by a minimized, topmost, activated form that is hidden from the
            // taskbar, rather than having no owner window.
            using (Form owner = new Form()) {
                owner.TopMost = true;
                owner.ShowInTaskbar = false;
                owner.WindowState = FormWindowState.Minimized;
                owner.Show();
                owner.Activate();
                if (dialog.ShowDialog(owner) == DialogResult.OK && dialog.SelectedPath != null) {
                    chosen = dialog.SelectedPath;
                }
            }
        }
        // Only backslashes and double quotes are escaped, so C:\Out becomes "C:\\Out" in the body.
        // A cancelled dialog leaves chosen empty and posts an empty path.
        string json = "{\"path\":\"" + chosen.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
        string url = ApiBase() + "/api/v1/helper/folder-picks/" + Uri.EscapeDataString(jobId);
        Request("POST", url, token, json, 30);
    }

    /// <summary>
    /// FolderBrowserDialog needs the main thread to run in a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) {
        // No argument or an install switch installs; an argument that is not a valid launch URL
        // also installs after a hint message.
        if (args == null || args.Length == 0 || args[0] == "--install" || args[0] == "/install") {
            Install();
            return 0;
        }

        string jobId;
        string token;
        string kind;
        if (!TryParseLaunch(args[0], out jobId, out token, out kind)) {
            Tell("This program is started from NorbeLio. Double-click it once to install, then use IRMaestro or e-Authorization in the browser.");
            Install();
            return 0;
        }

        try {
            // Folder picks post to their own endpoint and do not start the runner.
            if (kind == "folder") {
                PickFolder(jobId, token);
            } else {
                RunJob(kind, jobId, token);
            }
        } catch (Exception ex) {
            // Only job kinds get a fatal event, since folder picks have no event stream to report
            // into.
            if (kind != "folder" && jobId.Length > 0 && token.Length > 0) {
                PostFatal(kind, jobId, token, "The bot stopped unexpectedly. " + ex.Message);
            }
            Tell(ex.Message);
            // Returns 1 after the message box is dismissed; success paths return 0.
            return 1;
        }
        return 0;
    }
}
