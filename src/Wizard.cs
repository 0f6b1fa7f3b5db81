/*
 * A four-page installer form (welcome, folder choice, progress, finish) keeps its pages in an
 * array with only one shown at a time. The page field decides what the Next and Back buttons do.
 * On the folder page, Next checks the path, test-writes to it, and then either relaunches elevated
 * or runs Installer.RunInstall on a background thread. That thread posts status text and the
 * result back to the UI thread with BeginInvoke. Success opens the finish page; failure returns to
 * the folder page.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

// 安装向导主窗口
internal class Wizard : Form
{
    /// <summary>
    /// Replaced from the text box when Install is clicked; read later by the worker thread, the
    /// finish text and the final launch.
    /// </summary>
    string dir;
    /// <summary>
    /// True after a /elevated restart: the welcome page is skipped and a second elevation is not
    /// offered.
    /// </summary>
    readonly bool elevated;
    readonly bool wantDesktop;
    readonly bool wantLaunch;
    /// <summary>
    /// Index into pages, from 0 to 3.
    /// </summary>
    int page;
    readonly Panel[] pages = new Panel[4];
    Panel content;
    Button btnBack, btnNext, btnCancel;
    TextBox txtDir;
    CheckBox chkDesktop, chkRun, chkFinishRun;
    ProgressBar bar;
    Label status;
    Label finishInfo;

    public Wizard(string initialDir, bool elevated, bool desktop, bool launch)
    {
        this.dir = initialDir;
        this.elevated = elevated;
        this.wantDesktop = desktop;
        this.wantLaunch = launch;

        Text = Installer.APP + " 安装程序";
        // Every control is placed with absolute coordinates inside this fixed 560×380 area.
        ClientSize = new Size(560, 380);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        // If the icon fails to load, the form keeps its default icon.
        try
        {
            using (Stream s = Installer.Res("icon.ico"))
            {
                if (s != null) Icon = new Icon(s);
            }
        }
        catch { }

        // 顶部横幅
        Panel header = new Panel();
        // Header (0–68), content (68–320) and footer (320–380) stack to fill the 380-pixel client
        // height exactly.
        header.SetBounds(0, 0, 560, 68);
        header.BackColor = Color.FromArgb(28, 31, 38);
        Label titleLbl = new Label();
        titleLbl.Text = Installer.APP + "  安装向导";
        titleLbl.ForeColor = Color.White;
        titleLbl.Font = new Font(Font.FontFamily, 13F, FontStyle.Bold);
        titleLbl.AutoSize = true;
        titleLbl.Location = new Point(24, 15);
        header.Controls.Add(titleLbl);
        Label subtitle = new Label();
        subtitle.Text = "全能 AI 桌面客户端 · 版本 " + Installer.VERSION;
        subtitle.ForeColor = Color.FromArgb(150, 160, 175);
        subtitle.AutoSize = true;
        subtitle.Location = new Point(26, 42);
        header.Controls.Add(subtitle);
        Controls.Add(header);

        // 中间内容区（切换各页）
        content = new Panel();
        content.SetBounds(0, 68, 560, 252);
        content.BackColor = Color.White;
        Controls.Add(content);

        // 底部按钮栏
        Panel footer = new Panel();
        footer.SetBounds(0, 320, 560, 60);
        footer.BackColor = Color.FromArgb(244, 245, 247);
        // Draws a one-pixel separator along the top edge of the footer.
        footer.Paint += delegate (object s, PaintEventArgs e)
        {
            using (Pen p = new Pen(Color.FromArgb(220, 222, 226)))
                e.Graphics.DrawLine(p, 0, 0, 560, 0);
        };
        btnNext = new Button();
        btnNext.Text = "下一步";
        btnNext.SetBounds(438, 15, 100, 30);
        btnNext.Click += BtnNext_Click;
        btnBack = new Button();
        btnBack.Text = "上一步";
        btnBack.SetBounds(330, 15, 100, 30);
        btnBack.Click += BtnBack_Click;
        btnCancel = new Button();
        btnCancel.Text = "取消";
        btnCancel.SetBounds(240, 15, 80, 30);
        btnCancel.Click += delegate (object s, EventArgs e) { Close(); };
        footer.Controls.Add(btnNext);
        footer.Controls.Add(btnBack);
        footer.Controls.Add(btnCancel);
        Controls.Add(footer);

        BuildPages();
        // 已经以管理员身份重启时，直接进到选择安装位置页
        ShowPage(elevated ? 1 : 0);
    }

    void BuildPages()
    {
        // 0 欢迎页
        Panel welcome = NewPage();
        Add(welcome, Heading("欢迎使用 六边形AI 安装向导"), 26, 22);
        Add(welcome, Para("此向导将把 六边形AI 安装到你的电脑。\n\n" +
            "· 你可以选择安装位置，并决定是否创建桌面快捷方式。\n" +
            "· 安装完成后，双击桌面图标即可启动。\n" +
            "· 程序运行时不弹出黑色命令行窗口，关闭窗口后仍可从托盘再次打开。\n\n" +
            "点击「下一步」继续。"), 28, 64);
        // NewTip sets its own fixed position near the bottom, so Add is not used here.
        welcome.Controls.Add(NewTip("安装默认在当前用户目录，无需管理员权限。"));

        // 1 目录页
        Panel dirPage = NewPage();
        Add(dirPage, Heading("选择安装位置"), 26, 20);
        Add(dirPage, PlainLabel("安装到："), 28, 68);
        txtDir = new TextBox();
        txtDir.SetBounds(28, 90, 400, 24);
        txtDir.Text = dir;
        dirPage.Controls.Add(txtDir);
        Button browse = new Button();
        browse.Text = "浏览...";
        browse.SetBounds(436, 89, 88, 26);
        browse.Click += Browse_Click;
        dirPage.Controls.Add(browse);
        chkDesktop = new CheckBox();
        chkDesktop.Text = "创建桌面快捷方式";
        chkDesktop.SetBounds(28, 132, 300, 24);
        // Initial states come from the /nodesktop and /nolaunch switches.
        chkDesktop.Checked = wantDesktop;
        dirPage.Controls.Add(chkDesktop);
        chkRun = new CheckBox();
        chkRun.Text = "安装完成后运行 " + Installer.APP;
        chkRun.SetBounds(28, 160, 300, 24);
        chkRun.Checked = wantLaunch;
        dirPage.Controls.Add(chkRun);
        Add(dirPage, PlainLabel("默认目录在当前用户下，无需管理员权限即可安装。"), 28, 200);

        // 2 安装进度页
        Panel progressPage = NewPage();
        Add(progressPage, Heading("正在安装"), 26, 22);
        status = PlainLabel("准备安装...");
        Add(progressPage, status, 28, 80);
        bar = new ProgressBar();
        bar.SetBounds(28, 112, 496, 16);
        // A marquee bar is used because RunInstall reports steps but no percentage.
        bar.Style = ProgressBarStyle.Marquee;
        bar.MarqueeAnimationSpeed = 30;
        progressPage.Controls.Add(bar);

        // 3 完成页
        Panel finish = NewPage();
        Add(finish, Heading("安装完成"), 26, 22);
        finishInfo = Para("");
        Add(finish, finishInfo, 28, 64);
        chkFinishRun = new CheckBox();
        chkFinishRun.Text = "立即运行 " + Installer.APP;
        chkFinishRun.SetBounds(28, 150, 300, 24);
        // Replaced by the folder-page "run" choice once the install succeeds.
        chkFinishRun.Checked = true;
        finish.Controls.Add(chkFinishRun);

        pages[0] = welcome;
        pages[1] = dirPage;
        pages[2] = progressPage;
        pages[3] = finish;
        // Every page starts hidden; ShowPage makes one visible.
        for (int i = 0; i < pages.Length; i++)
        {
            pages[i].Visible = false;
            content.Controls.Add(pages[i]);
        }
    }

    Panel NewPage()
    {
        // Docking fills the content panel, so all pages share one area.
        return new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
    }

    Label Heading(string t)
    {
        return new Label
        {
            Text = t,
            AutoSize = true,
            Font = new Font(Font.FontFamily, 12F, FontStyle.Bold),
            ForeColor = Color.FromArgb(28, 31, 38),
        };
    }

    Label Para(string t)
    {
        return new Label
        {
            Text = t,
            AutoSize = true,
            MaximumSize = new Size(500, 0),
            ForeColor = Color.FromArgb(70, 75, 85),
        };
    }

    Label PlainLabel(string t)
    {
        return new Label
        {
            Text = t,
            AutoSize = true,
            ForeColor = Color.FromArgb(70, 75, 85),
        };
    }

    Label NewTip(string t)
    {
        Label l = PlainLabel(t);
        l.ForeColor = Color.FromArgb(130, 135, 145);
        l.Location = new Point(28, 214);
        return l;
    }

    void Add(Panel p, Control c, int x, int y)
    {
        c.Location = new Point(x, y);
        p.Controls.Add(c);
    }

    void ShowPage(int p)
    {
        page = p;
        for (int i = 0; i < pages.Length; i++)
            pages[i].Visible = (i == p);
        btnBack.Visible = (p == 1);
        btnCancel.Visible = (p != 2);
        btnNext.Visible = (p != 2);
        if (p == 0) btnNext.Text = "下一步";
        else if (p == 1) btnNext.Text = "安装";
        else if (p == 3) btnNext.Text = "完成";
    }

    void BtnBack_Click(object sender, EventArgs e)
    {
        // Back does anything only from the folder page.
        if (page == 1) ShowPage(0);
    }

    void BtnNext_Click(object sender, EventArgs e)
    {
        if (page == 0)
        {
            ShowPage(1);
            return;
        }
        if (page == 1)
        {
            // Whitespace is trimmed first, then quotes. For example, ` "C:\Apps\X" ` becomes
            // C:\Apps\X.
            string d = txtDir.Text.Trim().Trim('"');
            if (d.Length == 0)
            {
                MessageBox.Show(this, "请选择安装位置。", Installer.APP);
                return;
            }
            dir = d;
            // The check creates the folder as a side effect, even when it later fails.
            if (!CanWrite(dir))
            {
                // An already elevated instance only reports the error, which avoids restarting
                // again and again.
                if (elevated)
                {
                    MessageBox.Show(this, "无法写入该目录，请选择其他位置。", Installer.APP);
                    return;
                }
                DialogResult r = MessageBox.Show(this,
                    "没有权限写入该目录：\n" + dir + "\n\n是否以管理员身份重新启动安装程序？",
                    Installer.APP, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Saying No, or a cancelled elevation, leaves the user on this page.
                if (r == DialogResult.Yes) Elevate(dir);
                return;
            }
            StartInstall();
            return;
        }
        if (page == 3)
        {
            // This box starts with the folder-page "run" choice but can be changed on the finish
            // page.
            if (chkFinishRun.Checked)
                Installer.LaunchApp(dir);
            Close();
        }
    }

    void Elevate(string d)
    {
        try
        {
            // 结尾的反斜杠会转义引号，需加倍
            string quoted = d.EndsWith("\\") ? d + "\\" : d;
            string args = "/elevated /D=\"" + quoted + "\"";
            if (!chkDesktop.Checked) args += " /nodesktop";
            if (!chkRun.Checked) args += " /nolaunch";
            ProcessStartInfo psi = new ProcessStartInfo();
            // Restarts the same executable with the runas verb. The current window closes only
            // after Process.Start returns without throwing.
            psi.FileName = Application.ExecutablePath;
            psi.Arguments = args;
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            Process.Start(psi);
            Close();
        }
        catch { }    // 用户在 UAC 提示中取消：留在当前页
    }

    void StartInstall()
    {
        // The checkbox values are read on the UI thread before the worker starts.
        bool makeDesktop = chkDesktop.Checked;
        bool runAfter = chkRun.Checked;
        ShowPage(2);
        status.Text = "正在安装...";

        Thread t = new Thread(delegate ()
        {
            try
            {
                Action<string> report = delegate (string msg)
                {
                    // Status updates are posted to the UI thread; any exception while posting is
                    // ignored.
                    try { BeginInvoke(new Action(delegate () { if (status != null) status.Text = msg; })); }
                    catch { }
                };
                Installer.RunInstall(dir, makeDesktop, report);
                Action done = delegate ()
                {
                    finishInfo.Text = Installer.APP + " 已成功安装到：\n" + dir +
                        "\n\n已创建开始菜单快捷方式；桌面快捷方式按你的选择创建。\n" +
                        "卸载可在此电脑的「应用和功能」中找到，或运行安装目录下的 uninstall.exe。";
                    // Carries the folder-page choice over to the finish-page box.
                    chkFinishRun.Checked = runAfter;
                    ShowPage(3);
                };
                BeginInvoke(done);
            }
            catch (Exception ex)
            {
                // The error is shown on the UI thread, and the user goes back to the folder page
                // to retry.
                BeginInvoke(new Action(delegate ()
                {
                    MessageBox.Show(this, "安装失败：" + ex.Message, Installer.APP,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    ShowPage(1);
                }));
            }
        });
        // A background thread does not keep the process alive once the form closes.
        t.IsBackground = true;
        t.Start();
    }

    void Browse_Click(object sender, EventArgs e)
    {
        FolderBrowserDialog fd = new FolderBrowserDialog();
        fd.Description = "选择 " + Installer.APP + " 的安装目录";
        fd.ShowNewFolderButton = true;
        // If the text is not accepted as a path, the dialog opens at its default location.
        try { fd.SelectedPath = txtDir.Text; } catch { }
        if (fd.ShowDialog(this) == DialogResult.OK)
        {
            string p = fd.SelectedPath;
            // The app folder name is appended unless it is already the last segment. C:\Apps gains
            // it; a path already ending in it, with or without a trailing separator, stays the
            // same.
            string leaf = Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar));
            if (leaf != "DalneRo") p = Path.Combine(p, "DalneRo");
            txtDir.Text = p;
        }
    }

    static bool CanWrite(string d)
    {
        try
        {
            Directory.CreateDirectory(d);
            // A probe file is written and deleted; any exception along the way counts as not
            // writable.
            string probe = Path.Combine(d, ".hexprobe.tmp");
            File.WriteAllText(probe, "x");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }
}
