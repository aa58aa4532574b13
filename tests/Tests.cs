/*
 * Runs the built launcher and vkprobe programs under mono as child processes and checks their exit
 * codes, their standard output and the JSON file vkprobe writes. Mono starts each child, can
 * preload a library from stubs/bin through LD_PRELOAD, can press Return in a window that xdotool
 * finds, and then waits up to a minute. All paths come from a root four folders above the test
 * assembly, so the programs must already be built in Debug for net48. LauncherCopy gives a test a
 * folder holding only the launcher, so the test can lay out the Launcher folders itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Runs the built programs under mono, as the README does; the tests of this class run one after another.
public class Tests
{
    /// <summary>
    /// Climbs four folders up from the test assembly's folder, and every path below is built from
    /// this root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string LauncherDir = Path.Combine(Root, "src/tools/RensaRixLauncher/bin/Debug/net48");
    static readonly string Launcher = Path.Combine(LauncherDir, "RensaRixLauncher.exe");
    static readonly string Vkprobe = Path.Combine(Root, "src/vkprobe/core/bin/Debug/net48/vkprobe.exe");
    static readonly string Stubs = Path.Combine(Root, "stubs/bin");

    // Answers the RensaRix error box with Return when box is set.
    static (int Code, string Output) Mono(string[] args, string preload = null, bool box = false, string cwd = null)
    {
        // Only standard output is redirected, and the working directory falls back to the root
        // when cwd is null.
        var info = new ProcessStartInfo("mono", args) { RedirectStandardOutput = true, WorkingDirectory = cwd ?? Root };
        if (preload != null) info.Environment["LD_PRELOAD"] = Path.Combine(Stubs, preload);
        using var p = Process.Start(info);
        // Reading starts before any waiting so that a full output pipe cannot stall the child
        // while the test looks for the window or waits for exit.
        var output = p.StandardOutput.ReadToEndAsync();
        if (box)
        {
            // The --sync option blocks until a window whose name matches RensaRix appears, and
            // timeout stops the search after 30 seconds.
            var search = Process.Start(new ProcessStartInfo("timeout", "30 xdotool search --sync --name RensaRix") { RedirectStandardOutput = true });
            var id = search.StandardOutput.ReadLine();
            // Pressing Return closes the error box so that the launcher can go on and exit.
            Process.Start("xdotool", new[] { "key", "--window", id, "Return" }).WaitForExit();
        }
        // ExitCode can be read only after the process has exited.
        Assert.True(p.WaitForExit(60000));
        return (p.ExitCode, output.Result);
    }

    // A launcher alone in a new folder, with what the test lays beside it.
    static string LauncherCopy()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.Copy(Launcher, Path.Combine(dir, "RensaRixLauncher.exe"));
        return dir;
    }

    [Fact]
    public void LauncherStartsTheRuntimeOnTheAppFolder()
    {
        var (code, output) = Mono(new[] { Launcher });
        Assert.Equal(0, code);
        // The launcher passes its own Launcher/app folder as the single argument and sets
        // Launcher/runtime as the working directory, and the RensaRix program prints both.
        Assert.Contains("args [" + Path.Combine(LauncherDir, "Launcher/app") + "] cwd " + Path.Combine(LauncherDir, "Launcher/runtime"), output);
    }

    [Fact]
    public void LauncherWithoutItsFilesSaysSoAndExits2()
    {
        var dir = LauncherCopy();
        // The copied folder has no Launcher folder, so the launcher shows its box and exits with
        // 2.
        Assert.Equal(2, Mono(new[] { Path.Combine(dir, "RensaRixLauncher.exe") }, box: true).Code);
    }

    [Fact]
    public void LauncherThatCannotStartTheRuntimeExits1()
    {
        var dir = LauncherCopy();
        Directory.CreateDirectory(Path.Combine(dir, "Launcher/app"));
        Directory.CreateDirectory(Path.Combine(dir, "Launcher/runtime"));
        // Both folders and the runtime file exist, but an empty file cannot run as a program.
        File.WriteAllText(Path.Combine(dir, "Launcher/runtime/RensaRix.exe"), "");
        Assert.Equal(1, Mono(new[] { Path.Combine(dir, "RensaRixLauncher.exe") }, box: true).Code);
    }

    [Fact]
    public void VkprobeTestsTheD3d9StandIn()
    {
        var result = Path.Combine(Directory.CreateTempSubdirectory().FullName, "result.json");
        Assert.Equal(0, Mono(new[] { Vkprobe, Path.Combine(Stubs, "d3d9.so"), result }, "kernel32.so").Code);
        // Key order and the trailing newline must match exactly.
        Assert.Equal("{\"ok\":true,\"code\":0,\"stage\":\"device\",\"adapter\":\"RensaRix d3d9 stand-in\",\"vendor\":\"01ab\",\"device\":\"002c\",\"driver\":\"9.18.13.4052\","
            + "\"clear\":\"0x00000000\",\"present\":\"0x00000000\"}\n", File.ReadAllText(result));
    }

    [Fact]
    public void VkprobeWithoutArgumentsExits2AndWritesNothing()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(2, Mono(new[] { Vkprobe }, cwd: dir).Code);
        // Missing arguments must leave the working directory empty.
        Assert.Empty(Directory.GetFileSystemEntries(dir));
    }

    [Theory]
    [InlineData("missing.so", 10, "{\"ok\":false,\"code\":10,\"stage\":\"load\",\"win32\":126}\n")]
    [InlineData("kernel32.so", 11, "{\"ok\":false,\"code\":11,\"stage\":\"export\"}\n")]
    public void VkprobeReportsTheStageThatFails(string library, int code, string json)
    {
        var result = Path.Combine(Directory.CreateTempSubdirectory().FullName, "result.json");
        Assert.Equal(code, Mono(new[] { Vkprobe, Path.Combine(Stubs, library), result }, "kernel32.so").Code);
        Assert.Equal(json, File.ReadAllText(result));
    }
}
