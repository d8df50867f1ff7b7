/*
 * Each test runs PelnoNor.exe under mono from a fresh scratch folder, with XDG_DATA_HOME pointed
 * inside it, after seeding the install and temp folders with RallevexMain.exe copies of known
 * versions. Run records the day log's length before starting and returns only the text appended
 * afterwards, so earlier entries never affect the assertions. Tests then check which version sits
 * where, the archived old files, the log tail and the line the restarted executable appended to
 * RallevexMain.started.txt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ObvoZa;
using Xunit;

// Each test runs PelnoNor.exe as the main application does, in a scratch install folder, and answers its dialogs with xdotool.
public class UpdateTests : IDisposable
{
    /// <summary>
    /// PelnoNor.exe and the RallevexMain-&lt;version&gt; subfolders are expected beside the test
    /// assembly.
    /// </summary>
    private static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Shared by all runs and never deleted by Dispose, which is why tests read only what they
    /// append.
    /// </summary>
    private static readonly string LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Rallevex Ltd");
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder; "N" gives 32
    /// hex digits without hyphens.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "PelnoNor.Tests-" + Guid.NewGuid().ToString("N"));
    private string Install => Path.Combine(_dir, "install");
    /// <summary>
    /// Folder under which the updater looks for its temp folders, because Run sets XDG_DATA_HOME to
    /// _dir/xdg.
    /// </summary>
    private string Data => Path.Combine(_dir, "xdg", "PelnoNor", "PelnoNor");
    /// <summary>
    /// Temp folder for the database named Demo; when it is missing the updater falls back to
    /// Data/Temp.
    /// </summary>
    private string DemoTemp => Path.Combine(Data, "Demo", "Temp");

    /// <summary>
    /// Only the updater is copied in; each test adds the RallevexMain.exe versions it needs.
    /// </summary>
    public UpdateTests()
    {
        Directory.CreateDirectory(Install);
        File.Copy(Path.Combine(BinDir, "PelnoNor.exe"), Path.Combine(Install, "PelnoNor.exe"));
    }

    /// <summary>
    /// Removes the whole scratch tree, including any folder a test picked inside it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// For example, "2.0.0" copies BinDir/RallevexMain-2.0.0/RallevexMain.exe into the folder,
    /// creating the folder first.
    /// </summary>
    private static void CopyStandIn(string version, string folder)
    {
        Directory.CreateDirectory(folder);
        File.Copy(Path.Combine(BinDir, "RallevexMain-" + version, "RallevexMain.exe"), Path.Combine(folder, "RallevexMain.exe"));
    }

    /// <summary>
    /// Compared with strings like "2.0.0" to tell which copy ended up in a folder.
    /// </summary>
    private static string VersionOf(string folder) => FileVersionInfo.GetVersionInfo(Path.Combine(folder, "RallevexMain.exe")).ProductVersion;

    private static string LogFile => Path.Combine(LogFolder, "Rallevex Log " + DateTime.Now.ToString("MMM_dd") + ".log");

    /// <summary>
    /// Zero when no log exists yet, so LogSince then returns the whole file.
    /// </summary>
    private static long LogLength() => File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

    private static string LogSince(long length)
    {
        using (var reader = new StreamReader(LogFile))
        {
            // The offset is in bytes, matching FileInfo.Length, so only bytes written after the
            // measurement are decoded.
            reader.BaseStream.Seek(length, SeekOrigin.Begin);
            return reader.ReadToEnd();
        }
    }

    private static void Xdotool(string arguments)
    {
        // timeout 20 bounds each call, so a dialog that never appears makes search --sync exit
        // nonzero instead of hanging the test.
        var xdotool = Process.Start(new ProcessStartInfo("timeout", "20 xdotool " + arguments) { UseShellExecute = false, RedirectStandardError = true });
        // Standard error is read to the end before WaitForExit so a full pipe cannot block
        // xdotool.
        var err = xdotool.StandardError.ReadToEnd();
        xdotool.WaitForExit();
        // The failure message carries the arguments and xdotool's errors to show which step
        // failed.
        Assert.True(xdotool.ExitCode == 0, "xdotool " + arguments + err);
    }

    // Starts the updater, waits for each dialog by its title and answers it with keys, and returns what it logged.
    private string Run(string[] args, params (string title, string keys)[] dialogs)
    {
        var length = LogLength();
        // Each argument is wrapped in double quotes so values holding spaces or semicolons reach
        // the updater whole.
        var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Install, "PelnoNor.exe") }.Concat(args).Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            WorkingDirectory = _dir,
        };
        // Puts the updater's data folder inside the scratch tree, where Data and DemoTemp point.
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(_dir, "xdg");
        using (var updater = Process.Start(start))
            try
            {
                // Dialogs are answered in the order given, each only after its window exists.
                foreach (var (title, keys) in dialogs)
                {
                    // The anchors require the whole title to match, so a window with a longer
                    // title is not taken.
                    Xdotool($"search --sync --name \"^{title}$\"");
                    // Gives the dialog time to take focus and finish drawing before keys arrive.
                    System.Threading.Thread.Sleep(500);
                    Xdotool(keys); // sent to the window under the pointer, where the dialog stands
                }
            }
            finally
            {
                // Runs even when an xdotool step fails, so a hung updater is killed instead of
                // left running.
                if (!updater.WaitForExit(30000))
                {
                    updater.Kill();
                    Assert.Fail("PelnoNor.exe did not end");
                }
            }
        return LogSince(length);
    }

    // The line that the restarted stand-in wrote in its folder.
    private static string WaitForStarted(string folder)
    {
        var started = Path.Combine(folder, "RallevexMain.started.txt");
        // Polls up to 100 times at 200 ms, about 20 seconds, since the restarted program may write
        // after the updater has exited.
        for (var i = 0; i < 100 && !File.Exists(started); i++)
            System.Threading.Thread.Sleep(200);
        // Lets the writer finish its line after the file first appears.
        System.Threading.Thread.Sleep(200);
        return File.ReadAllText(started);
    }

    [Fact]
    public void FullUpdateArchivesCopiesAndRestartsTheApplication()
    {
        CopyStandIn("1.0.0", Install);
        File.WriteAllText(Path.Combine(Install, "Rallevex.config"), "config");
        File.WriteAllText(Path.Combine(Install, "Old.dll"), "old");
        CopyStandIn("2.0.0", DemoTemp);

        // The Initial Catalog in the -D argument selects the Demo temp folder; Password=secret
        // checks that the log masks it.
        var log = Run(new[] { "RallevexMain.exe", "-D:Initial Catalog=Demo;Integrated Security=True;", "Password=secret", "--keep" });

        Assert.Equal("2.0.0", VersionOf(Install));
        // The archive folder is the old version with dots turned to hyphens: 1.0.0 becomes 1-0-0.
        var archive = Path.Combine(Install, "_archive", "1-0-0");
        Assert.Equal("1.0.0", VersionOf(archive));
        // A file the new version lacks is moved into the archive, not left in the install folder.
        Assert.True(File.Exists(Path.Combine(archive, "Old.dll")) && !File.Exists(Path.Combine(Install, "Old.dll")));
        Assert.Equal("config", File.ReadAllText(Path.Combine(archive, "Rallevex.config")));
        var versionLines = File.ReadAllLines(Path.Combine(Install, "RallevexVersion.txt"));
        Assert.Equal("2.0.0", versionLines[0]);
        Assert.Contains("RallevexMain.exe", versionLines);
        Assert.Empty(Directory.GetFiles(DemoTemp));
        Assert.Contains("Password=*****", log);
        Assert.DoesNotContain("secret", log);
        Assert.Contains("Update finished successfully", log);
        // The restarted program reports 2.0.0 and receives the -D and --keep arguments but not the
        // password.
        Assert.Equal("2.0.0\t-D:Initial Catalog=Demo;Integrated Security=True;\t--keep" + Environment.NewLine, WaitForStarted(Install));
    }

    [Fact]
    public void DatabaseArgumentFallsBackToThePlainTempFolder()
    {
        CopyStandIn("1.0.0", Install);
        CopyStandIn("2.0.0", Path.Combine(Data, "Temp"));

        // No Demo/Temp folder exists, so the logged TempFolder line shows the fallback to
        // Data/Temp.
        var log = Run(new[] { "RallevexMain.exe", "database=Demo" });

        Assert.Contains("TempFolder : " + Path.Combine(Data, "Temp") + Environment.NewLine, log);
        Assert.Equal("2.0.0", VersionOf(Install));
        // No arguments are passed on here, so the line is the version, a tab, then nothing.
        Assert.Equal("2.0.0\t" + Environment.NewLine, WaitForStarted(Install));
    }

    [Fact]
    public void NoArgumentsOnlyWarns()
    {
        var log = Run(new string[0], ("Operation terminated", "key Return"));

        Assert.EndsWith("Update stopped: no command line arguments were provided." + Environment.NewLine, log);
        // Nothing but the copied updater is left in the install folder.
        Assert.Equal(new[] { "PelnoNor.exe" }, Directory.GetFileSystemEntries(Install).Select(Path.GetFileName));
    }

    [Fact]
    public void NoTempFolderStopsTheUpdate()
    {
        CopyStandIn("1.0.0", Install);

        // Neither a Demo temp folder nor a plain Temp folder exists.
        var log = Run(new[] { "RallevexMain.exe", "-D:Initial Catalog=Demo;" }, ("Operation terminated", "key Return"));

        Assert.EndsWith("Update stopped: temp folders were not found." + Environment.NewLine, log);
    }

    [Fact]
    public void TempWithoutRallevexMainReplacesNothing()
    {
        CopyStandIn("1.0.0", Install);
        Directory.CreateDirectory(DemoTemp);
        File.WriteAllText(Path.Combine(DemoTemp, "New.dll"), "new");

        var log = Run(new[] { "RallevexMain.exe", "database=Demo;Trusted_Connection=True" }, ("Operation terminated", "key Return"));

        Assert.EndsWith("Update stopped: operations in '" + DemoTemp + "' failed" + Environment.NewLine, log);
        Assert.Equal("1.0.0", VersionOf(Install));
        Assert.False(File.Exists(Path.Combine(Install, "New.dll")));
        // The application is not restarted when the update fails.
        Assert.False(File.Exists(Path.Combine(Install, "RallevexMain.started.txt")));
    }

    [Fact]
    public void MissingExeAnsweredNoCancelsTheUpdate()
    {
        CopyStandIn("2.0.0", DemoTemp);

        // Tab moves to the second button and Return presses it, declining to search; the cancel
        // notice is then closed with Return.
        var log = Run(new[] { "RallevexMain.exe", "-D:Initial Catalog=Demo;" },
            ("File was not found", "key Tab Return"), ("Operation canceled", "key Return"));

        Assert.EndsWith("Update stopped: no file 'RallevexMain.exe' in '" + Install + "'" + Environment.NewLine, log);
        // The new version stays in the temp folder after the cancel.
        Assert.True(File.Exists(Path.Combine(DemoTemp, "RallevexMain.exe")));
    }

    [Fact]
    public void MissingExeFoundInThePickedFolderIsUpdatedThere()
    {
        var picked = Path.Combine(_dir, "picked");
        CopyStandIn("1.0.0", picked);
        CopyStandIn("2.0.0", DemoTemp);

        // Return accepts the prompt and opens the folder picker, where the executable's path is
        // typed and then confirmed.
        Run(new[] { "RallevexMain.exe", "-D:Initial Catalog=Demo;" },
            ("File was not found", "key Return"),
            ("Select a folder with RallevexMain.exe inside", $"type \"{Path.Combine(picked, "RallevexMain.exe")}\""),
            ("Select a folder with RallevexMain.exe inside", "key Return"));

        Assert.Equal("2.0.0", VersionOf(picked));
        Assert.True(File.Exists(Path.Combine(picked, "_archive", "1-0-0", "RallevexMain.exe")));
        Assert.True(File.Exists(Path.Combine(picked, "RallevexVersion.txt")));
        // The install folder gets no copy; the update happens in the picked folder alone.
        Assert.False(File.Exists(Path.Combine(Install, "RallevexMain.exe")));
        Assert.StartsWith("2.0.0\t", WaitForStarted(picked));
    }

    [Fact]
    public void EventLogWritesTheDayLogAndTheApplicationLogEvenWithLoggingOff()
    {
        var eventLogFolder = Path.Combine(_dir, "eventlog");
        // Mono's local event log store is placed in the scratch folder so the test can search it.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLogFolder);
        // With logging off, the test checks that EventLog still writes both logs.
        Logger.Logging = false;
        var message = "PelnoNor test event " + Guid.NewGuid();
        var length = LogLength();

        Logger.EventLog(message, 42);

        // The day-log entry ends with "> " and the message.
        Assert.EndsWith("> " + message + Environment.NewLine, LogSince(length));
        Assert.Contains(Directory.GetFiles(eventLogFolder, "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains(message));
    }
}
