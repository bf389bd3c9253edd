// Stand-in for the NorbeLio server's helper API, which can't be had here. It keeps the jobs as
// files in a folder, the store that the web page would fill:
//   <id>.json    {"token": "...", "payload": {...}}   read by GET .../jobs/{id}
//   <id>.events  one line per event that the Helper posts
//   <id>.stop    present once the user presses Stop   read by GET .../jobs/{id}/control
//   <id>.folder  the body of the folder pick
// Usage: mono Server.exe <jobs folder> [port]   (listens on 127.0.0.1, port 3000 by default)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

internal static class Server {
    private const string ApiPrefix = "/api/v1/helper/";  // then {kind}/jobs/{id}[/events|/control], or folder-picks/{id}
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    private static int Main(string[] args) {
        if (args.Length < 1) {
            Console.Error.WriteLine("Usage: Server.exe <jobs folder> [port]");
            return 2;
        }
        string jobsDir = Path.GetFullPath(args[0]);
        Directory.CreateDirectory(jobsDir);
        string port = args.Length > 1 ? args[1] : "3000";
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("Stand-in server on http://127.0.0.1:" + port + " with jobs in " + jobsDir);
        while (true) {
            HttpListenerContext context = listener.GetContext();
            try {
                Handle(jobsDir, context);
            } catch (Exception ex) {
                Fail(context, 500, ex.Message);
            }
        }
    }

    private static void Handle(string jobsDir, HttpListenerContext context) {
        HttpListenerRequest request = context.Request;
        string path = request.Url.AbsolutePath;
        string[] parts = path.StartsWith(ApiPrefix, StringComparison.Ordinal) ? path.Substring(ApiPrefix.Length).Split('/') : new string[0];
        string id = null, action = null;
        if (parts.Length == 2 && parts[0] == "folder-picks") {
            id = parts[1];
            action = "folder";
        } else if ((parts.Length == 3 || parts.Length == 4) && parts[1] == "jobs") {
            id = parts[2];
            action = parts.Length == 4 ? parts[3] : "";
        }
        if (id == null) {
            Fail(context, 404, "No such route.");
            return;
        }
        id = Uri.UnescapeDataString(id);
        string basePath = Path.Combine(jobsDir, id);

        if (!File.Exists(basePath + ".json")) {
            Fail(context, 404, "The job was not found.");
            return;
        }
        var job = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(basePath + ".json"));
        object token;
        job.TryGetValue("token", out token);
        if (request.Headers["Authorization"] != "Bearer " + token) {
            Fail(context, 401, "The token is not the one of this job.");
            return;
        }

        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
        if (action == "" && request.HttpMethod == "GET") {
            object payload;
            job.TryGetValue("payload", out payload);
            Reply(context, 200, new Dictionary<string, object> { { "data", new Dictionary<string, object> { { "payload", payload } } } });
        } else if (action == "events" && request.HttpMethod == "POST") {
            File.AppendAllText(basePath + ".events", body.Replace("\r", "").Replace("\n", " ") + "\n");
            Reply(context, 200, new Dictionary<string, object> { { "ok", true } });
        } else if (action == "control" && request.HttpMethod == "GET") {
            Reply(context, 200, new Dictionary<string, object> { { "stop", File.Exists(basePath + ".stop") } });
        } else if (action == "folder" && request.HttpMethod == "POST") {
            File.WriteAllText(basePath + ".folder", body);
            Reply(context, 200, new Dictionary<string, object> { { "ok", true } });
        } else {
            Fail(context, 404, "No such route.");
        }
    }

    private static void Fail(HttpListenerContext context, int status, string message) {
        Reply(context, status, new Dictionary<string, object> { { "message", message } });
    }

    private static void Reply(HttpListenerContext context, int status, Dictionary<string, object> data) {
        byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(data));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
