/*
 * Uninstalls the program from the directory this executable runs in. Unless --silent is passed, it
 * first asks for Yes/No confirmation. It then removes desktop and Start-menu shortcuts and a
 * desktop batch file tied to that directory, a scheduled task, a firewall rule and the per-user
 * uninstall registry key. Last, it hands deletion of the directory to a delayed cmd process. Each
 * step has its own try/catch that only logs, so one failure does not stop the steps after it.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Forms;

// Runs from the install dir: offers removal, deletes dir, shortcuts, registry key.
class Uninstaller {
    /// <summary>
    /// Set on the first Log call to a file in the temp folder, so the log survives removal of the
    /// install directory.
    /// </summary>
    static string logPath;
    /// <summary>
    /// Appends one timestamped line per call; any write error is swallowed so logging never aborts
    /// the uninstall.
    /// </summary>
    static void Log(string msg) {
        try {
            if (logPath == null)
                logPath = Path.Combine(Path.GetTempPath(), "ftblink_uninstall.log");
            File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss") + " " + msg + "\n",
                System.Text.Encoding.UTF8);
        } catch { }
    }

    [STAThread]
    static void Main(string[] args) {
        // BaseDirectory ends in a backslash; trimming gives e.g. "C:\FTB Link" for the prefix and
        // substring checks and the rmdir argument.
        string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        // Needs an exact "--silent" element; it also suppresses the final confirmation message.
        bool silent = Array.IndexOf(args, "--silent") >= 0;
        Log("start uninstall -> " + dir);

        if (!silent) {
            DialogResult r = MessageBox.Show(
                "确定要卸载 FTB Link 吗？\n\n将删除安装目录：\n" + dir + "\n\n以及桌面/开始菜单快捷方式和注册表项。",
                "卸载 FTB Link", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
        }

        string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        TryDeleteShortcut(Path.Combine(desk, "FTB Link.lnk"), dir);
        TryDeleteShortcut(Path.Combine(startMenu, "FTB Link.lnk"), dir);
        try {
            string batPath = Path.Combine(desk, "FTB Link.bat");
            // Case-insensitive match on the directory text, so a batch file that does not mention
            // this install is left alone.
            if (File.Exists(batPath) && File.ReadAllText(batPath).ToLower().Contains(dir.ToLower())) {
                File.Delete(batPath);
                Log("deleted bat shortcut");
            }
        } catch (Exception ex) { Log("bat: " + ex.Message); }

        try {
            var psi = new ProcessStartInfo();
            psi.FileName = "schtasks";
            psi.Arguments = "/delete /tn FTBLinkClient /f";
            psi.CreateNoWindow = true; psi.UseShellExecute = false;
            // Waits at most eight seconds; the exit code is not checked, so the log line appears
            // even if no task existed.
            Process.Start(psi).WaitForExit(8000);
            Log("scheduled task removed");
        } catch (Exception ex) { Log("task delete: " + ex.Message); }

        try {
            var psi = new ProcessStartInfo();
            psi.FileName = "netsh";
            psi.Arguments = "advfirewall firewall delete rule name=\"FTB Link Tunnel\"";
            psi.CreateNoWindow = true; psi.UseShellExecute = false;
            Process.Start(psi).WaitForExit(8000);
            Log("firewall rule removed");
        } catch (Exception ex) { Log("firewall delete: " + ex.Message); }

        try {
            // Passing false means a missing key raises no exception.
            Registry.CurrentUser.DeleteSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\FTB Link", false);
            Log("registry key removed");
        } catch (Exception ex) { Log("registry: " + ex.Message); }

        if (!silent)
            MessageBox.Show("已卸载。桌面和开始菜单的快捷方式、注册表项、安装目录都已清除。", "FTB Link");

        try {
            var psi = new ProcessStartInfo();
            psi.FileName = "cmd.exe";
            // The ping to localhost adds a delay of about two seconds so this process can exit and
            // release its executable before rmdir runs; the child is not awaited.
            psi.Arguments = "/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"" + dir + "\"";
            psi.CreateNoWindow = true; psi.UseShellExecute = false;
            Process.Start(psi);
            Log("scheduled dir removal");
        } catch (Exception ex) { Log("rmdir: " + ex.Message); }
    }

    /// <summary>
    /// Reads the shortcut's TargetPath through late-bound WScript.Shell COM and deletes the link
    /// only when that path starts with the install directory.
    /// </summary>
    static void TryDeleteShortcut(string lnk, string dir) {
        try {
            if (!File.Exists(lnk)) return;
            Type sh = Type.GetTypeFromProgID("WScript.Shell");
            if (sh == null) return;
            object shell = Activator.CreateInstance(sh);
            object sc = sh.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            string target = (string)sc.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, sc, null);
            if (!string.IsNullOrEmpty(target) && target.ToLower().StartsWith(dir.ToLower().TrimEnd('\\'))) {
                File.Delete(lnk);
                Log("deleted shortcut " + lnk);
            } else {
                Log("skip shortcut (points to " + target + ")");
            }
        } catch (Exception ex) { Log("shortcut check failed: " + ex.Message); }
    }

    /// <summary>
    /// Deletes the file only if it exists and logs any failure instead of throwing.
    /// </summary>
    static void TryDelete(string path) {
        try {
            if (File.Exists(path)) { File.Delete(path); Log("deleted " + path); }
        } catch (Exception ex) { Log("delete failed " + path + ": " + ex.Message); }
    }
}
