/*
 * Shared by both test classes: Mono runs a program from the test binaries' folder, and TempDir
 * gives a new folder with a unique GUID name on every call.
 */
using System;
using System.Diagnostics;
using System.IO;

// Starts a built program under mono, as a user runs it, and returns its exit code and output.
internal static class Run
{
    internal static int Mono(string exe, string args, string input, string shell, out string output)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + args)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        // The variable is set only when a shell folder is given, so GameStart runs without it.
        if (shell != null) start.EnvironmentVariables["L2AGENT_SETUP_TEST_SHELL"] = shell;
        using (Process p = Process.Start(start))
        {
            if (input != null) p.StandardInput.WriteLine(input);
            // Closing standard input lets a program that reads to end of input finish, even when
            // no input was written.
            p.StandardInput.Close();
            // Only the first line is kept, and a null at end of stream becomes "". The line is
            // read before waiting, so the process cannot block on a full output pipe.
            output = p.StandardOutput.ReadLine() ?? "";
            // After 60 seconds this throws a TimeoutException naming the program and its
            // arguments; the process is not killed.
            if (!p.WaitForExit(60000)) throw new TimeoutException(exe + " " + args);
            return p.ExitCode;
        }
    }

    internal static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "l2agent-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
