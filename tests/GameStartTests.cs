/*
 * Tests the game starter in two ways: GameStart.exe is run under mono with a JSON request on
 * standard input, and GameStart.Build is called directly. For a run, the test reads "PID n" from
 * the first line of output and then reads that process's argument list from /proc, so these tests
 * need Linux. Build is expected to throw ArgumentException for a bad request, and a run is
 * expected to exit with code 2 when input is missing or unusable.
 */
using System;
using System.IO;
using Xunit;

public class GameStartTests
{
    /// <summary>
    /// Four levels above the test binaries' folder is the repository root, and stubs/game there
    /// holds the fake game executables.
    /// </summary>
    private static readonly string Game = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/game"));

    private static int Start(string request, out int pid)
    {
        string output;
        int code = Run.Mono("GameStart.exe", "", request, null, out output);
        // Any other output gives -1, and CommandLine then fails because /proc/-1 does not exist.
        pid = output.StartsWith("PID ") ? int.Parse(output.Substring(4)) : -1;
        return code;
    }

    private static string[] CommandLine(int pid)
    {
        // /proc separates arguments with NUL and ends with one, so trimming the last NUL keeps
        // Split from adding an empty final element.
        return File.ReadAllText("/proc/" + pid + "/cmdline").TrimEnd('\0').Split('\0');
    }

    [Fact]
    public void StartsTheGameWithOrWithoutCredentials()
    {
        string exe = Path.Combine(Game, "l2.exe");
        int pid;
        Assert.Equal(0, Start("{\"executable\":\"" + exe + "\",\"login\":\"demo\",\"password\":\"secret\"}", out pid));
        Assert.Equal(new[] { exe, "account=demo", "password=secret" }, CommandLine(pid));

        Assert.Equal(0, Start("{\"executable\":\"" + exe + "\"}", out pid));
        Assert.Equal(new[] { exe }, CommandLine(pid));
    }

    [Fact]
    public void TheVoiceCompanionStartsTheGameAndItsPidIsPrinted()
    {
        int pid;
        Assert.Equal(0, Start("{\"executable\":\"" + Path.Combine(Game, "L2UnmoVoice.exe") + "\"}", out pid));
        Assert.NotEqual(0, pid);
        // Asking for L2UnmoVoice.exe starts l2.exe from the same folder, with no arguments.
        Assert.Equal(new[] { Path.Combine(Game, "l2.exe") }, CommandLine(pid));
    }

    [Theory]
    [InlineData("/juego/l2.exe", "demo", null)]
    [InlineData("/juego/l2.exe", "de mo", "secret")]
    [InlineData("/juego/l2.exe", "demo", "long")]
    [InlineData("/juego/L2UnmoVoice.exe", "demo", "secret")]
    [InlineData("/juego/otro.exe", null, null)]
    [InlineData("juego/l2.exe", null, null)]
    public void BuildRefusesBadRequests(string executable, string login, string password)
    {
        // A 129-character password, which is expected to be refused as too long.
        if (password == "long") password = new string('x', 129);
        var request = new GameStart.Request { executable = executable, login = login, password = password };
        Assert.Throws<ArgumentException>(() => GameStart.Build(request));
    }

    [Fact]
    public void MainExitCodes()
    {
        int pid;
        Assert.Equal(2, Start(null, out pid));
        Assert.Equal(2, Start("{\"executable\":\"" + Path.Combine(Game, "nada", "l2.exe") + "\"}", out pid));
        // A login without a password also gives exit code 2.
        Assert.Equal(2, Start("{\"executable\":\"" + Path.Combine(Game, "l2.exe") + "\",\"login\":\"demo\"}", out pid));
    }
}
