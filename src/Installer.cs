/*
 * Parses the command-line switches, then either installs straight away (silent mode) or hands the
 * parsed values to the Wizard form as its starting state. RunInstall is the single install path
 * for both modes. It creates the folder, extracts the embedded zip, writes the icon, makes
 * shortcuts and writes a per-user uninstall registry entry, and it reports each step through an
 * optional callback. Folder creation and extraction failures reach the caller. The icon, shortcut
 * and registry steps swallow their own errors, so a failure in any of them still ends in a
 * completed install.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

// 六边形AI 安装器（图形向导 + 静默参数）
//
// 流程：
//   欢迎 → 选择安装目录 → 安装（解压内置 payload 到目标目录）→ 写快捷方式 /
//   注册卸载信息 → 完成（可立即运行）
//
// 命令行（静默安装）：
//   /S 静默   /D 安装目录   /nodesktop 不建桌面快捷方式   /nolaunch 完成后不自动启动
//
// 图标 (.ico)、压缩包 (payload.zip) 作为嵌入资源打进本程序。
internal class Installer
{
    internal const string APP = "六边形AI";
    internal const string VERSION = "1.0.24";
    internal const string PUBLISHER = "六边形AI";
    /// <summary>
    /// Used only under Registry.CurrentUser, so the uninstall entry belongs to the current user.
    /// </summary>
    internal const string REG_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DalneRo";

    [STAThread]
    static int Main(string[] args)
    {
        // Stays null unless a /D= switch supplies a path; a later /D= replaces an earlier one.
        string dir = null;
        bool desktop = true;
        bool launch = true;
        bool silent = false;          // 是否命令行静默安装
        // Only changes which page the wizard opens on; silent mode ignores it.
        bool elevated = false;        // 是否已由程序自己提权后重启

        // Matching is exact and case-sensitive apart from /S and /s, and unknown arguments are
        // ignored. For example, /D="C:\Apps\X" has its quotes stripped by Trim('"') and becomes
        // C:\Apps\X.
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            if (a == "/S" || a == "/s" || a == "/silent") silent = true;
            else if (a == "/elevated") elevated = true;
            else if (a == "/nodesktop") desktop = false;
            else if (a == "/nolaunch") launch = false;
            else if (a.StartsWith("/D=")) dir = a.Substring(3).Trim('"');
        }
        // An empty /D= also falls back to the default folder.
        if (string.IsNullOrEmpty(dir)) dir = DefaultDir();

        if (silent)
        {
            try
            {
                // A null callback makes every Report call a no-op.
                RunInstall(dir, desktop, null);
                if (launch) LaunchApp(dir);
                return 0;
            }
            catch (Exception ex)
            {
                // A failure while writing the message is ignored, so exit code 1 is still
                // returned.
                try { Console.Error.WriteLine("install failed: " + ex.Message); } catch { }
                return 1;
            }
        }

        // 图形界面
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Run blocks until the wizard closes; the GUI path returns 0 whatever the outcome.
        Application.Run(new Wizard(dir, elevated, desktop, launch));
        return 0;
    }

    internal static string DefaultDir()
    {
        // 用户级安装，无需管理员，默认放在 Local AppData\Programs。
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Gives the Programs subfolder of the per-user local application data folder, with the app
        // folder beneath it.
        return Path.Combine(Path.Combine(local, "Programs"), "DalneRo");
    }

    /// <summary>把内置压缩包解压到 <paramref name="dir"/>。</summary>
    internal static void RunInstall(string dir, bool desktop, Action<string> status)
    {
        // The order matters. Extraction must come before LauncherPath, which checks whether the
        // exe exists. The icon must exist before shortcuts point at it. Registration comes last,
        // so DirSize counts everything that was written.
        Report(status, "正在创建安装目录...");
        Directory.CreateDirectory(dir);

        Report(status, "正在解压程序文件...");
        ExtractPayload(dir);

        Report(status, "正在写入图标...");
        WriteIcon(dir);

        Report(status, "正在创建快捷方式...");
        string target = LauncherPath(dir);
        string icon = Path.Combine(dir, "icon.ico");
        string lnkName = APP + ".lnk";
        if (desktop)
            TryShortcut(DesktopDir(), lnkName, target, dir, icon);
        // The start-menu shortcut is always attempted; the desktop one only when the flag is set.
        TryShortcut(StartMenuDir(), lnkName, target, dir, icon);

        Report(status, "正在登记卸载信息...");
        RegisterUninstall(dir);

        Report(status, "安装完成");
    }

    static void Report(Action<string> status, string msg)
    {
        // Exceptions thrown by the callback are swallowed, so a UI problem cannot abort the
        // install.
        if (status != null) { try { status(msg); } catch { } }
    }

    internal static string LauncherPath(string dir)
    {
        string exe = Path.Combine(dir, "DalneRo.exe");
        if (File.Exists(exe)) return exe;
        // When the payload has no exe, the shortcuts and launch fall back to the command script.
        return Path.Combine(dir, "启动应用.cmd");
    }

    internal static void LaunchApp(string dir)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(LauncherPath(dir));
            psi.WorkingDirectory = dir;
            // Shell execution lets a .cmd target run through its file association; any launch
            // failure is ignored.
            psi.UseShellExecute = true;
            Process.Start(psi);
        }
        catch { }
    }

    static void ExtractPayload(string destDir)
    {
        // The resource is copied to a uniquely named temp file and opened from there; the finally
        // block deletes the file even if extraction throws.
        string tmp = Path.Combine(Path.GetTempPath(), "hexagon-" + Guid.NewGuid().ToString("N") + ".zip");
        using (Stream s = Res("payload.zip"))
        {
            // A missing payload is the one failure here that aborts the whole install.
            if (s == null) throw new Exception("内置安装数据缺失");
            using (FileStream fs = File.Create(tmp))
                s.CopyTo(fs);
        }
        try
        {
            using (FileStream fs = File.OpenRead(tmp))
            using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Read, false, Encoding.UTF8))
            {
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    // An entry whose Name is empty ends in '/' and is a directory. "data/" only
                    // creates a folder, while "data/a.txt" creates "data" first and then extracts
                    // into it.
                    string rel = e.FullName.Replace('/', Path.DirectorySeparatorChar);
                    string dest = Path.Combine(destDir, rel);
                    if (e.Name.Length == 0)
                    {
                        Directory.CreateDirectory(dest);
                        continue;
                    }
                    string parent = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    // Overwrite is on, so reinstalling over an existing folder replaces the files.
                    e.ExtractToFile(dest, true);
                }
            }
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    static void WriteIcon(string dir)
    {
        try
        {
            using (Stream s = Res("icon.ico"))
            {
                // A missing icon resource is skipped silently; the shortcuts and registry still
                // name the icon path.
                if (s != null)
                    using (FileStream fs = File.Create(Path.Combine(dir, "icon.ico")))
                        s.CopyTo(fs);
            }
        }
        catch { }
    }

    static void RegisterUninstall(string dir)
    {
        try
        {
            // CreateSubKey opens the key if it already exists, so a reinstall rewrites the same
            // values.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(REG_KEY))
            {
                string exe = Path.Combine(dir, "uninstall.exe");
                k.SetValue("DisplayName", APP);
                k.SetValue("DisplayVersion", VERSION);
                k.SetValue("Publisher", PUBLISHER);
                k.SetValue("InstallLocation", dir);
                // The quotes keep a path with spaces as a single command.
                k.SetValue("UninstallString", "\"" + exe + "\"");
                k.SetValue("QuietUninstallString", "\"" + exe + "\" --silent");
                k.SetValue("DisplayIcon", Path.Combine(dir, "icon.ico"));
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is stored in kilobytes: 5,242,880 bytes / 1024 = 5120. A size of
                // zero, or a failed scan, leaves the value out.
                long size = 0;
                try { size = DirSize(dir); } catch { }
                if (size > 0) k.SetValue("EstimatedSize", (int)(size / 1024), RegistryValueKind.DWord);
            }
        }
        catch { }
    }

    static long DirSize(string d)
    {
        long sz = 0;
        foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
        {
            // A file that cannot be read adds nothing; a failure to enumerate the folder
            // propagates to the catch above.
            try { sz += new FileInfo(f).Length; } catch { }
        }
        return sz;
    }

    internal static Stream Res(string name)
    {
        // Names must match the manifest resource names exactly; callers treat null as a missing
        // resource.
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    }

    static string Env(string name)
    {
        string v = Environment.GetEnvironmentVariable(name);
        // Returns an empty string instead of null so Path.Combine does not throw.
        return v != null ? v : "";
    }

    static string Folder(Environment.SpecialFolder f, string fallback)
    {
        string s = Environment.GetFolderPath(f);
        // The fallback is used when the system returns no path for the folder.
        return !string.IsNullOrEmpty(s) ? s : fallback;
    }

    internal static string DesktopDir()
    {
        return Folder(Environment.SpecialFolder.DesktopDirectory, Path.Combine(Env("USERPROFILE"), "Desktop"));
    }

    internal static string StartMenuDir()
    {
        return Folder(Environment.SpecialFolder.Programs,
            Path.Combine(new[] { Env("APPDATA"), "Microsoft", "Windows", "Start Menu", "Programs" }));
    }

    static void TryShortcut(string dir, string lnkName, string target, string workDir, string iconPath)
    {
        try
        {
            // A blank folder skips that shortcut instead of creating one in the current directory.
            if (string.IsNullOrEmpty(dir) || dir.Trim().Length == 0) return;
            Directory.CreateDirectory(dir);
            MakeShortcut(Path.Combine(dir, lnkName), target, workDir, iconPath);
        }
        catch { }
    }

    // 不引用 COM 类型库，改用后期绑定。
    static void MakeShortcut(string lnkPath, string target, string workDir, string iconPath)
    {
        // Each property is set by name on the shortcut object, and Save writes the .lnk file. Any
        // failure is caught by TryShortcut.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType == null) throw new Exception("WScript.Shell unavailable");
        object shell = Activator.CreateInstance(shellType);
        object link = shellType.InvokeMember("CreateShortcut",
            BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
        Type lt = link.GetType();
        lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
        lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { workDir });
        lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { iconPath });
        lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "六边形AI 桌面客户端" });
        lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
    }
}
