// 替身：FTB Link 客户端（独立的 PyInstaller 程序，不在本项目里）的替身。
// 只弹一个窗口，说明替身已启动、从哪个目录启动，用来看出安装程序的「立即启动」确实启动了它。
using System;
using System.Windows.Forms;

internal static class FTBLinkClient
{
    [STAThread]
    static void Main()
    {
        MessageBox.Show("FTB Link 客户端替身已启动\n目录：" + AppDomain.CurrentDomain.BaseDirectory, "FTB Link");
    }
}
