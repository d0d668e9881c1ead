// Stand-in for the LorraVel Operator, the program that works the mouse and keyboard in other
// programs. It does none of that: it watches the add-in's bridge folder, takes each request in name
// order, and answers with the events the add-in reads, computed from the request. One copy runs at
// a time; a second one exits at once.
//   LorraVel-Operator.exe [--background]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class Operator
{
    static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorraVel Operator");
    static readonly string Bridge = Path.Combine(Home, "bridge");
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly Dictionary<string, string> questions = new Dictionary<string, string>();
    static string log;
    static bool paused;
    // The question of a new job waits a few seconds, and while paused, so the bar can be tried first.
    static Dictionary<string, object> ask;
    static DateTime askAt;

    static int Main(string[] args)
    {
        Directory.CreateDirectory(Bridge);
        if (!OnlyCopy()) return 0;
        Directory.CreateDirectory(Path.Combine(Home, "logs"));
        log = Path.Combine(Home, "logs", "operator-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
        Log("started " + string.Join(" ", args));
        while (true)
        {
            foreach (string req in Directory.GetFiles(Bridge, "req-*.json").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
            {
                string text;
                try { text = File.ReadAllText(req); File.Delete(req); }
                catch (IOException) { continue; }
                try { Handle(Json.Deserialize<Dictionary<string, object>>(text)); }
                catch (Exception e) { Log("request not understood: " + e.Message); }
            }
            if (ask != null && !paused && DateTime.Now >= askAt) { Event(ask); ask = null; }
            Thread.Sleep(200);
        }
    }

    static void Handle(Dictionary<string, object> r)
    {
        string cmd = Str(r, "cmd");
        Log("request: " + Json.Serialize(r));
        switch (cmd)
        {
            case "run":
                string task = Str(r, "task"), qid = "q" + Guid.NewGuid().ToString("N").Substring(0, 8);
                bool resume = Str(r, "resume") == "True";
                questions[qid] = task;
                Event(new Dictionary<string, object> { { "kind", "start" }, { "job", Str(r, "job") } });
                Event(new Dictionary<string, object> { { "kind", "log" }, { "text", (resume ? "Carrying on with the job: " : "New job: ") + task } });
                ask = new Dictionary<string, object> { { "kind", "ask" }, { "type", "approval" }, { "qid", qid }, { "question", "May I go ahead with this job: " + task + "?" } };
                askAt = DateTime.Now.AddSeconds(3);
                break;
            case "answer":
                string answer = Str(r, "answer"), asked;
                questions.TryGetValue(Str(r, "qid") ?? "", out asked);
                Event(new Dictionary<string, object> { { "kind", "log" }, { "text", "Claude: I have your answer: " + answer } });
                Event(new Dictionary<string, object> { { "kind", "done" }, { "summary", "The job \"" + asked + "\" is finished here: you answered \"" + answer + "\"." } });
                break;
            case "pause":
                paused = !paused;
                Event(new Dictionary<string, object> { { "kind", "paused" }, { "on", paused } });
                break;
            case "stop":
                ask = null;
                Event(new Dictionary<string, object> { { "kind", "done" }, { "summary", "Stopped by the user." } });
                break;
            case "note":
                Event(new Dictionary<string, object> { { "kind", "log" }, { "text", "Note from you: " + Str(r, "text") } });
                break;
            default:
                Log("unknown request " + cmd);
                break;
        }
    }

    static string Str(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : null; }

    static void Event(Dictionary<string, object> e)
    {
        string line = Json.Serialize(e);
        File.AppendAllText(Path.Combine(Bridge, "events.jsonl"), line + "\n", new UTF8Encoding(false));
        Log("event: " + line);
    }

    static void Log(string m) { try { File.AppendAllText(log, DateTime.Now.ToString("s") + "  " + m + Environment.NewLine); } catch { } }

    // The pid of the copy that runs is kept beside the bridge; a copy finds it alive and leaves.
    static bool OnlyCopy()
    {
        string pidFile = Path.Combine(Home, "operator.pid");
        try
        {
            int pid;
            if (int.TryParse(File.ReadAllText(pidFile).Trim(), out pid) && pid != Process.GetCurrentProcess().Id)
            {
                string cmdline = "/proc/" + pid + "/cmdline";
                if (File.Exists(cmdline) ? File.ReadAllText(cmdline).Contains("LorraVel-Operator") : Alive(pid)) return false;
            }
        }
        catch (IOException) { }
        File.WriteAllText(pidFile, Process.GetCurrentProcess().Id.ToString());
        return true;
    }

    static bool Alive(int pid) { try { return !Process.GetProcessById(pid).HasExited; } catch { return false; } }
}
