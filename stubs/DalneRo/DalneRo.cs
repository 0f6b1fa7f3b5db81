/*
 * Stand-in for the 六边形AI desktop client, the real app that the installer ships in its payload.
 * It only opens one window titled 六边形AI that shows the folder it runs from, so that the
 * installer's launch and shortcuts have a real program to start.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal static class DalneRo
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Form f = new Form();
        f.Text = "六边形AI";
        f.ClientSize = new Size(480, 120);
        Label l = new Label();
        l.Text = AppDomain.CurrentDomain.BaseDirectory;
        l.Dock = DockStyle.Fill;
        l.TextAlign = ContentAlignment.MiddleCenter;
        f.Controls.Add(l);
        Application.Run(f);
    }
}
