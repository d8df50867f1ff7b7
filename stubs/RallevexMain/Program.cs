// Stand-in for the Rallevex main application (RallevexMain.exe) that PelnoNor updates: it only records
// its own version and the arguments it was started with (tab-separated), in RallevexMain.started.txt beside itself.
using System;
using System.IO;
using System.Reflection;

internal static class Program
{
    private static void Main(string[] args)
    {
        var exe = Assembly.GetExecutingAssembly();
        var version = exe.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe.Location), "RallevexMain.started.txt"), version + "\t" + string.Join("\t", args) + Environment.NewLine);
    }
}
