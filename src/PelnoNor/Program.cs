/*
 * Runs an in-place update of an installed program. It reads the command line into a shared
 * UpdateInfo, finds the staged temp folder and the target executable, and archives the current
 * version under _archive. It then stops the service when needed, swaps in the staged files, and
 * moves leftover binaries into the archive. Finally it writes a version list and restarts the
 * service or the application. The steps share static state through _updateInfo and _splashForm, so
 * they must run in the order Main calls them, and each failure stops the update after logging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ObvoZa
{
    internal static class Program
    {
        private static readonly string _contactErrorMessage = "Please contact Rallevex Support";
        private static FrmSplash _splashForm;
        /// <summary>
        /// Filled step by step by Main, so later helpers depend on fields set by earlier ones.
        /// </summary>
        private static UpdateInfo _updateInfo;
        
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                Application.SetCompatibleTextRenderingDefault(false);
                
                Logger.Logging = true;
                Logger.log($"Update launched: {DateTime.Now}");

                // Arguments are required because they name the executable to update.
                if (args.Length == 0)
                {
                    MessageBox.Show("Update is not supposed to be launched directly using this file","Operation terminated", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Logger.log("Update stopped: no command line arguments were provided.");
                    return;
                }
                else
                    Logger.log("Command line args : " + String.Join(" ", args.Select(a => a != null && a.StartsWith("Password", StringComparison.InvariantCultureIgnoreCase) ? "Password=*****" : a)));


                _updateInfo = GetUpdateDataFromCommandLineArgs(args);
                
                try
                {
                    _updateInfo.TempDirectoryPath = GetTempDirectoryPath();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message + "\n\n" + _contactErrorMessage, "Operation terminated", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Logger.log("Update stopped: temp folders were not found.");
                    return;
                }

                _updateInfo.ExePath = Path.GetDirectoryName(Application.ExecutablePath);
                // May prompt the user to browse for the folder; an empty result means the user
                // cancelled.
                _updateInfo.ExeLocation = LocateDirectoryWithFile(_updateInfo.ExeName, _updateInfo.ExePath); 
                if (String.IsNullOrEmpty(_updateInfo.ExeLocation))
                {
                    Logger.log("Update stopped: no file '" + _updateInfo.ExeName + "' in '" + _updateInfo.ExePath + "'");
                    return;
                }
                // Re-derives the folder from the location actually found, which can differ from
                // the updater's own folder.
                _updateInfo.ExePath = Path.GetDirectoryName(_updateInfo.ExeLocation);

                _splashForm = new FrmSplash("Installing New Version");
                // For the service update the splash stays hidden, but progress steps still run on
                // it.
                if (!_updateInfo.ExeName.Contains("RallevexEDIService"))
                {
                    _splashForm.Show(_splashForm.Owner);
                    // One step per staged file plus slack for the fixed steps: 10 staged files
                    // give a maximum of 15.
                    _splashForm.progressBar1.Maximum = Directory.GetFiles(_updateInfo.TempDirectoryPath).Length + 5;
                    _splashForm.progressBar1.PerformStep();
                }

                _splashForm.progressBar1.PerformStep();
                _updateInfo.CurrentInstalledVersion = FileVersionInfo.GetVersionInfo(_updateInfo.ExeLocation).ProductVersion.Replace(".", "-");
                _updateInfo.BackupBasePath = Path.Combine(_updateInfo.ExePath ?? throw new InvalidOperationException(), "_archive");
                Directory.CreateDirectory(_updateInfo.BackupBasePath);
                _updateInfo.BackupPath = Path.Combine(_updateInfo.BackupBasePath, _updateInfo.CurrentInstalledVersion);

                // Re-running the same installed version replaces its earlier backup rather than
                // merging into it.
                if (Directory.Exists(_updateInfo.BackupPath))
                {
                    try
                    {
                        Directory.Delete(_updateInfo.BackupPath, true); //overwrite existing backup
                    }
                    catch
                    {
                        MessageBox.Show("Failed to create new backup folder\n" + _updateInfo.BackupPath +"\n\n" + _contactErrorMessage, "Operation terminated", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        Logger.log("Update stopped: deletion of '" + _updateInfo.BackupPath + "' failed");
                        return;
                    }
                }

                try
                {
                    Directory.CreateDirectory(_updateInfo.BackupPath);
                }
                catch
                {
                    MessageBox.Show("Failed to create new backup folder\n" + _updateInfo.BackupPath + "\n\n" + _contactErrorMessage, "Operation terminated", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Logger.log("Update stopped: creation of '" + _updateInfo.BackupPath + "' failed");
                    return;
                }
                Logger.log(_updateInfo.BackupPath + " created");
            
            
                // Stops the service first so its files can be replaced, but only if a service with
                // the expected name is installed.
                if(_updateInfo.ExeName.Contains("RallevexEDIService") || _updateInfo.UserId.Length > 0)
                {
                    _splashForm.UpdateStatus("Closing Service");
                    if (ServiceExistsGetList())
                        RunProcess("-u", _updateInfo.UserId, _updateInfo.Password);
                }

                Logger.log("TempFolder : " + _updateInfo.TempDirectoryPath);
                // Must run after the backup folder exists, because replaced files are moved into
                // it.
                if (!ProcessTempFolder(out var newFilesWithPath))
                {
                    Logger.log("Update stopped: operations in '" + _updateInfo.TempDirectoryPath + "' failed");
                    return;
                }
                Logger.log("Finished 1");

                // Runs after ProcessTempFolder so the staged file list can decide which existing
                // binaries to keep.
                ProcessExtraFiles(newFilesWithPath);
                ArchiveRallevexFiles();
                
                _splashForm.UpdateStatus("Finished copying files");
                
                // Writes one line per NewVersions entry: the main executable's product version
                // first, then the file names of the copied and extra files.
                File.WriteAllText(Path.Combine(_updateInfo.ExePath, "RallevexVersion.txt"), _updateInfo.NewVersions.Aggregate("", (x,y) => x + Path.GetFileName(y) + Environment.NewLine));
                Logger.log("Finished 2 : " + Path.Combine(_updateInfo.ExePath, "RallevexVersion.txt"));

                StartExternalProcesses();
            }
            catch(Exception e)
            {
                MessageBox.Show(e.Message + ".\n\n" + _contactErrorMessage, "Operation terminated due to system error", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Logger.log($"Update stopped: general error with message ({e.Message})");
                return;
            }

            Logger.log("Update finished successfully");
            Application.Exit();
        }

        /// <summary>
        /// Copies the version and config files into the backup folder; any failure stops the
        /// remaining copies and is logged with the file that failed.
        /// </summary>
        private static void ArchiveRallevexFiles()
        {
            string[] filesToArchive = { "RallevexVersion.txt", "Rallevex.config", "rallevex.config" };
            string currentFile=String.Empty;
            try
            {
                foreach (var file in filesToArchive)
                {
                    currentFile = Path.Combine(_updateInfo.ExePath, file);
                    if (File.Exists(currentFile))
                        File.Copy(currentFile, Path.Combine(_updateInfo.BackupPath, file));
                }
            }
            catch { Logger.log("Failed to copy " + currentFile, true); }
        }

        /// <summary>
        /// Treats a fixed set of names as part of the new version, then moves every other exe, dll
        /// or config in the install folder into the backup. Files on the installer list stay put,
        /// and moves that fail are ignored.
        /// </summary>
        private static void ProcessExtraFiles(List<string> newFilesWithPath)
        {
            string[] ExtraNewFileNames = { "PelnoNor.exe", "RallevexQuery.mdb", "pdfbox-1.8.9.dll", "TeamViewerQS_en-idcnsepzhn.exe", "Rallevex.config" };
            string[] installerFileNames = { "ADBE.exe", "gslite.exe", "Bullzip.exe", "pdfpowertool_setup.exe", "xpdfsetup.exe", "CRRuntime.msi", "vcredist_x86.exe", "Rallevex III Setup.exe", "Rallevex Server Source.msi" };


            foreach (var extraFile in ExtraNewFileNames)
            {
                _splashForm.progressBar1.PerformStep();
                if (!_updateInfo.NewVersions.Contains(extraFile)) _updateInfo.NewVersions.Add(extraFile);
                // Bare names are enough here, since only file names are compared below.
                newFilesWithPath.Add(extraFile);
            }

            var allCurrentFiles = GetFiles(_updateInfo.ExePath, "*.exe|*.dll|*.config");

            foreach (var currentFilePath in allCurrentFiles)
            {
                // Compares by file name only, so a staged file in the temp folder protects the
                // installed file of the same name.
                if (!newFilesWithPath.Select(Path.GetFileName).Contains(Path.GetFileName(currentFilePath)) &&
                    !installerFileNames.Select(Path.GetFileName).Contains(Path.GetFileName(currentFilePath)))
                {
                    var dstPath = Path.Combine(_updateInfo.BackupPath, Path.GetFileName(currentFilePath) ?? throw new InvalidOperationException());
                    try { File.Move(currentFilePath, dstPath); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Looks in the parent of the per-user data path, trying the database-specific Temp folder
        /// before the shared one; it throws if neither exists.
        /// </summary>
        private static string GetTempDirectoryPath()
        {
            var tempPath = Path.Combine(
                Path.GetDirectoryName(Application.LocalUserAppDataPath) ?? throw new InvalidOperationException(),
                $"{_updateInfo.DBName}{Path.DirectorySeparatorChar}Temp"
            );
            var tempPath2 = Path.Combine(Path.GetDirectoryName(Application.LocalUserAppDataPath) ?? throw new InvalidOperationException(), "Temp");
            
            if (Directory.Exists(tempPath)) return tempPath;
            if (Directory.Exists(tempPath2)) return tempPath2;
            
            throw new IOException($"Nor '{tempPath}'\n\nnor '{tempPath2}' were found.");
        }

        /// <summary>
        /// Loops until targetFile exists in selectedDirectory, asking the user to pick another
        /// folder each time. It returns the full file path, or an empty string if the user declines
        /// or cancels a dialog.
        /// </summary>
        private static string LocateDirectoryWithFile(string targetFile, string initialDirectoryName)
        {
            int notFoundCounter = 0;
            string 
                selectedFile, 
                stillNot = string.Empty, 
                selectedDirectory = initialDirectoryName, 
                fileExt;

            while (!File.Exists(Path.Combine(selectedDirectory, targetFile)))
            {
                // The word "still" is added from the second prompt onward.
                stillNot = notFoundCounter++ > 0 ? "still" : "";
                
                var message = $"{targetFile} is {stillNot} not found in\n\n{selectedDirectory}.\n\nWould you like to select the Rallevex install folder which contains {targetFile}?";
                fileExt = Path.GetExtension(targetFile);
                
                if (MessageBox.Show(message, "File was not found", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                {
                    MessageBox.Show("Update operation was canceled by user", "Operation canceled", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return String.Empty;
                }

                using (var ofd = new OpenFileDialog())
                {
                    ofd.Title = $"Select a folder with {targetFile} inside";
                    ofd.InitialDirectory = selectedDirectory;
                    ofd.FileName = targetFile;
                    // Limits the dialog to the target file, for example "EXE files|Main.exe".
                    ofd.Filter = fileExt.Substring(1).ToUpper() + $" files|{targetFile}";

                    if (ofd.ShowDialog() == DialogResult.OK)
                    {
                        selectedDirectory = Path.GetDirectoryName(ofd.FileName);
                        // Re-checks the newly chosen folder at the top of the loop.
                        continue;
                    }

                    selectedFile = string.Empty;
                    MessageBox.Show("Update operation was canceled by user.", "Update canceled", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                return selectedFile;
            }

            return Path.Combine(selectedDirectory, targetFile);
        }
		
        /// <summary>
        /// Returns true when there is no temp folder, since there is nothing to install. It returns
        /// false only when the main executable's version can't be read.
        /// </summary>
        private static bool ProcessTempFolder(out List<string> newFiles)
        {
            newFiles = new List<string>();

            if (!Directory.Exists(_updateInfo.TempDirectoryPath)) return true;
            
            try
            {
                // The staged main executable's product version becomes the first NewVersions
                // entry.
                _updateInfo.NewVersions.Add(FileVersionInfo.GetVersionInfo(Path.Combine(_updateInfo.TempDirectoryPath, "RallevexMain.exe")).ProductVersion);
            }
            catch
            {
                MessageBox.Show(
                    $"RallevexMain.exe was not found (or is not accessible for current process).\n\n" +
                    $"Searching location: {_updateInfo.TempDirectoryPath}\n\nPlease contact Rallevex Support", 
                    "Operation terminated", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error
                );
                
                return false;
            }


            // Only top-level exe, dll and config files are installed; the caller reuses this list
            // to decide which files to keep.
            newFiles = GetFiles(_updateInfo.TempDirectoryPath, "*.exe|*.dll|*.config");
            foreach (string fileFullPath in newFiles)
            {
                
                _splashForm.UpdateStatus("Updating file " + fileFullPath);
                _splashForm.progressBar1.PerformStep();
                Logger.log("Updating file 1 : " + fileFullPath);

                string currentFilelocation = Path.Combine(_updateInfo.ExePath, Path.GetFileName(fileFullPath) ?? throw new InvalidOperationException());
                Logger.log("Updating file 2 : " + currentFilelocation);

                // The installed file is moved into the backup before the copy, so the backup holds
                // the previous build.
                if (File.Exists(currentFilelocation))
                {
                    var destFile = Path.Combine(_updateInfo.BackupPath, Path.GetFileName(currentFilelocation));
                    Logger.log("Archiving file 3 : " + currentFilelocation + " to " + destFile);
                    File.Move(currentFilelocation, destFile);
                }
                
                try { File.Copy(fileFullPath,currentFilelocation, true); }
                catch (Exception copyError)
                {
                    // Fallback when the copy fails: rename whatever sits at the target to name
                    // plus installed version, for example Foo.dll to Foo2-3-1-0.dll, and retry
                    // once. If that fails, the original copy error is rethrown to Main.
                    try {
                        var currentPath = Path.Combine(_updateInfo.ExePath, Path.GetFileNameWithoutExtension(currentFilelocation) + _updateInfo.CurrentInstalledVersion + Path.GetExtension(currentFilelocation));
                        File.Move(currentFilelocation, currentPath);
                        File.Copy(fileFullPath, currentFilelocation, true);
                    }
                    catch { throw copyError; }
                }

	           _updateInfo.NewVersions.Add(fileFullPath);
                // Removing the staged file means a rerun won't install it again.
                File.Delete(fileFullPath);
            }

            return true;
        }

        /// <summary>
        /// Sorts the raw arguments into UpdateInfo fields. Anything not recognised is collected
        /// into NewArgs for the relaunched program, while credentials and standalone database
        /// arguments are left out.
        /// </summary>
        private static UpdateInfo GetUpdateDataFromCommandLineArgs(string[] args)
        {
            var updateInfo = new UpdateInfo();
            var newArgSB = new StringBuilder();

            foreach (var arg in args)
            {
                // Any argument ending in exe, in any case, is taken as the target; a later one
                // overrides an earlier one.
                if (arg.EndsWith("exe", StringComparison.InvariantCultureIgnoreCase))
                    updateInfo.ExeName = arg;
                else if (arg.StartsWith("UserID", StringComparison.InvariantCultureIgnoreCase))
                    updateInfo.UserId = arg.Substring(7).Replace("¿", "");
                else if (arg.StartsWith("Password", StringComparison.InvariantCultureIgnoreCase))
                    updateInfo.Password = arg.Substring(9).Replace("¿", "");
                else if (arg.StartsWith("-D"))
                    {
                        // Re-quotes the value after the 3-character prefix: "-D:Data Source=x" is
                        // forwarded as -D:"Data Source=x".
                        newArgSB.Append("-D:\"" + arg.Substring(3) + "\" ");
                        if (arg.Contains("Catalog") || arg.Contains("database"))
                            updateInfo.DBName = ExtractDBNameFromArg(arg);
                    }
                else if (arg.Contains("Catalog") || arg.Contains("database"))
                    updateInfo.DBName = ExtractDBNameFromArg(arg);
                else
                    newArgSB.Append(arg).Append(" ");
                }

            updateInfo.NewArgs = newArgSB.ToString();

            return updateInfo;
        }

        /// <summary>
        /// Returns the value between "=" and the next ";": "Initial Catalog=Sales;" gives "Sales".
        /// The database form also accepts a value with no trailing semicolon.
        /// </summary>
        private static string ExtractDBNameFromArg(string arg)
        {
            if (arg.Contains("Catalog"))
                return Regex.Match(Regex.Match(arg, "Catalog=[^;]*;").Value, "=.*;").Value.Trim(new char[] { '=', ';' });
            else if (arg.Contains("database"))
                return Regex.Match(Regex.Match(arg, "database=[^;]*;{0,1}").Value, "=.*;{0,1}").Value.Trim(new char[] { '=', ';' });

            return string.Empty;
        }

        /// <summary>
        /// Runs one directory search per '|' pattern and concatenates the results in pattern order.
        /// </summary>
        private static List<string> GetFiles(string sourceFolder, string filters, SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            return filters.Split('|').SelectMany(filter => Directory.GetFiles(sourceFolder, filter, searchOption)).ToList();
        }


        /// <summary>
        /// Reinstalls the service under the same condition used to stop it, then relaunches the
        /// updated application with the forwarded arguments unless the target was the service
        /// itself.
        /// </summary>
        private static void StartExternalProcesses()
        {
            if (_updateInfo.ExeName.Contains("RallevexEDIService") || _updateInfo.UserId.Length > 0)
            {
                _splashForm.UpdateStatus("Starting Service");
                RunProcess("-i", _updateInfo.UserId, _updateInfo.Password);
            }
            if (!_updateInfo.ExeName.Contains("RallevexEDIService"))
            {
                new Process { StartInfo = { FileName = _updateInfo.ExeLocation, Arguments = _updateInfo.NewArgs.Trim() } }.Start();
            }
        }
	    
        /// <summary>
        /// Runs the service executable from the updater's own folder as "userId password which",
        /// hidden, and blocks until it exits so the service is stopped or started before the next
        /// step.
        /// </summary>
        private static void RunProcess(string which, string userId, string password)
        {
            string arg = userId + " " + password + " " + which;
            Process process = new Process
            {
                StartInfo =
                {
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };

            process.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath) ?? throw new InvalidOperationException(), "RallevexEDIService.exe");
            process.StartInfo.Arguments = arg;
            process.Start();
            process.WaitForExit();

        }


        /// <summary>
        /// Matches on the exact service name and disposes every ServiceController returned, whether
        /// or not the lookup succeeds.
        /// </summary>
        private static bool ServiceExistsGetList(string serviceName = "")
        {
            if (serviceName.Length == 0) serviceName = "RallevexEDI";

            ServiceController[] srv = null;
            try
            {
                srv = ServiceController.GetServices();
                var sc = srv.FirstOrDefault(s => s.ServiceName == serviceName);
                return sc != null;
            } 
            finally
            {
                if (srv != null)
                    foreach (var s in srv)
                        s.Dispose();
            }
        }
    }
}
