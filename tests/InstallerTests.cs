/*
 * Tests drive the installer in two ways: through its program entry point, invoked by reflection
 * with command-line switches, and through the Wizard form, whose buttons are clicked from code.
 * They check the payload files, the per-user uninstall registry values, exit codes and the error
 * text, launching the app, switch parsing, overwrite on reinstall, the launcher fallback and the
 * elevated start page. The installer's default folder comes from the redirected environment
 * variables, so the default-folder test can expect a path inside scratch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Runs the installer's own entry point and wizard. Every test points the user folders at a fresh
// scratch folder and removes the uninstall key it wrote.
public class InstallerTests : IDisposable
{
    /// <summary>
    /// The GUID makes the folder unique per test-class instance, and xUnit builds a new instance
    /// for each test.
    /// </summary>
    readonly string scratch = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));

    public InstallerTests()
    {
        Directory.CreateDirectory(scratch);
        // The test at the end of the default-folder check shows that Installer.DefaultDir() builds
        // on XDG_DATA_HOME.
        foreach (string v in new[] { "APPDATA", "USERPROFILE", "XDG_DESKTOP_DIR", "XDG_DATA_HOME" })
            Environment.SetEnvironmentVariable(v, Path.Combine(scratch, v));
    }

    public void Dispose()
    {
        // Passing false means no exception when a test wrote no key.
        Registry.CurrentUser.DeleteSubKeyTree(Installer.REG_KEY, false);
        try { Directory.Delete(scratch, true); } catch { }
    }

    /// <summary>
    /// The args array is wrapped in an object array because the entry point takes one string[]
    /// parameter; the cast requires that it returns int.
    /// </summary>
    static int Main(params string[] args)
    {
        return (int)typeof(Installer).Assembly.EntryPoint.Invoke(null, new object[] { args });
    }

    string Silent(string dir)
    {
        // The /D value is quoted here, unlike in some other tests, so both forms get parsed; the
        // switches stop a desktop shortcut and a launch.
        Assert.Equal(0, Main("/S", "/D=\"" + dir + "\"", "/nodesktop", "/nolaunch"));
        return dir;
    }

    static void AssertPayload(string dir)
    {
        foreach (string f in new[] { "DalneRo.exe", "uninstall.exe", "icon.ico" })
            Assert.True(File.Exists(Path.Combine(dir, f)), f);
    }

    /// <summary>
    /// Depth-first, pre-order search that checks the root itself first and returns null when
    /// nothing matches.
    /// </summary>
    static Control Find(Control root, Func<Control, bool> match)
    {
        if (match(root)) return root;
        foreach (Control c in root.Controls)
        {
            Control found = Find(c, match);
            if (found != null) return found;
        }
        return null;
    }

    static Control Find(Control root, string text)
    {
        return Find(root, c => c.Text == text);
    }

    [Fact]
    public void SilentInstallWritesPayloadAndUninstallEntry()
    {
        // A space in the path checks that paths are quoted where the registry values need it.
        string dir = Silent(Path.Combine(scratch, "folder with space"));
        AssertPayload(dir);
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Installer.REG_KEY))
        {
            string exe = "\"" + Path.Combine(dir, "uninstall.exe") + "\"";
            Assert.Equal(Installer.APP, k.GetValue("DisplayName"));
            Assert.Equal("1.0.24", k.GetValue("DisplayVersion"));
            Assert.Equal(dir, k.GetValue("InstallLocation"));
            Assert.Equal(exe, k.GetValue("UninstallString"));
            Assert.Equal(exe + " --silent", k.GetValue("QuietUninstallString"));
            Assert.Equal(1, k.GetValue("NoModify"));
            Assert.Equal(1, k.GetValue("NoRepair"));
            Assert.True((int)k.GetValue("EstimatedSize") > 0);
        }
    }

    [Fact]
    public void SilentInstallFailureExitsOneWithMessage()
    {
        // A regular file stands where a parent folder should be, so creating the install folder
        // under it fails.
        string file = Path.Combine(scratch, "file");
        File.WriteAllText(file, "x");
        TextWriter old = Console.Error;
        StringWriter err = new StringWriter();
        Console.SetError(err);
        try { Assert.Equal(1, Main("/S", "/D=" + Path.Combine(file, "app"), "/nolaunch")); }
        finally { Console.SetError(old); }
        Assert.StartsWith("install failed:", err.ToString());
    }

    [Fact]
    public void SilentInstallLaunchesInstalledApp()
    {
        string exe = Path.Combine(scratch, "launch", "DalneRo.exe");
        Assert.Equal(0, Main("/S", "/D=" + Path.GetDirectoryName(exe), "/nodesktop"));
        Process app = null;
        // Polls every 100 ms for up to 10 seconds, because the app starts in a separate process
        // after Main returns.
        for (DateTime end = DateTime.Now.AddSeconds(10); app == null && DateTime.Now < end; Thread.Sleep(100))
            app = Process.GetProcesses().FirstOrDefault(p => CommandLine(p).Contains(exe));
        Assert.NotNull(app);
        app.Kill();
    }

    static string CommandLine(Process p)
    {
        // Linux /proc holds NUL-separated arguments; Contains still finds the path, and unreadable
        // entries give "".
        try { return File.ReadAllText("/proc/" + p.Id + "/cmdline"); } catch { return ""; }
    }

    [Fact]
    public void WizardInstallsThroughItsPages()
    {
        string dir = Path.Combine(scratch, "wizard");
        Wizard w = new Wizard(Installer.DefaultDir(), false, true, true);
        // Show rather than ShowDialog keeps control in the test so it can click and inspect.
        w.Show();
        Button next = (Button)Find(w, "下一步");
        next.PerformClick();
        ((TextBox)Find(w, c => c is TextBox)).Text = dir;
        ((CheckBox)Find(w, "安装完成后运行 " + Installer.APP)).Checked = false;
        Assert.Equal("安装", next.Text);
        next.PerformClick();
        // Pumps messages until the button reads 完成 or 30 seconds pass, so the events that follow
        // the install click can run.
        DateTime end = DateTime.Now.AddSeconds(30);
        while (!(next.Visible && next.Text == "完成") && DateTime.Now < end) Application.DoEvents();
        Assert.Equal("完成", next.Text);
        Assert.NotNull(Find(w, Installer.APP + " 已成功安装到：\n" + dir +
            "\n\n已创建开始菜单快捷方式；桌面快捷方式按你的选择创建。\n" +
            "卸载可在此电脑的「应用和功能」中找到，或运行安装目录下的 uninstall.exe。"));
        AssertPayload(dir);
        // The final click must close and dispose the wizard.
        next.PerformClick();
        Assert.True(w.IsDisposed);
    }

    [Fact]
    public void DirSwitchLastWinsAndEmptyFallsBackToDefault()
    {
        string first = Path.Combine(scratch, "first"), last = Path.Combine(scratch, "last");
        // Two /D switches: only the last folder is filled, and the first is never created.
        Assert.Equal(0, Main("/S", "/D=" + first, "/D=\"" + last + "\"", "/nodesktop", "/nolaunch"));
        AssertPayload(last);
        Assert.False(Directory.Exists(first));

        // An empty /D= falls back to the default folder, which is under
        // XDG_DATA_HOME/Programs/DalneRo.
        Assert.Equal(0, Main("/S", "/D=", "/nodesktop", "/nolaunch"));
        Assert.Equal(Path.Combine(scratch, "XDG_DATA_HOME", "Programs", "DalneRo"), Installer.DefaultDir());
        AssertPayload(Installer.DefaultDir());
    }

    [Fact]
    public void ReinstallReplacesChangedPayloadFile()
    {
        string exe = Path.Combine(Silent(Path.Combine(scratch, "app")), "DalneRo.exe");
        File.WriteAllText(exe, "changed");
        Silent(Path.Combine(scratch, "app"));
        Assert.NotEqual("changed", File.ReadAllText(exe));
    }

    [Fact]
    public void LauncherFallsBackToCommandScriptWithoutExe()
    {
        // scratch has no DalneRo.exe, so the launcher path falls back to the .cmd script.
        Assert.Equal(Path.Combine(scratch, "启动应用.cmd"), Installer.LauncherPath(scratch));
        string dir = Silent(Path.Combine(scratch, "app"));
        Assert.Equal(Path.Combine(dir, "DalneRo.exe"), Installer.LauncherPath(dir));
    }

    [Fact]
    public void ElevatedStartOpensOnFolderPage()
    {
        string dir = Path.Combine(scratch, "elevated");
        string seen = null;
        bool back = false;
        EventHandler idle = null;
        idle = delegate (object s, EventArgs e)
        {
            // Unsubscribing first makes the check run once; closing the form lets Main return.
            Application.Idle -= idle;
            Form w = Application.OpenForms.Cast<Form>().Single();
            seen = ((TextBox)Find(w, c => c is TextBox)).Text;
            back = Find(w, "上一步").Visible && Find(w, "安装").Visible;
            w.Close();
        };
        Application.Idle += idle;
        Assert.Equal(0, Main("/elevated", "/D=" + dir));
        Assert.Equal(dir, seen);
        Assert.True(back);
    }
}
