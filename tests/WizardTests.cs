/*
 * xUnit tests that drive WizardForm through its real Windows Forms pages. They find visible
 * buttons and labels by their text, click them, and pump the message loop until a condition holds
 * or 30 seconds pass. Each test gets a fresh temporary root and points LANLINK_INSTALL_DIR and
 * XDG_DESKTOP_DIR into it; Dispose deletes that root and the current-user uninstall key. A 50 ms
 * timer records and closes every modal dialog with the chosen answer, so message boxes never block
 * a test. Uninstall tests take the uninstaller embedded in the installer assembly and either
 * invoke its entry point in this process or start it from the registered quiet-uninstall command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// 这些测试共用注册表项和桌面目录（XDG_DESKTOP_DIR），不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class WizardTests : IDisposable
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FTB Link";
    /// <summary>
    /// The GUID in "N" format (32 hex digits, no hyphens) gives each test instance its own root, so
    /// leftovers from one test never affect another.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "ftblink-test-" + Guid.NewGuid().ToString("N"));
    readonly string dir, desk;
    readonly List<string> boxes = new List<string>();   // 弹出过的消息框文字
    /// <summary>
    /// A Forms timer fires on the UI thread and only while messages are pumped, whether by Pump's
    /// DoEvents or by a modal dialog's own loop. That is why it can answer a MessageBox that is
    /// blocking the code under test.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };

    public WizardTests()
    {
        dir = Path.Combine(root, "FTB Link");
        desk = Path.Combine(root, "desk");
        Directory.CreateDirectory(desk);
        // The wizard's default install folder comes from this variable, as the location test
        // shows. The folder itself is not created here, so installation must create it.
        Environment.SetEnvironmentVariable("LANLINK_INSTALL_DIR", dir);
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desk);
        timer.Tick += AnswerBoxes;
        timer.Start();
    }

    public void Dispose()
    {
        timer.Dispose();
        // The false argument makes a missing key a no-op, since most tests never register an
        // uninstall entry.
        Registry.CurrentUser.DeleteSubKey(UninstallKey, false);
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Walks the tree depth-first, yielding each control followed by all of its descendants.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    /// <summary>
    /// Visible is true only for controls that are shown along with all of their parents. Find
    /// therefore matches only the current page of a form that has been shown, and returns null
    /// otherwise.
    /// </summary>
    static T Find<T>(Form f, string text) where T : Control => All(f).OfType<T>().FirstOrDefault(x => x.Text == text && x.Visible);

    // 弹出的消息框：记下文字，以 answer 关闭（测试不能留下打开的消息框）
    DialogResult answer = DialogResult.OK;
    Action onBox;   // 消息框还开着时做的检查
    /// <summary>
    /// Invoked on each timer tick. Per dialog, the text is recorded and onBox runs before the
    /// dialog is dismissed, so a check can see the state while the box is still open.
    /// </summary>
    void AnswerBoxes(object sender, EventArgs e)
    {
        // ToArray takes a snapshot first, because setting DialogResult closes the form and changes
        // OpenForms during the loop.
        foreach (Form box in Application.OpenForms.Cast<Form>().Where(x => x.Modal).ToArray())
        {
            // Reads the message text through reflection from the dialog's non-public msgbox_text
            // field, so this relies on the MessageBox form having that field.
            boxes.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
            onBox?.Invoke();
            box.DialogResult = answer;
        }
    }

    /// <summary>
    /// The form is shown without Application.Run, so its events are processed only while a test
    /// pumps.
    /// </summary>
    WizardForm Open()
    {
        var f = new WizardForm();
        f.Show();
        return f;
    }

    /// <summary>
    /// Returns when until() is true or after 30 seconds, without failing on timeout; the caller's
    /// following asserts catch a timeout.
    /// </summary>
    static void Pump(Func<bool> until)
    {
        var sw = Stopwatch.StartNew();
        while (!until() && sw.Elapsed.TotalSeconds < 30) { Application.DoEvents(); Thread.Sleep(10); }
    }

    /// <summary>
    /// Find yields null when no visible button has this text, so clicking a button that isn't on
    /// the current page throws and fails the test. Without until, work that the click posts for
    /// later is not pumped.
    /// </summary>
    void Click(Form f, string text, Func<bool> until = null)
    {
        Find<Button>(f, text).PerformClick();
        if (until != null) Pump(until);
    }

    [Fact]
    public void Start_OpensOnWelcomePage_AndPagesMoveBackAndForth_AndCancelAsks()
    {
        var f = Open();
        Assert.Equal("FTB Link 安装程序 v7.2.14", f.Text);
        Assert.NotNull(Find<Label>(f, "欢迎安装 FTB Link"));
        Click(f, "下一步");
        Assert.NotNull(Find<Button>(f, "安装"));
        Click(f, "上一步");
        Assert.NotNull(Find<Button>(f, "下一步"));
        // Answering Yes to the exit confirmation lets the form close; the pump runs until the form
        // is disposed.
        answer = DialogResult.Yes;
        Click(f, "取消", () => f.IsDisposed);
        Assert.Equal(new[] { "确定要退出安装吗？" }, boxes);
        Assert.True(f.IsDisposed);
    }

    [Fact]
    public void Location_StartsAtEnvironmentDir_ElseUserPrograms_AndShowsPayloadSize()
    {
        // The form is constructed but not shown; this is enough here because All, unlike Find,
        // does not check Visible.
        var f = new WizardForm();
        Assert.Equal(dir, All(f).OfType<TextBox>().Single().Text);
        Assert.NotNull(All(f).OfType<Label>().SingleOrDefault(l => l.Text == "所需空间：0 MB"));
        // With the variable cleared, the default falls back to LocalApplicationData\Programs\FTB
        // Link. The next test's constructor sets the variable again.
        Environment.SetEnvironmentVariable("LANLINK_INSTALL_DIR", null);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Assert.Equal(Path.Combine(local, "Programs", "FTB Link"), All(new WizardForm()).OfType<TextBox>().Single().Text);
    }

    [Fact]
    public void Location_EmptyOrUnwritable_IsRefusedAndStaysOnPage()
    {
        var f = Open();
        Click(f, "下一步");
        var box = All(f).OfType<TextBox>().Single();
        // A path of only whitespace counts as empty and gives the first message.
        box.Text = "  ";
        Click(f, "安装", () => boxes.Count == 1);
        File.WriteAllText(Path.Combine(root, "file"), "x");
        // A folder cannot be created beneath a regular file, so this path is reported as
        // unwritable and the wizard stays on the location page.
        box.Text = Path.Combine(root, "file", "sub");
        Click(f, "安装", () => boxes.Count == 2);
        Assert.Equal("请选择安装目录", boxes[0]);
        Assert.StartsWith("这个目录无法写入：\n" + box.Text, boxes[1]);
        Assert.NotNull(Find<Button>(f, "安装"));
        f.Close();
    }

    /// <summary>
    /// The cancel check runs right after the click, before any pumping, so it sees the page that is
    /// shown while installation is running. The wait for 完成 then covers the work that completes
    /// later.
    /// </summary>
    WizardForm Install()
    {
        var f = Open();
        Click(f, "下一步");
        Click(f, "安装");
        Assert.Null(Find<Button>(f, "取消"));   // 安装中不能取消
        Pump(() => Find<Button>(f, "完成") != null);
        return f;
    }

    [Fact]
    public void Install_FillsFolder_MakesLauncherAndUninstallEntry()
    {
        var f = Install();
        Assert.Empty(boxes);
        Assert.NotNull(Find<Label>(f, "安装完成，位置：" + dir));
        // An empty string from VerifyInstall means no expected file or folder is missing or empty.
        Assert.Equal("", WizardForm.VerifyInstall(dir));
        foreach (string name in new[] { "FTBLink.ico", "FTBLinkUninstall.exe", "install.log" })
            Assert.True(new FileInfo(Path.Combine(dir, name)).Length > 0, name);
        Assert.Contains("registry done", File.ReadAllText(Path.Combine(dir, "install.log")));
        // The desktop launcher is the .bat fallback, which CreateShortcut writes on this host
        // because both shortcut methods fail, as the CreateShortcut test shows.
        Assert.Contains("start \"\" \"" + Path.Combine(dir, "FTBLinkClient.exe") + "\"", File.ReadAllText(Path.Combine(desk, "FTB Link.bat")));
        using (var rk = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            Assert.Equal(dir, rk.GetValue("InstallLocation"));
            // This value is the quoted uninstaller path followed by --silent; the silent-uninstall
            // test splits it back into path and arguments.
            Assert.Equal("\"" + Path.Combine(dir, "FTBLinkUninstall.exe") + "\" --silent", rk.GetValue("QuietUninstallString"));
        }
        f.Close();
    }

    [Fact]
    public void Install_Failure_ShowsErrorAndReturnsToLocation()
    {
        var f = Open();
        Click(f, "下一步");
        // A directory placed where the client exe belongs makes extraction fail. The test then
        // pumps until the 安装 button is visible again, meaning the wizard is back on the location
        // page.
        Directory.CreateDirectory(Path.Combine(dir, "FTBLinkClient.exe"));   // 解压时写不进这个文件
        Click(f, "安装", () => Find<Button>(f, "安装") != null);
        Assert.StartsWith("安装失败：", boxes.Single());
        f.Close();
    }

    [Fact]
    public void DonePage_RemakesDesktopShortcut_AndFinishStartsClient()
    {
        var f = Install();
        File.Delete(Path.Combine(desk, "FTB Link.bat"));
        Click(f, "重新创建桌面快捷方式", () => boxes.Count == 1);
        Assert.Equal("已创建桌面快捷方式", boxes[0]);
        Assert.True(File.Exists(Path.Combine(desk, "FTB Link.bat")));
        // 换成一个只留下记号的客户端，看「完成」是否从安装目录启动它
        string client = Path.Combine(dir, "FTBLinkClient.exe");
        // The client is replaced with a shell script marked executable, which assumes a Unix-like
        // host. The script creates "<exe>.started" beside itself, which proves that 完成 launched
        // the exe from the install folder.
        File.WriteAllText(client, "#!/bin/sh\ntouch \"$0.started\"\n");
        Process.Start("chmod", "+x \"" + client + "\"").WaitForExit();
        Click(f, "完成", () => File.Exists(client + ".started"));
        Assert.True(f.IsDisposed);
        Assert.True(File.Exists(client + ".started"));
    }

    [Fact]
    public void DumpOption_WritesEveryPagesControls()
    {
        string file = Path.Combine(root, "layout.txt");
        // Calls Main through the assembly's entry point, exactly as from the command line. The
        // dump must then contain pages 0 to 3.
        typeof(WizardForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--dump", file } });
        string dump = File.ReadAllText(file);
        for (int i = 0; i < 4; i++) Assert.Contains("--- step " + i + "  host=", dump);
        Assert.Contains("    TextBox bounds=", dump);
    }

    [Fact]
    public void VerifyInstall_NamesMissingAndEmptyFilesAndMissingFolders()
    {
        // Worked example: the _tcl_data folder exists, the exe is non-empty and python312.dll is
        // empty. The result lists the missing base_library.zip, then the empty DLL with its
        // empty-file suffix, the missing tcl and tk DLLs and the missing _tk_data folder with its
        // folder suffix, in that order, joined by ", ".
        Directory.CreateDirectory(Path.Combine(dir, "_internal", "_tcl_data"));
        File.WriteAllText(Path.Combine(dir, "FTBLinkClient.exe"), "x");
        File.WriteAllText(Path.Combine(dir, "_internal", "python312.dll"), "");
        Assert.Equal("_internal/base_library.zip, _internal/python312.dll(空文件), _internal/tcl86t.dll, _internal/tk86t.dll, _internal/_tk_data(目录)",
                     WizardForm.VerifyInstall(dir));
    }

    [Fact]
    public void CreateShortcut_FallsBackToBatLauncher_AndFailsWhenItCannotWrite()
    {
        string err;
        // On this host, IShellLink and WScript both fail, yet the call succeeds because the .bat
        // is written. err then names each failure and ends with the fallback note.
        Assert.True(WizardForm.CreateShortcut(Path.Combine(desk, "FTB Link.lnk"), "/x/FTBLinkClient.exe", "/x", out err));
        Assert.Matches("^IShellLink: .*; WScript: .*; 已用 .bat 兜底$", err);
        // The folder "none" does not exist, so the .bat cannot be written either. The call returns
        // false, and err also carries the bat error.
        Assert.False(WizardForm.CreateShortcut(Path.Combine(root, "none", "FTB Link.lnk"), "/x/FTBLinkClient.exe", "/x", out err));
        Assert.Contains("; bat: ", err);
    }

    /// <summary>
    /// The uninstaller is embedded in the installer assembly under the manifest name
    /// "uninstaller.exe"; the stream is null if the resource is absent.
    /// </summary>
    static byte[] UninstallerExe()
    {
        using (var s = typeof(WizardForm).Assembly.GetManifestResourceStream("uninstaller.exe"))
        using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }

    [Fact]
    public void Uninstall_AnsweredNo_LeavesEverything_Yes_RemovesFolderAfterLastBox()
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;   // 卸载器以所在目录为安装目录
        string err;
        // The uninstaller is loaded from bytes into this domain, so it sees the test output folder
        // as its own directory. The launcher and registry entry are therefore pointed at that
        // folder.
        WizardForm.CreateShortcut(Path.Combine(desk, "FTB Link.lnk"), Path.Combine(here, "FTBLinkClient.exe"), here, out err);
        WizardForm.RegisterUninstall(here, Path.Combine(here, "FTBLinkClient.exe"));
        answer = DialogResult.No;
        // The invocation is synchronous; the timer answers No to the confirmation from inside the
        // modal loop, and nothing may be removed.
        Assembly.Load(UninstallerExe()).EntryPoint.Invoke(null, new object[] { new string[0] });
        Assert.StartsWith("确定要卸载 FTB Link 吗？", boxes.Single());
        Assert.True(File.Exists(Path.Combine(desk, "FTB Link.bat")));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(UninstallKey));
        // 是：最后的消息框关上后才安排删目录（卸载器还开着时，目录里的 exe 删不掉）
        string log = Path.Combine(Path.GetTempPath(), "ftblink_uninstall.log"), path = Environment.GetEnvironmentVariable("PATH");
        File.Delete(log);
        string atLastBox = null;
        // onBox runs at every box, and each run overwrites atLastBox, so it ends up holding the
        // log as it was while the final box was open. The log was deleted just before, so its
        // content comes only from this run.
        onBox = () => atLastBox = File.ReadAllText(log);
        answer = DialogResult.Yes;
        Environment.SetEnvironmentVariable("PATH", root);   // 这里没有 cmd.exe：测试目录不会被删
        try { Assembly.Load(UninstallerExe()).EntryPoint.Invoke(null, new object[] { new string[0] }); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.StartsWith("已卸载。", boxes.Last());
        // Together these prove that removal of the folder is logged only after the last box
        // closes.
        Assert.DoesNotContain("rmdir", atLastBox);
        Assert.Contains("rmdir: ", File.ReadAllText(log));
    }

    [Fact]
    public void SilentUninstall_FromQuietUninstallString_RemovesLauncherEntryAndFolder()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "FTBLinkUninstall.exe"), UninstallerExe());
        string err;
        WizardForm.CreateShortcut(Path.Combine(desk, "FTB Link.lnk"), Path.Combine(dir, "FTBLinkClient.exe"), dir, out err);
        // Mono 按应用域缓存打开过的注册表键：键在另一个域里写和读，本域才看得到卸载器把它删掉
        var domain = AppDomain.CreateDomain("registry", null, AppDomain.CurrentDomain.SetupInformation);
        // The folder is passed with SetData rather than captured by the lambda. Because nothing is
        // captured, the callback can run in the other domain without a closure object crossing
        // between domains.
        domain.SetData("dir", dir);
        domain.DoCallBack(() =>
        {
            string d = (string)AppDomain.CurrentDomain.GetData("dir");
            WizardForm.RegisterUninstall(d, Path.Combine(d, "FTBLinkClient.exe"));
            AppDomain.CurrentDomain.SetData("quiet", Registry.CurrentUser.OpenSubKey(UninstallKey).GetValue("QuietUninstallString"));
        });
        string quiet = (string)domain.GetData("quiet");
        AppDomain.Unload(domain);
        // Worked example: for "\"/t/FTBLinkUninstall.exe\" --silent", end is the index of the
        // closing quote. Substring(1, end - 1) gives /t/FTBLinkUninstall.exe, and end + 2 skips
        // the quote and the space, leaving --silent.
        int end = quiet.LastIndexOf('"');
        var psi = new ProcessStartInfo(quiet.Substring(1, end - 1), quiet.Substring(end + 2)) { UseShellExecute = false };
        // The stubs folder is resolved four directory levels above the test output folder. It is
        // put first on the child's PATH, so commands the uninstaller starts are looked up there
        // first.
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        psi.EnvironmentVariables["PATH"] = stubs + Path.PathSeparator + psi.EnvironmentVariables["PATH"];
        // Waits at most 30 seconds for the uninstaller to exit; the folder removal it schedules
        // happens later, so the next line waits for it separately.
        Process.Start(psi).WaitForExit(30000);
        Pump(() => !Directory.Exists(dir));   // cmd.exe 等两秒后删目录
        Assert.False(Directory.Exists(dir));
        // After a silent uninstall, no desktop launcher and no uninstall key may remain.
        Assert.False(File.Exists(Path.Combine(desk, "FTB Link.bat")));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
    }
}
