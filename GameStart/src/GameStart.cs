/*
 * Reads one JSON launch request from standard input, checks it, starts either the l2.exe client or
 * L2UnmoVoice.exe, and prints "PID n" to standard output. Build does all argument checking; Main
 * adds the size limit, the file-exists check and the process start. For a voice launch, the
 * reported pid is the first l2 process that is missing from a snapshot taken before the start.
 * Exit code 0 means success and 2 means rejected input. Start failures return 3 or 4.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static class GameStart {
    public sealed class Request { public string executable; public string login; public string password; }

    /// <summary>
    /// Rejects values that are empty, longer than 128 characters, or that contain whitespace,
    /// control characters or a double quote. This keeps each value a single token in the argument
    /// string that Build joins with spaces.
    /// </summary>
    private static bool Valid(string value) {
        if (string.IsNullOrEmpty(value) || value.Length > 128) { return false; }
        foreach (char ch in value) {
            if (char.IsWhiteSpace(ch) || char.IsControl(ch) || ch == '"') { return false; }
        }
        return true;
    }

    public static bool IsVoice(string executable) {
        return string.Equals(Path.GetFileName(executable), "L2UnmoVoice.exe", StringComparison.OrdinalIgnoreCase);
    }

    public static ProcessStartInfo Build(Request request) {
        if (request == null || request.executable == null || !Path.IsPathRooted(request.executable)) {
            throw new ArgumentException();
        }
        bool voice = IsVoice(request.executable);
        if (!voice && !string.Equals(Path.GetFileName(request.executable), "l2.exe", StringComparison.OrdinalIgnoreCase)) {
            throw new ArgumentException();
        }
        bool noCredential = string.IsNullOrEmpty(request.login) && string.IsNullOrEmpty(request.password);
        // Login and password must both be empty or both pass Valid, and the voice executable
        // accepts no credentials. For example, login "a" with an empty password is rejected
        // because Valid("") is false.
        if (!noCredential && (voice || !Valid(request.login) || !Valid(request.password))) {
            throw new ArgumentException();
        }
        var start = new ProcessStartInfo();
        start.FileName = request.executable;
        start.WorkingDirectory = Path.GetDirectoryName(request.executable);
        // For example, login "u" with password "p" gives the arguments "account=u password=p".
        start.Arguments = noCredential ? "" : "account=" + request.login + " password=" + request.password;
        start.UseShellExecute = true;
        return start;
    }

    private static HashSet<int> GamePids() {
        var pids = new HashSet<int>();
        foreach (Process p in Process.GetProcessesByName("l2")) {
            // Reading Id can throw if the process has already exited. That process is skipped, and
            // it is still disposed.
            try { pids.Add(p.Id); } catch { }
            finally { p.Dispose(); }
        }
        return pids;
    }

    [STAThread]
    public static int Main() {
        try {
            Console.InputEncoding = new UTF8Encoding(false);
            string line = Console.ReadLine();
            if (line == null || line.Length > 16384) { return 2; }
            Request request;
            try { request = new JavaScriptSerializer().Deserialize<Request>(line); } catch { return 2; }
            ProcessStartInfo start = Build(request);
            if (!File.Exists(start.FileName)) { return 2; }
            bool voice = IsVoice(start.FileName);
            HashSet<int> before = null; if (voice) { before = GamePids(); }
            int pid = 0;
            // For a voice launch, pid stays 0 here, so the polling loop below looks for the game
            // process.
            using (Process p = Process.Start(start)) { if (!voice && p != null) { try { pid = p.Id; } catch { pid = 0; } } }
            if (voice) {
                // Polls at most 100 times with 150 ms sleeps, about 15 seconds in all. If no new
                // l2 process appears, the output is "PID 0".
                for (int i = 0; i < 100 && pid == 0; i++) {
                    Thread.Sleep(150);
                    foreach (int candidate in GamePids()) { if (!before.Contains(candidate)) { pid = candidate; break; } }
                }
            }
            Console.Out.WriteLine("PID " + pid);
            Console.Out.Flush();
            return 0;
        } catch (Win32Exception ex) {
            // A Win32 start failure with native error 1223 returns 3, and any other returns 4.
            return ex.NativeErrorCode == 1223 ? 3 : 4;
        } catch (ArgumentException) { return 2; } catch { return 4; }
    }
}
