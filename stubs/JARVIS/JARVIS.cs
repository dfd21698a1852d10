/*
 * Stand-in for the JARVIS host program, which is not rebuilt here: Einrichten.ps1 puts it at
 * Desktop/JARVIS.exe, and it shows one window titled "JARVIS", nothing more.
 */
using System;
using System.Windows.Forms;

internal static class Jarvis
{
    [STAThread]
    private static void Main()
    {
        Application.Run(new Form { Text = "JARVIS" });
    }
}
