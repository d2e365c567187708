/*
 * Shows the install wizard, or with exactly the two arguments "--dump FILE" writes each page's
 * control bounds to FILE and exits.
 */
using System;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // --dump FILE：只把各页控件边界写进文件（排查重叠），不显示向导
        if (args.Length == 2 && args[0] == "--dump")
        {
            new WizardForm().DumpAll(args[1]);
            return;
        }
        Application.Run(new WizardForm());
    }
}
