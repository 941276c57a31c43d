/*
 * Runs Setup.exe under mono in a temporary root folder. Each run gets --log root/log.txt, and the
 * shell folder root/shell is passed through L2AGENT_SETUP_TEST_SHELL, where Desktop and Programs
 * shortcuts are plain Name=value text files. xUnit builds a new instance for each test, so every
 * test starts with its own empty root. The tests check the exit code, the log verdict, the files
 * left on disk and shortcut fields. They cover fresh quiet installs, in-place upgrades, moving an
 * Unmo folder to its Agent sibling, and refusals that must leave the user's files alone.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class SetupTests
{
    private readonly string root = Run.TempDir();
    private string Log { get { return Path.Combine(root, "log.txt"); } }
    private string Shell { get { return Path.Combine(root, "shell"); } }

    /// <summary>
    /// Every call adds --log, so LogLines reads the result of the latest run only.
    /// </summary>
    private int Setup(string args, out string output)
    {
        return Run.Mono("Setup.exe", args + " --log \"" + Log + "\"", null, Shell, out output);
    }

    private int Setup(string args)
    {
        string output;
        return Setup(args, out output);
    }

    // The log's first line is the date; the verdict follows.
    private string[] LogLines() { return File.ReadAllLines(Log); }

    /// <summary>
    /// Fakes an installed launcher in which both files contain "old", so a test can tell whether
    /// the upgrade replaced them.
    /// </summary>
    private static string Launcher(string dir, string exe)
    {
        Directory.CreateDirectory(Path.Combine(dir, "resources"));
        File.WriteAllText(Path.Combine(dir, "resources", "app.asar"), "old");
        File.WriteAllText(Path.Combine(dir, exe), "old");
        return dir;
    }

    /// <summary>
    /// Writes the lines exactly as given, in the text format the shortcut stub reads.
    /// </summary>
    private static void Shortcut(string path, params string[] fields)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, fields);
    }

    /// <summary>
    /// Returns the value from the first line starting with "name=", or null when the field is
    /// missing.
    /// </summary>
    private static string Field(string shortcut, string name)
    {
        foreach (string line in File.ReadAllLines(shortcut))
            if (line.StartsWith(name + "=")) return line.Substring(name.Length + 1);
        return null;
    }

    /// <summary>
    /// Runs `true` and waits for it to finish, which gives the PID of a process that has already
    /// exited, so --wait-pid should not delay the upgrade.
    /// </summary>
    private static int ExitedPid()
    {
        using (Process p = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }))
        {
            p.WaitForExit();
            return p.Id;
        }
    }

    [Fact]
    public void QuietInstallUnpacksThePayloadIntoAnEmptyFolderWithShortcuts()
    {
        string target = Path.Combine(root, "L2AgentLauncher");
        Assert.Equal(0, Setup("--quiet --target \"" + target + "\""));
        Assert.Equal("OK", LogLines()[1]);
        Assert.True(File.Exists(Path.Combine(target, "L2AgentLauncher.exe")));
        Assert.True(File.Exists(Path.Combine(target, "resources", "app.asar")));
        // Staging folders are siblings of the target named with ".l2agent-stage-", and a
        // successful install leaves none behind.
        Assert.Empty(Directory.GetDirectories(root, "*.l2agent-stage-*"));
        foreach (string link in new[] { "Desktop/L2 Agent Launcher.lnk", "Programs/L2 Agent Launcher/L2 Agent Launcher.lnk" })
        {
            Assert.Equal(Path.Combine(target, "L2AgentLauncher.exe"), Field(Path.Combine(Shell, link), "TargetPath"));
            Assert.Equal(target, Field(Path.Combine(Shell, link), "WorkingDirectory"));
        }
    }

    [Fact]
    public void AForeignDesktopShortcutFailsAFreshInstallAndIsKeptByAnUpgrade()
    {
        string desktop = Path.Combine(Shell, "Desktop", "L2 Agent Launcher.lnk");
        Shortcut(desktop, "TargetPath=/otro/juego.exe");
        string target = Path.Combine(root, "L2AgentLauncher");
        // A desktop shortcut with the same name but another target makes a fresh install fail with
        // exit code 1, and the shortcut is left byte for byte.
        Assert.Equal(1, Setup("--quiet --target \"" + target + "\""));
        Assert.Equal("ERROR", LogLines()[1]);
        Assert.Equal(new[] { "TargetPath=/otro/juego.exe" }, File.ReadAllLines(desktop));

        // The same foreign shortcut does not block an upgrade, which succeeds and still leaves it
        // untouched.
        Assert.Equal(0, Setup("--upgrade --quiet --target \"" + target + "\""));
        Assert.Equal(new[] { "TargetPath=/otro/juego.exe" }, File.ReadAllLines(desktop));
    }

    [Fact]
    public void QuietInstallIsRefusedWithoutTargetOrIntoAFolderWithFiles()
    {
        Assert.Equal(1, Setup("--quiet"));
        Assert.Equal("ERROR", LogLines()[1]);

        string target = Path.Combine(root, "busy");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "mine.txt"), "mine");
        Assert.Equal(1, Setup("--quiet --target \"" + target + "\""));
        Assert.Equal("ERROR", LogLines()[1]);
        // A refused install neither adds nor changes anything in the folder.
        Assert.Equal(new[] { Path.Combine(target, "mine.txt") }, Directory.GetFileSystemEntries(target));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(target, "mine.txt")));
    }

    [Fact]
    public void UpgradeReplacesALauncherFolderInPlace()
    {
        string target = Launcher(Path.Combine(root, "Juego"), "L2AgentLauncher.exe");
        Assert.Equal(0, Setup("--upgrade --quiet --wait-pid " + ExitedPid() + " --target \"" + target + "\""));
        // The third log line names the folder that ended up holding the launcher.
        Assert.Equal(new[] { "OK upgrade", target }, new[] { LogLines()[1], LogLines()[2] });
        Assert.NotEqual("old", File.ReadAllText(Path.Combine(target, "L2AgentLauncher.exe")));
        // The old app.asar is replaced by the payload's copy, which is empty in the build under
        // test.
        Assert.Equal("", File.ReadAllText(Path.Combine(target, "resources", "app.asar")));
    }

    [Fact]
    public void UpgradeMigratesAnUnmoFolderToItsAgentSiblingAndRelaunches()
    {
        string source = Launcher(Path.Combine(root, "L2UnmoLauncher"), "L2UnmoLauncher.exe");
        string target = Path.Combine(root, "L2AgentLauncher");
        string oldExe = Path.Combine(source, "L2UnmoLauncher.exe"), newExe = Path.Combine(target, "L2AgentLauncher.exe");
        Shortcut(Path.Combine(Shell, "Programs", "L2 Unmo Launcher", "L2 Unmo Launcher.lnk"), "TargetPath=" + oldExe);
        // Only TargetPath is expected to change here: the Arguments field and an icon from another
        // file must stay as they are.
        Shortcut(Path.Combine(Shell, "Desktop", "Raid.lnk"), "TargetPath=" + oldExe, "Arguments=--raid", "IconLocation=/iconos/raid.ico");
        // An icon that points into the old executable is moved to the new one, keeping its ",0"
        // index.
        Shortcut(Path.Combine(Shell, "Desktop", "Juego.lnk"), "TargetPath=" + oldExe, "IconLocation=" + oldExe + ",0");
        string output;
        Assert.Equal(0, Setup("--upgrade --quiet --relaunch --target \"" + source + "\"", out output));
        Assert.Contains("migrated-from " + source, File.ReadAllText(Log));
        Assert.False(Directory.Exists(source));
        Assert.True(File.Exists(newExe));
        // --relaunch starts the launcher from the new folder, and the launcher stub prints that
        // folder.
        Assert.Equal("L2AgentLauncher iniciado en " + target, output);

        // The old Unmo Programs folder is removed, and an Agent shortcut replaces it.
        Assert.False(Directory.Exists(Path.Combine(Shell, "Programs", "L2 Unmo Launcher")));
        Assert.Equal(newExe, Field(Path.Combine(Shell, "Programs", "L2 Agent Launcher", "L2 Agent Launcher.lnk"), "TargetPath"));
        string raid = Path.Combine(Shell, "Desktop", "Raid.lnk"), game = Path.Combine(Shell, "Desktop", "Juego.lnk");
        Assert.Equal(new[] { newExe, "--raid", "/iconos/raid.ico" }, new[] { Field(raid, "TargetPath"), Field(raid, "Arguments"), Field(raid, "IconLocation") });
        Assert.Equal(new[] { newExe, newExe + ",0" }, new[] { Field(game, "TargetPath"), Field(game, "IconLocation") });
    }

    [Fact]
    public void UpgradeRefusesFoldersThatAreNotPureLaunchers()
    {
        string plain = Path.Combine(root, "plain");
        Directory.CreateDirectory(plain);
        Assert.Equal(1, Setup("--upgrade --quiet --target \"" + plain + "\""));
        Assert.Equal("ERROR upgrade", LogLines()[1]);

        // A launcher that holds the game, started again after the refusal.
        string withGame = Path.Combine(root, "withGame");
        Assert.Equal(0, Setup("--quiet --target \"" + withGame + "\""));
        File.WriteAllText(Path.Combine(withGame, "l2.exe"), "game");
        string output;
        // Even a refused upgrade runs --relaunch, so the user's launcher starts again from the
        // same folder.
        Assert.Equal(1, Setup("--upgrade --quiet --relaunch --target \"" + withGame + "\"", out output));
        Assert.Equal("ERROR upgrade", LogLines()[1]);
        Assert.Equal("L2AgentLauncher iniciado en " + withGame, output);

        string withFolder = Launcher(Path.Combine(root, "withFolder"), "L2AgentLauncher.exe");
        // Any subfolder other than resources means the folder is not a pure launcher, and the
        // refusal keeps that subfolder.
        Directory.CreateDirectory(Path.Combine(withFolder, "system"));
        Assert.Equal(1, Setup("--upgrade --quiet --target \"" + withFolder + "\""));
        Assert.True(Directory.Exists(Path.Combine(withFolder, "system")));
    }

    /// <summary>
    /// A missing, empty or launcher-only sibling is used as the target of the move, while a file or
    /// a folder holding other files keeps the upgrade in the Unmo folder.
    /// </summary>
    [Theory]
    [InlineData("missing", true)]
    [InlineData("empty", true)]
    [InlineData("file", false)]
    [InlineData("other", false)]
    [InlineData("launcher", true)]
    public void UpgradeOfAnUnmoFolderChoosesItsSibling(string sibling, bool migrates)
    {
        string source = Launcher(Path.Combine(root, "L2UnmoLauncher"), "L2UnmoLauncher.exe");
        string target = Path.Combine(root, "L2AgentLauncher");
        if (sibling == "empty" || sibling == "other") Directory.CreateDirectory(target);
        if (sibling == "other") File.WriteAllText(Path.Combine(target, "notes.txt"), "mine");
        if (sibling == "file") File.WriteAllText(target, "mine");
        if (sibling == "launcher") Launcher(target, "L2AgentLauncher.exe");
        Assert.Equal(0, Setup("--upgrade --quiet --target \"" + source + "\""));
        // The third log line is the folder that was installed into, so it shows which case was
        // chosen.
        Assert.Equal(migrates ? target : source, LogLines()[2]);
        Assert.Equal(!migrates, Directory.Exists(source));
        // A sibling with someone else's files is never overwritten.
        if (sibling == "other") Assert.Equal("mine", File.ReadAllText(Path.Combine(target, "notes.txt")));
    }

    [Fact]
    public void InstallClearsLeftoverStageAndBackupFoldersButNotOthers()
    {
        string target = Path.Combine(root, "L2AgentLauncher");
        // Stage and old folders next to the target are removed on install, while any other
        // ".l2agent-" name is kept.
        foreach (string leftover in new[] { ".l2agent-stage-1", ".l2agent-old-2", ".l2agent-notes" })
            Directory.CreateDirectory(target + leftover);
        Assert.Equal(0, Setup("--quiet --no-shortcuts --target \"" + target + "\""));
        Assert.Equal(new[] { target + ".l2agent-notes" }, Directory.GetDirectories(root, "*.l2agent-*"));
        // With --no-shortcuts the shell folder is never even created.
        Assert.False(Directory.Exists(Shell));
    }
}
