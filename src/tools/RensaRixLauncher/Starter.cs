/*
 * Starts a bundled runtime executable from the Launcher/runtime folder beside this program,
 * passing the quoted Launcher/app folder as its only argument, and reports missing files or a
 * failed start in an error dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class Starter
{
    [STAThread]
    private static int Main()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var runtimeDir = Path.Combine(baseDir, "Launcher", "runtime");
        var runtimeExe = Path.Combine(runtimeDir, "RensaRix.exe");
        // A trailing backslash is trimmed because, directly before the closing quote added below,
        // it would escape that quote in Windows argument parsing.
        var gameDir = Path.Combine(baseDir, "Launcher", "app").TrimEnd('\\');

        if (!File.Exists(runtimeExe) || !Directory.Exists(gameDir))
        {
            MessageBox.Show(
                "Some RensaRix files are missing.\n\nPlease install the game again from rensarix.com.",
                "RensaRix",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            // Exit code 2 means files are missing, 1 means the start threw, and 0 means the
            // runtime was launched.
            return 2;
        }

        try
        {
            var info = new ProcessStartInfo(runtimeExe, "\"" + gameDir + "\"");
            info.WorkingDirectory = runtimeDir;
            info.UseShellExecute = false;
            Process.Start(info);
            // Returns at once without waiting for the runtime to exit.
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "The RensaRix launcher could not start:\n\n" + ex.Message,
                "RensaRix",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }
}
