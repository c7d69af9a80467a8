// Stand-in for the main application CylaLio-V1.95.exe, which is not part of this repository:
// one window titled CylaLio-V1.95 that stays open until it is closed, and that writes the
// arguments it got to standard output. Nothing more.
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Console.WriteLine(string.Join(" ", args));
        Application.Run(new Form { Text = "CylaLio-V1.95" });
    }
}
