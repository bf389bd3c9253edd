// Stand-in for the bundled console bot (irmaestro_runner.exe), which can't be had here. It reads
// the job's payload as JSON from standard input and writes one JSON event a line to standard output:
// a "progress" event, then a few steps of a second each, stopping with a "stopped" event once the
// payload's stop_file exists, else a copy of the workbook as the merged workbook and a "done" event.
// A payload without a readable excel_path crashes it: a message on standard error and exit code 2.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

internal static class Runner {
    private const int Steps = 5;
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    private static void Emit(Dictionary<string, object> data) {
        Console.Out.WriteLine(Json.Serialize(data));
        Console.Out.Flush();
    }

    private static int Main() {
        var payload = Json.Deserialize<Dictionary<string, object>>(Console.In.ReadToEnd()) ?? new Dictionary<string, object>();
        object excel, stop;
        payload.TryGetValue("excel_path", out excel);
        payload.TryGetValue("stop_file", out stop);
        if (excel == null || !File.Exists(excel.ToString())) {
            Console.Error.WriteLine("irmaestro_runner: the payload has no workbook.");
            return 2;
        }
        string excelPath = excel.ToString();
        Emit(new Dictionary<string, object> { { "type", "progress" }, { "message", "Reading " + Path.GetFileName(excelPath) } });

        for (int step = 1; step <= Steps; step++) {
            if (stop != null && File.Exists(stop.ToString())) {
                Emit(new Dictionary<string, object> { { "type", "stopped" }, { "message", "Stopped at step " + step + " of " + Steps + "." } });
                return 0;
            }
            Thread.Sleep(1000);
        }

        string workDir = Path.Combine(Path.GetTempPath(), "irmaestro-work-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        string mergedPath = Path.Combine(workDir, "merged.xlsx");
        File.Copy(excelPath, mergedPath);
        Emit(new Dictionary<string, object> { { "type", "done" }, { "message", "All steps are done." }, { "merged_path", mergedPath }, { "work_dir", workDir } });
        return 0;
    }
}
