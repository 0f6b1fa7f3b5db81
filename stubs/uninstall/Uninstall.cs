/*
 * Stand-in for the 六边形AI uninstaller that the installer's registry entry names
 * (UninstallString, and QuietUninstallString with --silent). It removes what the installer
 * wrote: the per-user uninstall key, the desktop and start-menu shortcuts where present, and the
 * install folder it runs from. Without --silent it asks Yes/No first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Uninstall
{
    const string APP = "六边形AI";
    const string REG_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DalneRo";

    [STAThread]
    static int Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        if (Array.IndexOf(args, "--silent") < 0 &&
            MessageBox.Show("确定要卸载 " + APP + " 吗？\n" + dir, APP, MessageBoxButtons.YesNo) != DialogResult.Yes)
            return 1;

        try { Registry.CurrentUser.DeleteSubKeyTree(REG_KEY, false); } catch { }
        string lnk = APP + ".lnk";
        Delete(Path.Combine(Folder(Environment.SpecialFolder.DesktopDirectory,
            Path.Combine(Env("USERPROFILE"), "Desktop")), lnk));
        Delete(Path.Combine(Folder(Environment.SpecialFolder.Programs,
            Path.Combine(new[] { Env("APPDATA"), "Microsoft", "Windows", "Start Menu", "Programs" })), lnk));
        try { Directory.Delete(dir, true); }
        catch
        {
            // Windows keeps a running exe locked: the folder goes once this process has ended.
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe",
                "/c timeout /t 2 /nobreak >nul & rd /s /q \"" + dir + "\"");
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            try { Process.Start(psi); } catch { }
        }
        return 0;
    }

    static void Delete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    static string Env(string name)
    {
        return Environment.GetEnvironmentVariable(name) ?? "";
    }

    static string Folder(Environment.SpecialFolder f, string fallback)
    {
        string s = Environment.GetFolderPath(f);
        return !string.IsNullOrEmpty(s) ? s : fallback;
    }
}
