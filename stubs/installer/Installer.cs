// Stand-in for the TranslatorTool installer: the update stand-in serves it as setup.exe. It installs nothing; it records
// that it ran (its own file name and the time) in TranslatorTool-installer.log in the temp folder, then exits.
// stubs/start.sh compiles it with mcs to stubs/service/data/setup.exe.
using System;
using System.IO;

internal static class Installer
{
    private static void Main()
    {
        string name = Path.GetFileName(typeof(Installer).Assembly.Location);
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "TranslatorTool-installer.log"), name + " ran at " + DateTime.Now.ToString("o") + Environment.NewLine);
    }
}
