/*
 * Carries the update state that Program fills in step by step. Every string starts empty rather
 * than null, so length and Contains checks work before a value is set. NewVersions collects the
 * entries written to the version file.
 */
using System.Collections.Generic;

namespace ObvoZa
{
    public class UpdateInfo
    {
        public string UserId { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string DBName { get; set; } = string.Empty;
        public string ExeName { get; set; } = string.Empty;
        public string NewArgs { get; set; } = string.Empty;
        public string BackupPath { get; set; } = string.Empty;
        public string ExeLocation { get; set; } = string.Empty;
        public string ExePath { get; set; } = string.Empty;
        public string BackupBasePath { get; set; } = string.Empty;
        public string TempDirectoryPath { get; set; } = string.Empty;
        public string CurrentInstalledVersion { get; set; } = string.Empty;
        public List<string> NewVersions { get; set; } = new List<string>();
    }
}
