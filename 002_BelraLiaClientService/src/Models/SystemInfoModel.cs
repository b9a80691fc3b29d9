/*
 * Snapshot of host facts: name, domain, OS, memory, CPU, disks and two PowerShell editions. Nested
 * objects and the disk list are created up front, so a new model has no null CPU, Disks or
 * PowerShell entries. Its string fields start null until filled.
 */
namespace BelraLia.Client.Service.Models
{
    public class SystemInfoModel
    {
        public string Hostname { get; set; }
        public string Domain { get; set; }
        public string OSVersion { get; set; }
        public string AZAgentVersion { get; set; }
        public string ServiceUser { get; set; }
        public double RAM { get; set; } = 0;
        public string ResourceId { get; set; }
        public CPUInfo CPU { get; set; } = new CPUInfo();
        public List<DiskInfo> Disks { get; set; } = new();
        public PowerShellInfo PowerShell { get; set; } = new();
        public PowerShellInfo PowerShellCore { get; set; } = new();
    }

    public class CPUInfo
    {
        public string Name { get; set; }
        public int CoreCount { get; set; }
        public int LogicalProcessorCount { get; set; }
        public string Architecture { get; set; }
    }

    public class DiskInfo
    {
        public string DriveLetter { get; set; }
        public double SizeInGB { get; set; }
        public double FreeSpaceInGB { get; set; }
        public string FileSystem { get; set; }
    }

    public class PowerShellInfo
    {
        public bool Installed { get; set; } = false;
        /// <summary>
        /// Version stays null unless set, alongside Installed defaulting to false.
        /// </summary>
        public Version? Version { get; set; } = null;
    }
}
