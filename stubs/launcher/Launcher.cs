// Stand-in for L2AgentLauncher.exe, the launcher application that the installer ships
// (not part of this repository): it only says that it started, and from which folder.
using System;

internal static class Launcher
{
    private static void Main()
    {
        Console.WriteLine("L2AgentLauncher iniciado en " + AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
    }
}
