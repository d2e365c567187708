/*
 * Runs a four-page Windows Forms setup wizard that unpacks an embedded zip payload into a chosen
 * folder, checks the result, adds shortcuts and a per-user uninstall registry entry, and then
 * offers to start the client. The step field drives everything: ShowStep swaps the visible page
 * panel and the footer buttons, and OnNext decides what each press does. Pressing install on page
 * 1 checks the folder with a write probe, then runs InstallInBackground on a worker thread. That
 * thread reports through UpdateProgress and ends by marshalling back to the UI thread, which shows
 * page 3 or returns to page 1. The static Log appends to install.log, whose path is fixed once the
 * install folder is known.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal class WizardForm : Form
{
    const string AppName = "FTB Link";
    const string AppVersion = "7.2.14";
    /// <summary>
    /// ClientExe serves three purposes: VerifyInstall checks for it, it is the shortcut target, and
    /// it is the process started when the wizard finishes.
    /// </summary>
    const string ClientExe = "FTBLinkClient.exe";
    /// <summary>
    /// Paths are written with '/' and converted to the platform separator before checking; after
    /// extraction each one must exist and be non-empty.
    /// </summary>
    static readonly string[] RequiredInstallFiles = new[] {
        ClientExe,
        "_internal/base_library.zip",
        "_internal/python312.dll",
        "_internal/tcl86t.dll",
        "_internal/tk86t.dll"
    };

    Panel header, pageHost, footer;
    Label lblTitle, lblSub;
    Panel[] pages;
    Button btnNext, btnBack, btnCancel;
    TextBox txtDir;
    ProgressBar bar;
    Label lblStatus, lblSpace;
    CheckBox chkRun;
    Label lblDone;
    /// <summary>
    /// Index of the visible page, 0 to 3. Only ShowStep writes it, and OnNext, the back button and
    /// the cancel button read it.
    /// </summary>
    int step = 0;

    public WizardForm()
    {
        Text = "FTB Link 安装程序 v" + AppVersion;
        ClientSize = new Size(620, 440);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        // A failure to extract the icon is swallowed, so the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        BuildHeader();
        BuildPages();
        BuildFooter();
        // The three panels use DockStyle.None and need explicit bounds, so DoLayout runs once here
        // and again from OnResize.
        DoLayout();
        ShowStep(0);
    }

    // header(92) / pageHost(填充中部) / footer(64) 自顶向下铺满窗口
    void DoLayout()
    {
        // OnResize can fire while the constructor is still building controls, before all three
        // panels exist, so layout waits until they are created.
        if (header == null || pageHost == null || footer == null) return;
        int w = ClientSize.Width, h = ClientSize.Height;
        header.Bounds = new Rectangle(0, 0, w, 92);
        footer.Bounds = new Rectangle(0, h - 64, w, 64);
        // With the 620x440 client area, the host sits at 0,92 and is 620x284.
        pageHost.Bounds = new Rectangle(0, 92, w, h - 92 - 64);
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); DoLayout(); }

    // 逐页显示并把每个控件的边界写进文件，用于定位重叠问题
    internal void DumpAll(string path)
    {
        var sb = new StringBuilder();
        // ShowStep is called for each page in turn, so afterwards the wizard is left on page 3
        // with the footer set up for that page.
        for (int i = 0; i < pages.Length; i++)
        {
            ShowStep(i);
            sb.AppendLine("--- step " + i + "  host=" + pageHost.Bounds);
            foreach (Control c in pages[i].Controls)
            {
                // Bounds are relative to the page, which fills the host. A control counts as
                // inside when its top is not negative and its bottom fits the host height; for
                // example, a bottom of 200 in a 284-high host is inside.
                bool inside = c.Bounds.Bottom <= pageHost.Height && c.Bounds.Top >= 0;
                sb.AppendLine("    " + c.GetType().Name + " bounds=" + c.Bounds + " inside=" + inside);
            }
        }
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    void BuildHeader()
    {
        header = new Panel();
        // The height set here is overwritten by DoLayout, which assigns the full bounds.
        header.Dock = DockStyle.None; header.Height = 92;
        header.BackColor = Color.White;
        Controls.Add(header);

        // 左侧图标
        var ico = new PictureBox();
        ico.Location = new Point(22, 20);
        ico.Size = new Size(52, 52);
        ico.SizeMode = PictureBoxSizeMode.Zoom;
        try { ico.Image = Icon.ExtractAssociatedIcon(Application.ExecutablePath).ToBitmap(); } catch { }
        header.Controls.Add(ico);

        lblTitle = new Label();
        lblTitle.Text = "欢迎安装 FTB Link";
        lblTitle.Font = new Font("微软雅黑", 17, FontStyle.Bold);
        lblTitle.ForeColor = Color.FromArgb(31, 56, 100);
        lblTitle.AutoSize = true;
        lblTitle.Location = new Point(88, 20);
        header.Controls.Add(lblTitle);

        lblSub = new Label();
        lblSub.Text = "跨省局域网联机测试版 · 版本 " + AppVersion;
        lblSub.Font = new Font("微软雅黑", 9);
        lblSub.ForeColor = Color.Gray;
        lblSub.AutoSize = true;
        lblSub.Location = new Point(90, 54);
        header.Controls.Add(lblSub);
    }

    void BuildPages()
    {
        pageHost = new Panel();
        pageHost.Dock = DockStyle.None; pageHost.BackColor = Color.White;
        Controls.Add(pageHost);

        // Four pages, indexed to match step: 0 welcome, 1 folder choice, 2 progress, 3 finish. All
        // are stacked in pageHost and only their visibility separates them.
        pages = new Panel[4];
        for (int i = 0; i < pages.Length; i++)
        {
            pages[i] = new Panel();
            pages[i].Dock = DockStyle.Fill;
            pages[i].BackColor = Color.White;
            pageHost.Controls.Add(pages[i]);
        }

        // 页1：欢迎
        var w1 = new Label();
        w1.Text = "本程序将安装：\n\n  · FTB Link 客户端（跨省局域网联机）\n  · FTB Link 服务端（可选，供有公网 IP 的机器运行）\n  · 虚拟网卡驱动（Wintun，WireGuard 同款）\n\n安装后不需要另外安装 Python，也不需要 ZeroTier。\n客户端启动时会申请管理员权限，用于创建虚拟网卡。";
        w1.Font = new Font("微软雅黑", 10);
        w1.Location = new Point(24, 8); w1.AutoSize = true;
        pages[0].Controls.Add(w1);

        // 页2：选目录
        var t2 = new Label();
        t2.Text = "选择安装位置";
        t2.Font = new Font("微软雅黑", 11, FontStyle.Bold);
        t2.Location = new Point(24, 6); t2.AutoSize = true;
        pages[1].Controls.Add(t2);

        var h2 = new Label();
        h2.Text = "默认装在 C 盘用户目录，不需要管理员权限。可以「浏览...」改到 D 盘/E 盘等任意目录；选 C:\\Program Files 这类系统目录需要以管理员身份运行安装包。";
        h2.Font = new Font("微软雅黑", 9);
        h2.ForeColor = Color.Gray;
        h2.Location = new Point(24, 36); h2.AutoSize = true;
        // A maximum width of 560 with height 0 makes the AutoSize label wrap onto more lines
        // instead of growing past the page.
        h2.MaximumSize = new Size(560, 0);
        pages[1].Controls.Add(h2);

        txtDir = new TextBox();
        txtDir.Location = new Point(24, 82);
        txtDir.Width = 480;
        // The starting value is the environment override if it is set, otherwise the per-user
        // default folder.
        txtDir.Text = DefaultDir();
        pages[1].Controls.Add(txtDir);

        var btnBrowse = new Button();
        btnBrowse.Text = "浏览...";
        btnBrowse.Location = new Point(512, 81);
        btnBrowse.Width = 80;
        // The dialog opens at the current text; cancelling it leaves the text unchanged.
        btnBrowse.Click += (s, e) =>
        {
            var fb = new FolderBrowserDialog();
            fb.SelectedPath = txtDir.Text;
            if (fb.ShowDialog() == DialogResult.OK) txtDir.Text = fb.SelectedPath;
        };
        pages[1].Controls.Add(btnBrowse);

        lblSpace = new Label();
        // The size is read once, when the page is built.
        lblSpace.Text = "所需空间：" + PayloadSizeText();
        lblSpace.Font = new Font("微软雅黑", 9);
        lblSpace.ForeColor = Color.Gray;
        lblSpace.Location = new Point(24, 116); lblSpace.AutoSize = true;
        pages[1].Controls.Add(lblSpace);

        // 页3：安装中
        var t3 = new Label();
        t3.Text = "正在安装，请稍候...";
        t3.Font = new Font("微软雅黑", 11, FontStyle.Bold);
        t3.Location = new Point(24, 10); t3.AutoSize = true;
        pages[2].Controls.Add(t3);

        bar = new ProgressBar();
        bar.Location = new Point(24, 48); bar.Width = 568; bar.Height = 18;
        // UpdateProgress clamps every value into this 0 to 100 range.
        bar.Minimum = 0; bar.Maximum = 100;
        pages[2].Controls.Add(bar);

        lblStatus = new Label();
        lblStatus.Text = "准备中...";
        lblStatus.Font = new Font("微软雅黑", 9);
        lblStatus.ForeColor = Color.Gray;
        lblStatus.Location = new Point(24, 76); lblStatus.AutoSize = true;
        pages[2].Controls.Add(lblStatus);

        // 页4：完成
        lblDone = new Label();
        lblDone.Text = "安装完成";
        lblDone.Font = new Font("微软雅黑", 12, FontStyle.Bold);
        lblDone.ForeColor = Color.FromArgb(46, 125, 50);
        lblDone.Location = new Point(24, 10); lblDone.AutoSize = true;
        pages[3].Controls.Add(lblDone);

        var w4 = new Label();
        w4.Text = "桌面上已经创建快捷方式。\n\n第一次启动会弹出 UAC，请点「是」，否则无法创建虚拟网卡。\n启动后先注册账号，再创建频道或输入房间码加入。";
        w4.Font = new Font("微软雅黑", 9.5f);
        w4.Location = new Point(24, 48); w4.AutoSize = true;
        pages[3].Controls.Add(w4);

        chkRun = new CheckBox();
        chkRun.Text = "立即启动 FTB Link";
        chkRun.Checked = true;
        chkRun.Font = new Font("微软雅黑", 9.5f);
        chkRun.Location = new Point(24, 130); chkRun.AutoSize = true;
        pages[3].Controls.Add(chkRun);

        // 手动补一次桌面快捷方式
        var btnMake = new Button();
        btnMake.Text = "重新创建桌面快捷方式";
        btnMake.Location = new Point(24, 168);
        btnMake.Width = 190; btnMake.Height = 30;
        // Rebuilds only the desktop shortcut, using the folder currently in the text box, and
        // shows CreateShortcut's error text on failure. A .bat fallback also counts as success.
        btnMake.Click += (s, e) =>
        {
            string err;
            string dir = txtDir.Text.Trim();
            bool ok = CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FTB Link.lnk"),
                                     Path.Combine(dir, ClientExe), dir, out err);
            MessageBox.Show(ok ? "已创建桌面快捷方式" : ("创建失败：" + err), AppName);
        };
        pages[3].Controls.Add(btnMake);
    }

    void BuildFooter()
    {
        footer = new Panel();
        footer.Dock = DockStyle.None; footer.Height = 64;
        footer.BackColor = Color.FromArgb(246, 248, 251);
        Controls.Add(footer);

        btnNext = new Button();
        btnNext.Text = "下一步"; btnNext.Width = 96; btnNext.Height = 32;
        btnNext.Location = new Point(404, 16);
        btnNext.Click += OnNext;
        footer.Controls.Add(btnNext);

        btnBack = new Button();
        btnBack.Text = "上一步"; btnBack.Width = 96; btnBack.Height = 32;
        btnBack.Location = new Point(300, 16);
        // Back is only visible on page 1, so in practice this returns to the welcome page.
        btnBack.Click += (s, e) => { if (step > 0) ShowStep(step - 1); };
        footer.Controls.Add(btnBack);

        btnCancel = new Button();
        btnCancel.Text = "取消"; btnCancel.Width = 96; btnCancel.Height = 32;
        btnCancel.Location = new Point(510, 16);
        btnCancel.Click += (s, e) =>
        {
            // Presses during installation are ignored; the button is also hidden then.
            if (step == 2) return;
            if (MessageBox.Show("确定要退出安装吗？", AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Close();
        };
        footer.Controls.Add(btnCancel);
    }

    void ShowStep(int s)
    {
        // Besides swapping pages, this sets the footer buttons for each step. Back shows only on
        // page 1 and cancel only on pages 0 and 1. Next is hidden during install, so the install
        // cannot be started twice.
        step = s;
        for (int i = 0; i < pages.Length; i++) pages[i].Visible = (i == s);
        btnBack.Visible = (s == 1);
        btnCancel.Visible = (s < 2);
        btnNext.Visible = (s != 2);
        // The text of the next button names its action: "install" on page 1, "finish" on page 3.
        if (s == 0) { btnNext.Text = "下一步"; lblTitle.Text = "欢迎安装 " + AppName; }
        if (s == 1) { btnNext.Text = "安装"; lblTitle.Text = "选择安装位置"; }
        if (s == 2) { lblTitle.Text = "正在安装"; }
        if (s == 3) { btnNext.Text = "完成"; lblTitle.Text = "安装完成"; }
    }

    // ---------- 按钮逻辑 ----------
    void OnNext(object sender, EventArgs e)
    {
        if (step == 0)
        {
            ShowStep(1);
        }
        else if (step == 1)
        {
            string dest = txtDir.Text.Trim();
            if (dest.Length == 0) { MessageBox.Show("请选择安装目录"); return; }
            // 先写个探针文件，权限不够就提前告诉用户，而不是装到一半报错
            try
            {
                // Creating the folder first lets a new path pass the check. Writing and then
                // deleting a probe file proves write access before the wizard leaves page 1.
                Directory.CreateDirectory(dest);
                string probe = Path.Combine(dest, ".lanlink_write_test");
                File.WriteAllText(probe, "x");
                File.Delete(probe);
            }
            catch (Exception we)
            {
                MessageBox.Show("这个目录无法写入：\n" + dest + "\n\n请换一个目录（例如 D:\\FTB Link），或右键安装包选择「以管理员身份运行」。\n\n" + we.Message,
                                AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ShowStep(2);
            // Because IsBackground is set, a running install thread does not keep the process
            // alive once the form closes.
            new Thread(delegate() { InstallInBackground(dest); }) { IsBackground = true }.Start();
        }
        else if (step == 3)
        {
            // A failure to start the client is ignored, and the wizard closes either way.
            if (chkRun.Checked)
            {
                try { Process.Start(Path.Combine(txtDir.Text.Trim(), ClientExe)); }
                catch { }
            }
            Close();
        }
    }

    void UpdateProgress(int percent, string text)
    {
        // The delegate runs on the UI thread through BeginInvoke, because callers are on the
        // install thread. Clamping keeps values such as 120 or -5 from throwing when assigned to
        // the bar.
        MethodInvoker u = delegate
        {
            bar.Value = Math.Max(0, Math.Min(100, percent));
            lblStatus.Text = text;
        };
        // BeginInvoke throws once the form handle is gone, for example after closing, so that
        // failure is dropped.
        try { BeginInvoke(u); } catch { }
    }

    void InstallInBackground(string dest)
    {
        try
        {
            Directory.CreateDirectory(dest);
            // Points the static log at the install folder; any Log call made before this line used
            // the default folder instead.
            logPath = Path.Combine(dest, "install.log");
            Log("start install -> " + dest);
            RemoveLegacyShortcuts();               // 清掉旧版留下的 .lnk/.bat
            Extract(dest);                          // 解压 payload + 写图标资源
            string bad = VerifyInstall(dest);       // 检查关键文件是否齐全
            Log("verify missing=" + bad);
            // A non-empty list of missing names becomes an exception, handled by the catch below
            // like any other failure.
            if (bad.Length > 0)
                throw new Exception("安装不完整，缺少：" + bad + "\n可能被杀毒软件隔离或复制不完整。请关闭杀软后重新安装。\n\n安装目录：" + dest);
            Log("extracted + verified");
            // The progress bar is split: extraction fills 0 to 90, shortcut creation starts at 96,
            // and completion sets 100.
            UpdateProgress(96, "创建快捷方式...");

            string exe = Path.Combine(dest, ClientExe);
            string err1, err2;
            string desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FTB Link.lnk");
            string startLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "FTB Link.lnk");
            // Shortcut results are only logged and never fail the install.
            bool ok1 = CreateShortcut(desktopLnk, exe, dest, out err1);
            bool ok2 = CreateShortcut(startLnk, exe, dest, out err2);
            Log("desktop shortcut=" + ok1 + " (" + err1 + ")");
            Log("startmenu shortcut=" + ok2 + " (" + err2 + ")");

            // RegisterUninstall catches and logs its own errors, so it cannot abort the install
            // either.
            RegisterUninstall(dest, exe);
            Log("registry done");
            UpdateProgress(100, "安装完成");

            MethodInvoker done = delegate
            {
                lblDone.Text = "安装完成，位置：" + dest;
                ShowStep(3);
            };
            // The form's controls must be touched on the UI thread, so the switch to page 3 is
            // posted there.
            BeginInvoke(done);
        }
        catch (Exception ex)
        {
            // Every failure, including a failed verification, returns to page 1 with the folder
            // still filled in, so the user can retry or choose another folder.
            Log("failed: " + ex.Message);
            MethodInvoker fail = delegate
            {
                MessageBox.Show("安装失败：" + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                ShowStep(1);
            };
            BeginInvoke(fail);
        }
    }

    // ---------- helpers ----------
    static string DefaultDir()
    {
        // 允许通过环境变量指定目录（覆盖安装）
        string env = Environment.GetEnvironmentVariable("LANLINK_INSTALL_DIR");
        // A non-empty LANLINK_INSTALL_DIR takes precedence over the per-user folder under local
        // application data.
        if (!string.IsNullOrEmpty(env)) return env;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Programs", AppName);
    }

    static string PayloadSizeText()
    {
        try
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream("payload.zip"))
            {
                if (s == null) return "未知";
                // Integer division rounds down, so a resource smaller than one MB shows as 0 MB.
                // The figure is the size of the compressed resource stream.
                long mb = s.Length / 1024 / 1024;
                return mb + " MB";
            }
        }
        catch { return "未知"; }
    }

    // 返回缺失/为空的文件列表（空字符串 = 全部齐全）
    internal static string VerifyInstall(string dest)
    {
        // Collects relative names of required items that are missing or unusable;
        // RequiredInstallFiles is checked first, then two directories.
        var missing = new List<string>();
        foreach (string rel in RequiredInstallFiles)
        {
            string p = Path.Combine(dest, rel.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(p))
            {
                missing.Add(rel);
                continue;
            }
            // A zero-length file counts as missing, with a note. If the file exists but its size
            // cannot be read, it is listed as unreadable.
            try { if (new FileInfo(p).Length == 0) missing.Add(rel + "(空文件)"); }
            catch { missing.Add(rel + "(不可读)"); }
        }
        // These two directories are only checked for existence, not for contents.
        string[] dirs = new[] { "_internal/_tcl_data", "_internal/_tk_data" };
        foreach (string rel in dirs)
        {
            string p = Path.Combine(dest, rel.Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(p)) missing.Add(rel + "(目录)");
        }
        // Names are joined with ", "; for example, one gap gives "_internal/tk86t.dll(空文件)", and
        // an empty string means everything was found.
        return string.Join(", ", missing.ToArray());
    }

    // 删除旧版在桌面/开始菜单留下的快捷方式
    internal static void RemoveLegacyShortcuts()
    {
        try
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            // Three fixed paths; each one that exists is deleted, and each deletion failure is
            // ignored on its own.
            string[] junk = new[] {
                Path.Combine(desktop, "LanLink.lnk"),
                Path.Combine(desktop, "LanLink.bat"),
                Path.Combine(programs, "LanLink.lnk"),
            };
            foreach (string p in junk)
            {
                try { if (File.Exists(p)) File.Delete(p); } catch { }
            }
        }
        catch { }
    }

    // 把嵌入的 payload.zip 解出来，同时写出图标和卸载器
    void Extract(string dest)
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        using (Stream zs = asm.GetManifestResourceStream("payload.zip"))
        {
            if (zs == null) throw new Exception("安装包数据缺失");
            using (ZipArchive za = new ZipArchive(zs, ZipArchiveMode.Read))
            {
                long total = 0;
                // Uncompressed lengths are summed first, so progress reflects the fraction of
                // bytes written.
                foreach (ZipArchiveEntry en in za.Entries) total += en.Length;
                long done = 0;
                foreach (ZipArchiveEntry en in za.Entries)
                {
                    // zip 内路径用 '/'，统一还原成当前系统的分隔符
                    string rel = en.FullName.Replace('/', Path.DirectorySeparatorChar);
                    string target = Path.Combine(dest, rel);
                    // An entry with an empty Name has a full name ending in '/', so it is a
                    // directory and only the folder is created.
                    if (en.Name.Length == 0)
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    string parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    using (Stream input = en.Open())
                    using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write))
                    {
                        byte[] buf = new byte[81920];
                        int n;
                        while ((n = input.Read(buf, 0, buf.Length)) > 0)
                        {
                            output.Write(buf, 0, n);
                            done += n;
                            // Progress maps onto 0 to 90: 45 MB written out of 90 MB gives 45. The
                            // total > 0 check skips updates for an archive whose entries are all
                            // empty, which avoids dividing by zero.
                            if (total > 0) UpdateProgress((int)(done * 90 / total), "解压 " + en.Name);
                        }
                    }
                }
            }

            // 图标 + 独立卸载器，作为资源嵌在安装包里，不依赖 payload
            Stream ic = asm.GetManifestResourceStream("appico.ico");
            try
            {
                if (ic != null)
                {
                    using (FileStream f = new FileStream(Path.Combine(dest, "FTBLink.ico"), FileMode.Create, FileAccess.Write))
                        ic.CopyTo(f);
                    Log("icon written");
                }
            }
            finally { if (ic != null) ic.Dispose(); }

            Stream un = asm.GetManifestResourceStream("uninstaller.exe");
            try
            {
                if (un != null)
                {
                    string p = Path.Combine(dest, "FTBLinkUninstall.exe");
                    using (FileStream f = new FileStream(p, FileMode.Create, FileAccess.Write))
                        un.CopyTo(f);
                    Log("uninstaller written: " + p);
                }
                else Log("uninstaller resource missing");
            }
            finally { if (un != null) un.Dispose(); }
        }
    }

    // 创建 .lnk 快捷方式：先用 IShellLink COM，失败再退回 WScript，
    // 仍失败就写一个 .bat 启动器作兜底（双击 = 执行 exe），保证用户至少有个桌面入口。
    internal static bool CreateShortcut(string lnk, string target, string workdir, out string err)
    {
        // err gathers a note from each failed method, so callers can log which ones failed.
        err = "";

        // 方案1：IShellLink
        try
        {
            // Each method counts as successful only if the .lnk file exists on disk after saving.
            IShellLinkW shell = (IShellLinkW)new CShellLink();
            shell.SetPath(target);
            shell.SetWorkingDirectory(workdir);
            // This method takes the icon from the target exe at index 0, while the WScript method
            // prefers the separate .ico file.
            shell.SetIconLocation(target, 0);
            shell.SetDescription("FTB Link 跨省局域网联机");
            IPersistFile pf = (IPersistFile)shell;
            pf.Save(lnk, true);
            if (File.Exists(lnk)) return true;
            err += "IShellLink 未生成文件; ";
        }
        catch (Exception ex) { err += "IShellLink: " + ex.Message + "; "; }

        // 方案2：WScript.Shell
        try
        {
            // The object is late-bound through reflection. If the ProgID is not registered, t is
            // null and this method is skipped without adding an error note.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t != null)
            {
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type st = sc.GetType();
                st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
                st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { workdir });
                // 优先用安装目录里的独立 .ico 文件作图标，没有就用 exe 本身
                string ico = Path.Combine(workdir, "FTBLink.ico");
                if (!File.Exists(ico)) ico = target;
                st.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { ico });
                st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, new object[] { });
                if (File.Exists(lnk)) return true;
                err += "WScript 未生成文件; ";
            }
        }
        catch (Exception ex) { err += "WScript: " + ex.Message + "; "; }

        // 方案3：.bat 启动器兜底
        try
        {
            // The batch file goes beside the intended shortcut, so name.lnk becomes name.bat. Its
            // start command has an empty window title and launches the exe.
            string bat = Path.ChangeExtension(lnk, ".bat");
            string content = "@echo off\r\nstart \"\" \"" + target + "\"\r\n";
            File.WriteAllText(bat, content, Encoding.Default);
            if (File.Exists(bat))
            {
                // The method still returns true, with err recording that only the fallback worked.
                err += "已用 .bat 兜底";
                return true;
            }
        }
        catch (Exception ex) { err += "bat: " + ex.Message; }

        return false;
    }

    // 注册到“应用和功能”（当前用户级）
    internal static void RegisterUninstall(string dest, string exe)
    {
        try
        {
            // The key is under the current user's hive, so no administrator rights are needed and
            // the entry applies only to this user.
            string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FTB Link";
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(key))
            {
                rk.SetValue("DisplayName", "FTB Link 测试版");
                rk.SetValue("DisplayVersion", AppVersion);
                rk.SetValue("Publisher", AppName);
                rk.SetValue("InstallLocation", dest);
                rk.SetValue("DisplayIcon", exe);
                // These DWORD flags of 1 tell the system to hide the modify and repair options.
                rk.SetValue("NoModify", 1, RegistryValueKind.DWord);
                rk.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // 带引号，路径里万一有空格也不会被拆开
                string un = Path.Combine(dest, "FTBLinkUninstall.exe");
                rk.SetValue("UninstallString", "\"" + un + "\"");
                rk.SetValue("QuietUninstallString", "\"" + un + "\" --silent");
                // The size is given in kilobytes and is a fixed figure, not measured from the
                // installed files.
                rk.SetValue("EstimatedSize", 22000, RegistryValueKind.DWord);
            }
        }
        catch (Exception ex) { Log("registry failed: " + ex.Message); }
    }

    /// <summary>
    /// A static field shared by the static helpers; it stays null until InstallInBackground sets it
    /// or the first Log call fills in the default.
    /// </summary>
    static string logPath;
    static void Log(string msg)
    {
        try
        {
            // Before the install folder is known, the log falls back to the default folder. If
            // that folder does not exist, the append throws and the message is dropped.
            if (logPath == null) logPath = Path.Combine(DefaultDir(), "install.log");
            // Each line is stamped with the time of day only, in a single UTF-8 file per folder.
            File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss") + " " + msg + "\n", Encoding.UTF8);
        }
        catch { }
    }
}
