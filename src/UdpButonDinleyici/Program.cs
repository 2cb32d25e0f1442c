/*
 * Runs one listener window per session. A named Local mutex makes a second launch show a notice
 * and exit. The using declaration keeps the mutex held until Run returns.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace UdpButonDinleyici;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        using var mutex = new Mutex(true, @"Local\UdpButonDinleyici", out bool yeni);
        if (!yeni)
        {
            MessageBox.Show("Program zaten çalışıyor (sistem tepsisindeki simgeye bakın).",
                "UDP Buton Dinleyici", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
