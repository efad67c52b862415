/*
 * Finds or creates a labeled FAT32 volume on disk 0 or on a USB disk, or uses the ESP of a GPT
 * disk 0, and copies a fixed set of files onto it from a folder under c:\windows. The constructor
 * opens a log and fixes the partition size, taken from its argument or from a BIOS value read over
 * WMI. FindInstallPartition records in shared fields whether disk 0 is GPT, the ESP index, the
 * volume name, the target path and whether a drive letter exists. CreateInstallPartition reads the
 * GPT flag and drives diskpart through generated scripts, and ExecuteInstall reads the rest to
 * mount, copy and unmount. User prompts turn into automatic Yes answers in silent mode.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Management;
using System.Reflection;
using Microsoft.Win32;


namespace Installer
{
    partial class InstallPath
    {
        // invalid handle value returned by FindFirstVolume
        public const int INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// Target root set by the finders: "X:\" when the volume already has a letter,
        /// "\&lt;label&gt;_tempmount\" when it has none (ExecuteInstall puts the system drive in
        /// front), or "\ESP_tempmount\" on the ESP path; empty until a finder succeeds.
        /// </summary>
        public string HPTOOLSVOLPATH  = "";

        /// <summary>
        /// Compared case-insensitively against volume labels, written as the label of new FAT32
        /// partitions on Vista and later, and set on USB volumes through SetVolumeLabel.
        /// </summary>
        private string      m_VolumeLabel;
        /// <summary>
        /// When set, a volume without a letter is mounted on the next free drive letter instead of
        /// a folder, MountInstallVolume skips creating a folder, and ExecuteInstall leaves the
        /// letter mounted afterwards.
        /// </summary>
        private bool        m_AssignDriveLetter;
        /// <summary>
        /// Selects removable drives and the USB disk path; when clear, only fixed drives and disk 0
        /// are considered.
        /// </summary>
        private bool        m_UsbInstall;
        /// <summary>
        /// Volume name path of the found volume, from Win32_Volume DeviceID or
        /// FindFirstVolume/FindNextVolume; null until a labeled volume is found and never set on
        /// the ESP path, and MountInstallVolume refuses to mount while it is null.
        /// </summary>
        private string      m_InstallPathVolGuid;
        /// <summary>
        /// True when the found volume already has a drive letter, so ExecuteInstall copies straight
        /// to HPTOOLSVOLPATH without mounting anything.
        /// </summary>
        private bool        m_DriveLetterAssigned;
        /// <summary>
        /// Suppresses every message box; both display methods then return DialogResult.Yes, which
        /// also answers the shrink prompt with yes.
        /// </summary>
        private bool        m_SilentMode;
        /// <summary>
        /// Set only by Find_Vista and left false on the XP path; when true CreateInstallPartition
        /// skips the four-partition limit and FindMainNtfsPartition looks for GPT type names.
        /// </summary>
        private bool        m_GptDiskDetected;
        /// <summary>
        /// Allows the ESP to be the target when disk 0 is GPT and the install is not to USB.
        /// </summary>
        private bool        m_EnableEspInstall;
        /// <summary>
        /// Chooses which folders are created and which file lists are copied; InstallMode_None
        /// makes InstallFiles return success without copying.
        /// </summary>
        private InstallMode m_InstallMode;

        /// <summary>
        /// Size of the partition to create, in bytes; divided by 0x100000 wherever diskpart needs
        /// megabytes.
        /// </summary>
        private ulong    m_PartitionSize;
        /// <summary>
        /// Zero-based WMI Index of the "GPT: System" partition on disk 0, or uint.MaxValue when
        /// none was found or the GPT scan never ran.
        /// </summary>
        private uint     m_EspPartitionIndex;

        /// <summary>
        /// Log writer; null when the log folder or file could not be created, in which case every
        /// log call does nothing.
        /// </summary>
        private StreamWriter    m_LogFileHandle;


        /* functions that are not currently implemented in the C# framework
         * must be called using pinvoke
         */
        [DllImport("kernel32.dll", EntryPoint = "SetVolumeMountPoint", SetLastError = true)]
        internal static extern bool SetVolumeMountPoint(
            String lpszVolumeMountPoint,
            String lpszVolumeName);

        [DllImport("kernel32.dll", EntryPoint = "DeleteVolumeMountPoint", SetLastError = true)]
        internal static extern bool DeleteVolumeMountPoint(
            String lpszVolumeMountPoint);

        [DllImport("kernel32.dll", EntryPoint = "GetLastError", SetLastError = true)]
        internal static extern UInt32 GetLastError();

        /// <summary>
        /// Writes the first volume name path into the builder and returns a search handle that
        /// FindNextVolume advances and FindVolumeClose releases.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FindFirstVolume", SetLastError = true)]
        internal static extern IntPtr FindFirstVolume(
            StringBuilder lpszVolumeName,
            UInt32 BufferLength);

        [DllImport("kernel32.dll", EntryPoint = "FindNextVolume", SetLastError = true)]
        internal static extern bool FindNextVolume(
            IntPtr FindVolumeHandle,
            StringBuilder lpszVolumeName,
            UInt32 BufferLength);

        [DllImport("kernel32.dll", EntryPoint = "FindVolumeClose", SetLastError = true)]
        internal static extern bool FindVolumeClose(IntPtr FindVolumeHandle);

        /// <summary>
        /// Returns nonzero on success and fills the label and file-system name builders; callers
        /// pass IntPtr.Zero for the outputs they do not need.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation", SetLastError = true)]
        internal static extern Int32 GetVolumeInformation(
            [MarshalAs(UnmanagedType.LPStr)]
            String lpRootPathName,
            StringBuilder lpVolumeNameBuffer,
            Int32 nVolumeNameSize,
            IntPtr lpVolumeSerialNumber,
            IntPtr lpMaximumComponentLength,
            IntPtr lpFileSystemFlags,
            StringBuilder lpFileSystemNameBuffer,
            Int32 nFileSystemNameSize);

        [DllImport("kernel32.dll", EntryPoint = "GetVolumePathNamesForVolumeNameW", SetLastError = true)]
        internal static extern bool GetVolumePathNamesForVolumeNameW(
            [MarshalAs(UnmanagedType.LPWStr)]
            String lpszVolumeName,
            [MarshalAs(UnmanagedType.LPWStr)]
            String lpszVolumePathNames,
            uint BufferLength,
            ref uint ReturnedLength);

        /// <summary>
        /// The returned numbers line up with System.IO.DriveType, so results compare directly with
        /// DriveType.Removable and DriveType.Fixed.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetDriveType")]
        internal static extern DriveType GetDriveType(
            [MarshalAs(UnmanagedType.LPStr)] String lpRootPathName);

        /// <summary>
        /// Returns false when the label cannot be written; CreateUsbInstallPartition then moves on
        /// to the next volume.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetVolumeLabel", SetLastError = true)]
        internal static extern bool SetVolumeLabel(
            String lpRootPathName,
            String lpVolumeName);

        [DllImport("kernel32.dll", EntryPoint = "GetLogicalDrives", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern Int32 GetLogicalDrives();


        
        //
        //  Constructor
        //

        public InstallPath(string VolumeLabel, bool AssignDriveLetter, bool UsbInstall, bool SilentMode, 
                           InstallMode InstallOption, ulong PartitionSize, bool EnableEspInstall)
        {
           // save input arguments
            m_VolumeLabel = VolumeLabel;
            m_AssignDriveLetter = AssignDriveLetter;
            m_UsbInstall = UsbInstall;
            m_SilentMode = SilentMode;
            // The state fields start as nothing found: no drive letter, no volume name, no GPT
            // disk, and uint.MaxValue as the no-ESP marker that ExecuteInstall and Find_Vista test
            // for.
            m_DriveLetterAssigned = false;
            m_InstallPathVolGuid = null;
            m_InstallMode = InstallOption;
            m_PartitionSize = PartitionSize;
            m_GptDiskDetected = false;
            m_EnableEspInstall = EnableEspInstall;
            m_EspPartitionIndex = uint.MaxValue;

            try
            {
                // The log sits in the same folder the files are copied from and the diskpart
                // scripts are written to; any failure to create it leaves logging off instead of
                // stopping the install.
                Directory.CreateDirectory(@"c:\windows\MellaDor");
                // The writer is opened without append, so each run replaces the previous log.
                m_LogFileHandle = new StreamWriter(@"c:\windows\MellaDor\Installer.log");
            }
            catch
            {
                m_LogFileHandle = null;
            }

            LogFileMessage("Installer " + Assembly.GetEntryAssembly().GetName().Version);
            //determine which partition size to use

            if (PartitionSize != 0)
            {
 
                m_PartitionSize = PartitionSize;
            }
            else
            {
                // A zero argument means the size comes from the BIOS configuration value; this
                // call also writes the chosen size to the registry as a side effect of
                // construction.
                m_PartitionSize = GetHPTOOLSPartitionSize();   
            }
            LogFileMessage("Using HP_TOOLS Size " + m_PartitionSize.ToString());
        }




        //
        //  Log File Message Utility
        //

        public void LogFileMessage(string MessageString)
        {
            // Each line is flushed at once so the log is complete up to the last step even if the
            // process ends abruptly.
            if (m_LogFileHandle != null)
            {
                m_LogFileHandle.WriteLine(MessageString);
                m_LogFileHandle.Flush();
            }
        }





        /// <summary>
        /// Reads the BIOS "System Configuration ID" value over WMI, falling back to "PCID", and
        /// returns the first value that is non-empty and does not start with a space. WMI errors, a
        /// missing namespace and null values are swallowed by the empty catch blocks, so every
        /// failure ends at the false return with an empty string. The out parameter is assigned on
        /// every path that returns, as C# requires.
        /// </summary>
        public bool GetPCIDString(out string szPCID)
        {
            // configuration Codes
            // Configuration ID
            // PCID
            // System Configuration ID

            string query = "SELECT Value FROM HP_BIOSSetting WHERE Name = 'System Configuration ID'";
            string query2 = "SELECT Value FROM HP_BIOSSetting WHERE Name = 'PCID'";

            try
            {

                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\hp\\instrumentedbios", query);
                foreach (ManagementObject mo in searcher.Get())
                {
                    szPCID = (string)mo["Value"];

                    // A null value passes the first test and throws at the index, which the catch
                    // turns into a move to the next query; a blank or space-led value is only
                    // logged and the loop goes on to the next result.
                    if (szPCID != "" && szPCID[0] != ' ')
                    {
                        LogFileMessage("WMI Returned System Configuration ID value '" + szPCID + "'");
                        return true;
                    }
                    LogFileMessage("WMI System Configuration ID value is NULL or blank");
                }
            }
            catch
            {

            }

            // Reached when the first query returned nothing usable or threw.
            LogFileMessage("WMI System Configuration ID value not found, looking for PCID value");
            try
            {

                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\hp\\instrumentedbios", query2);
                foreach (ManagementObject mo in searcher.Get())
                {
                    szPCID = (string)mo["Value"];

                    if (szPCID != "" && szPCID[0] != ' ')
                    {
                        LogFileMessage("WMI Returned PCID value '" + szPCID + "'");
                        return true;
                    }
                    LogFileMessage("WMI System PCID value is NULL or blank");
                }
            }
            catch
            {

            }
            // no SCID, PCID Value found, use default paritition size

            LogFileMessage("WMI SCID, PCID value not found");
            szPCID = string.Empty;
            return false;
        }


        






        /// <summary>
        /// Derives the partition size in bytes from the ID string: the first four hex digits are a
        /// version, and for the accepted versions the low nibble of characters 6 and 7 indexes
        /// HPToolsSizeTable. Any other version, an index above 3, a short or non-hex string, or no
        /// ID at all leaves the default, which equals entry 1 of the table. The result is stored in
        /// the registry in megabytes before it is returned.
        /// </summary>
        public ulong GetHPTOOLSPartitionSize()
        {
            string pcid;

            // Only entries 0 to 3 are reachable, because larger indices keep the default, so the
            // trailing zero is never returned.
            ulong[] HPToolsSizeTable = new ulong[] { 0x0006400000, 0x0080000000, 0x0140000000, 0x0280000000, 0x0 };
            ulong RetVal = 0x0080000000;            // 2GB

            ushort PCIDVersion;
            uint HPToolsSizeIndex;


            if (GetPCIDString(out pcid))
            {
                try
                {
                    PCIDVersion = Convert.ToUInt16(pcid.Substring(0, 4), 16);


                    // Only the high byte is compared, so any version from 0xA000 to 0xA1FF is
                    // accepted; an ID starting "B000" goes to the else branch and keeps the
                    // default.
                    if ((PCIDVersion & 0xFF00) == 0xA000 || (PCIDVersion & 0xFF00) == 0xA100)       // supported PCID versions
                    {
                        // Example: "A1001202" gives characters 6 and 7 "02", 0x02 & 0x0F = 2, and
                        // HPToolsSizeTable[2] is returned; "A1001234" gives 0x34 & 0x0F = 4, which
                        // is above 3, so the default stays.
                        HPToolsSizeIndex = Convert.ToUInt32(pcid.Substring(6, 2), 16) & 0x0F;
                        LogFileMessage("PCID HPToolsSizeValue: " + HPToolsSizeIndex.ToString());
                        if (HPToolsSizeIndex > 0x03)
                        {
                            LogFileMessage("Unknown HPTools Size Value, using default.");
                        }
                        else
                        {
                            RetVal = HPToolsSizeTable[HPToolsSizeIndex];
                        }
                    }
                    else
                    {
                        LogFileMessage("Unknown PCID Version -- Create default HP_TOOLS partition size.");
                    }
                }
                catch
                {
                    // Also reached when the ID is shorter than eight characters or holds non-hex
                    // digits, since Substring and Convert throw; RetVal keeps the default.
                    LogFileMessage("Unable to process SCID/PCID Value");
                }
            }


            // write the HPTOOLSSIZE to the registry for hpDrvMntSvc

            RegistryKey rootKey = Registry.LocalMachine.CreateSubKey(@"Software\Policies\MellaDor\hpDrvMntSvc");

            if (rootKey != null)
            {
                // Example: the default 0x0080000000 bytes divided by 1048576 stores 2048. The
                // value is written even when the default was used.
                rootKey.SetValue("HpToolsSize", RetVal / 1048576, RegistryValueKind.DWord);
            }

            return RetVal;
         

        }



        //
        //  Start of Code for Finding Install Partition
        //

        public bool FindInstallPartition()
        {

            LogFileMessage("Searching for " + m_VolumeLabel + " partitions. ");


            // Major version above 5 uses the WMI Win32_Volume search with GPT detection; earlier
            // systems walk the volumes through kernel32 and never set the GPT flag or the ESP
            // index.
            if (System.Environment.OSVersion.Version.Major > 5)
            {
                return Find_Vista();
            }
            else
            {
                return Find_XP();
            }


        }


        /* This partition locator is capable of detecting an ESP partition
         * on a GPT disk and a volume carrying the install label.
         * 
         * EFI partitions are searched for (and used) first.
         * 
         */
       private bool Find_Vista()
        {

            /* Searches for GPT disk type with ESP partition.
             * If an ESP partition is available for a hard drive install,
             * it is used. Otherwise the volumes are searched by label.
             */
            m_GptDiskDetected = DetectGPTPartitions(out m_EspPartitionIndex);
      
            // All four conditions must hold: a hard-drive install, a GPT disk 0, ESP use enabled
            // and an ESP found. This return leaves m_InstallPathVolGuid null, because
            // ExecuteInstall mounts the ESP with mountvol instead of by volume name.
            if (!(m_UsbInstall) && m_GptDiskDetected
                && m_EnableEspInstall && (m_EspPartitionIndex != UInt32.MaxValue))
            {

                LogFileMessage("ESP Partition Available.");
                // A marker value only: ExecuteInstall's ESP branch picks its own drive letter and
                // does not read HPTOOLSVOLPATH.
                HPTOOLSVOLPATH = @"\ESP_tempmount\";
                m_DriveLetterAssigned = false;
                return true;

 
            }


            /* if we get here, no usable ESP was found so go look for
             * a volume with the install label.
             * 
             */
            string label = null;
            string driveLetter = null;

            // Any WMI or conversion exception inside the loop ends the search with false after a
            // message box, which silent mode suppresses.
            try
            {
                // Create management object searcher to look through all volumes
                ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher
                    ("Select * from Win32_Volume");

                ManagementObjectCollection collection = searcher.Get();

                // The first volume that matches both label and drive type wins; later volumes with
                // the same label are never examined.
                foreach (ManagementObject obj in collection)
                {

                    PropertyDataCollection objProperties = obj.Properties;


                    if (objProperties["Label"].Value != null)
                    {
                        LogFileMessage("Partition: " + objProperties["Label"].Value.ToString());
                    }


                    // Label and DriveLetter are null for volumes without them; DriveLetter reads
                    // like "E:" with no trailing backslash.
                    label =
                        (objProperties["Label"].Value == null) ? null :
                        objProperties["Label"].Value.ToString();

                    driveLetter =
                        (objProperties["DriveLetter"].Value == null) ? null :
                        objProperties["DriveLetter"].Value.ToString();


                    // Check that volume label is in the collection
                    if (label != null && label.Equals(m_VolumeLabel, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // For the volume we are looking for, make sure it is
                        // in the correct locations.
                        // i.e. USB Flash storage device or non removable media

                        // USB -- Removable Media
                        if (m_UsbInstall && (DriveType)Convert.ToInt32(objProperties["DriveType"].Value) == DriveType.Removable)
                        {

                            // The USB and fixed branches act the same and differ only in the drive
                            // type they accept, so a labeled volume of the wrong type is skipped
                            // and the loop continues.
                            if (driveLetter == null)
                            {
                                // Example: label "TOOLS" gives "\TOOLS_tempmount\", a path with no
                                // drive; ExecuteInstall puts the system drive in front of it and
                                // mounts the volume on that folder.
                                HPTOOLSVOLPATH = "\\" + m_VolumeLabel + "_tempmount\\";
                                LogFileMessage("Partition: " + objProperties["Label"].Value.ToString() + " - no Drive Letter");
                                // DeviceID is the volume name path that SetVolumeMountPoint takes
                                // in MountInstallVolume.
                                m_InstallPathVolGuid = obj.Properties["DeviceID"].Value.ToString();
                                m_DriveLetterAssigned = false;
                                return true;
                            }
                            else if (driveLetter != null)
                            {
                                // Example: DriveLetter "E:" gives "E:\", which ExecuteInstall uses
                                // as it is.
                                HPTOOLSVOLPATH = driveLetter + "\\";
                                LogFileMessage("Partition: " + objProperties["Label"].Value.ToString() + " - Drive Letter");
                                m_InstallPathVolGuid = obj.Properties["DeviceID"].Value.ToString();

                                m_DriveLetterAssigned = true;
                                return true;
                            }




                        }
                        // DriveType.Fixed (Non Removable Media)
                        else if (!m_UsbInstall && (DriveType)Convert.ToInt32(objProperties["DriveType"].Value) == DriveType.Fixed)
                        {

                            if (driveLetter == null)
                            {
                                HPTOOLSVOLPATH = "\\" + m_VolumeLabel + "_tempmount\\";
                                LogFileMessage("Partition: " + objProperties["Label"].Value.ToString() + " - no Drive Letter");
                                m_InstallPathVolGuid = obj.Properties["DeviceID"].Value.ToString();
                                m_DriveLetterAssigned = false;
                                return true;
                            }
                            else if (driveLetter != null)
                            {
                                HPTOOLSVOLPATH = driveLetter + "\\";
                                LogFileMessage("Partition: " + objProperties["Label"].Value.ToString() + " - Drive Letter");
                                m_InstallPathVolGuid = obj.Properties["DeviceID"].Value.ToString();

                                m_DriveLetterAssigned = true;
                                return true;
                            }
                            
                        }
                    }                        
                }
            }
            catch (Exception e)
            {
                MessageDisplay("Exception: " + e.Message, MessageBoxButtons.OK);
                return false;
            }
            // No volume carried the label together with the required drive type.
            return false;

        }
       

        /* This partition locator is used before Vista, where WMI has no
         * Win32_Volume: the volumes are walked with the kernel32 calls
         * and searched by label, as Find_Vista does.
         */
        private bool Find_XP()
        {
            // Buffer sizes are in characters; VolName is overwritten on each step by
            // FindFirstVolume and FindNextVolume, and the same builder feeds every kernel32 call
            // in the loop.
            int VolNameSize = 1024;
            int NameLength = 64;
            uint ReturnedLength = 0;

            StringBuilder VolName = new StringBuilder(VolNameSize, VolNameSize);
            StringBuilder VolLabel = new StringBuilder(NameLength, NameLength);
            StringBuilder VolFileSys = new StringBuilder(NameLength, NameLength);
            IntPtr FindHandle;

            // No volumes, or the search could not start: nothing is found and there is no handle
            // to close.
            if ((FindHandle = FindFirstVolume(VolName, (UInt32)VolNameSize)).ToInt32() == INVALID_HANDLE_VALUE)
            {
                return false;
            }

            // The three tests are joined by &&, so an unreadable volume is skipped before its
            // label is compared, and a matching label still needs drive type Removable for USB
            // installs or Fixed otherwise.
            do
            {
                // USB -- Removable Media, otherwise Non Removable Media
                if (GetVolumeInformation(VolName.ToString(), VolLabel, NameLength, IntPtr.Zero, IntPtr.Zero,
                        IntPtr.Zero, VolFileSys, NameLength) != 0
                    && VolLabel.ToString().Equals(m_VolumeLabel, StringComparison.CurrentCultureIgnoreCase)
                    && GetDriveType(VolName.ToString()) == (m_UsbInstall ? DriveType.Removable : DriveType.Fixed))
                {
                    // the path names come back in the string, each ended by a null; a drive letter reads "X:\"
                    string PathNames = new string('\0', VolNameSize);
                    GetVolumePathNamesForVolumeNameW(VolName.ToString(), PathNames, (uint)VolNameSize, ref ReturnedLength);
                    // Only the first path is kept; with no paths at all IndexOf finds the leading
                    // null at 0 and the result is empty, which counts as no drive letter.
                    string driveLetter = PathNames.Substring(0, PathNames.IndexOf('\0'));

                    // Example: "E:\" has length 3 and ends in ":\", so it counts as a drive
                    // letter; a folder mount such as "C:\mnt\" is longer, is treated as no letter,
                    // and sends the install through a temporary folder mount.
                    m_DriveLetterAssigned = (driveLetter.Length == 3 && driveLetter.EndsWith(@":\"));
                    HPTOOLSVOLPATH = m_DriveLetterAssigned ? driveLetter : "\\" + m_VolumeLabel + "_tempmount\\";
                    // The volume name path plays the same role as DeviceID in Find_Vista.
                    m_InstallPathVolGuid = VolName.ToString();
                    LogFileMessage("Partition: " + VolLabel.ToString() + (m_DriveLetterAssigned ? " - Drive Letter" : " - no Drive Letter"));

                    // The search handle is closed on both the found exit and the not-found exit.
                    FindVolumeClose(FindHandle);
                    return true;
                }
            } while (FindNextVolume(FindHandle, VolName, (UInt32)VolNameSize));

            FindVolumeClose(FindHandle);
            return false;
        }


       // check to see if drive, 0 contains GPT Type partition table
       private bool DetectGPTPartitions(out uint EspPartitionIndex)
       {
            // Only disk 0 is examined. Any partition whose WMI Type contains "GPT:" marks the disk
            // GPT, and the index of the last "GPT: System" partition seen goes out through
            // EspPartitionIndex, which stays uint.MaxValue when there is none. An MBR disk returns
            // false with the index still uint.MaxValue.
            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher
                ("Select * from Win32_DiskPartition Where DiskIndex=0");

            ManagementObjectCollection collection = searcher.Get();
            bool GPTDiskDetected = false;

            string PartType;
            uint Disk0PartitionIndex;
            EspPartitionIndex = uint.MaxValue;

            foreach (ManagementObject obj in collection)
            {
                PropertyDataCollection objProperties = obj.Properties;
                PartType =  objProperties["Type"].Value.ToString();
                Disk0PartitionIndex = Convert.ToUInt32(objProperties["Index"].Value);
                // The logged number is Index + 1, a one-based count for whoever reads the log.
                LogFileMessage("DetectGPTPartitions: Partition " + Convert.ToString(Disk0PartitionIndex + 1) + " is Type " + PartType);


                if (PartType.Contains("GPT:"))
                {
                    LogFileMessage("DetectGPTPartitions: Found GPT Partition.");
                    GPTDiskDetected = true;
                }

                /* look for ESP partition -- It will be labeled 'GPT: System' partition */
                if (PartType.Contains("GPT: System"))
                {
                    EspPartitionIndex = Disk0PartitionIndex;
                    LogFileMessage("DetectGPTPartitions: Found GPT System Partition at Index " +
                        Convert.ToString(Disk0PartitionIndex));
                }
            }

            if (GPTDiskDetected != true)
            {
                LogFileMessage("DetectGPTPartitions: No GPT Partitions found.");
            }


            return GPTDiskDetected;
       }







       /// <summary>
       /// USB installs go to CreateUsbInstallPartition. For disk 0 it reads the partition count and
       /// size, refuses an MBR disk that already has four partitions, looks for a free gap of
       /// m_PartitionSize bytes, and when none exists asks the user, shrinks the largest data
       /// partition and looks again before running diskpart. It relies on m_GptDiskDetected, which
       /// only Find_Vista sets, and it sets none of the finder's fields, so the new volume must be
       /// found again before ExecuteInstall can use it.
       /// </summary>
       public bool CreateInstallPartition()
        {
            ulong DiskSize = 0;
            uint NumberOfPartitions;
            ulong PartitionOffset = 0;

            if (m_UsbInstall)
            {
                return CreateUsbInstallPartition();
            }


            // Create management object searcher to look through all
            // instances of Win32_DiskDrive - We only look at Index=0
            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher
                ("Select * from Win32_DiskDrive Where Index=0");

            ManagementObjectCollection collection = searcher.Get();

            // Index=0 matches at most one drive, so DiskSize ends up as disk 0's size; with no
            // such drive it stays 0 and no gap can be found.
            foreach (ManagementObject obj in collection)
            {
                // Get the total size of the disk (in bytes)
                PropertyDataCollection objProperties = obj.Properties;

                NumberOfPartitions = Convert.ToUInt32(objProperties["Partitions"].Value);
                LogFileMessage("CreateInstallVolume(): Partition Count " + Convert.ToString(NumberOfPartitions));

                // An MBR table holds at most four primary partitions and the new one is created as
                // primary; GPT disks skip this test.
                if (!m_GptDiskDetected && NumberOfPartitions >= 4)
                {
                    LocalizedMessageDisplay("strPartitionCountError", MessageBoxButtons.OK);
                    LogFileMessage("Main Drive already has four partitions. Creating " + m_VolumeLabel + " Partitions is not possible");
                    return false;
                }

                DiskSize = Convert.ToUInt64(objProperties["Size"].Value);
            }


            // Search unused disk space for a usable section to hold the install partition

            PartitionOffset = GetCreatePartitionOffset(DiskSize);

            // Zero is GetCreatePartitionOffset's not-found value.
            if (PartitionOffset == 0)
            {
                // If we didn't find a trailing area of the disk that will work to complete
                // contain the Tools partition, try to shrink the main NTFS partition.

                if (System.Environment.OSVersion.Version.Major < 6)
                {
                    // Before Vista the shrink step is not offered, so the install stops here.
                    LocalizedMessageDisplay("strSpaceErrorXP", MessageBoxButtons.OK);
                    LogFileMessage("No space available for creating " + m_VolumeLabel + " partition.");
                    return false;
                }

                // In silent mode this returns Yes, so the shrink runs without asking; if the
                // message resource cannot be read it returns No and the install stops.
                DialogResult response = LocalizedMessageDisplay("strSpaceError", MessageBoxButtons.YesNo);

                if (response == DialogResult.No)
                {
                    return false;
                }

                // Shrink the main NTFS partition (C:) by enough to hold the install partition
                if (!ShrinkMainPartition())
                {
                    return false;
                }

                // Searched again because the shrink frees space after the shrunk partition; still
                // nothing means that space was not large enough.
                PartitionOffset = GetCreatePartitionOffset(DiskSize);
                if (PartitionOffset == 0)
                {
                    return false;
                }
            }


            if (!CreateDrivePartition(0, PartitionOffset))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Picks the first disk whose WMI InterfaceType is "USB". A disk with no partitions gets a
        /// new FAT32 partition through CreateDrivePartition; otherwise the volumes are walked and
        /// the first removable FAT or FAT32 volume that accepts the new label becomes the install
        /// volume, without formatting. Returns false when no USB disk exists or no volume could be
        /// relabeled.
        /// </summary>
        public bool CreateUsbInstallPartition()
        {
            int UsbDriveIndex = -1;
            int UsbDrivePartitionCount = -1;

            // Create management object searcher to look through all
            // instances of Win32_DiskDrive
            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher
                ("Select * from Win32_DiskDrive");

            ManagementObjectCollection collection = searcher.Get();

            foreach (ManagementObject mgmtObject in collection)
            {
                // check for USB Device
                PropertyDataCollection objProperties = mgmtObject.Properties;

                String interfaceType = objProperties["InterfaceType"].Value.ToString();
                if (interfaceType.Equals("USB"))
                {
                    UsbDriveIndex = Convert.ToInt32(objProperties["Index"].Value);
                    UsbDrivePartitionCount = Convert.ToInt32(objProperties["Partitions"].Value);
                    break;
                }
            }

            if (UsbDriveIndex == -1)
            {
                LocalizedMessageDisplay("strNoUSBDrive", MessageBoxButtons.OK);
                return false;
            }


            // Only an unpartitioned USB disk is partitioned; a disk that already has partitions is
            // reused as it is.
            if (UsbDrivePartitionCount == 0)
            {
                if (CreateDrivePartition((uint)UsbDriveIndex, 0x100000))
                {
                    return true;
                }
                return false;
            }

            int VolNameSize;
            int VolFileSysSize;
            int NameLength;
            
            // allocate buffers
            VolNameSize = 1024;
            VolFileSysSize = 64;
            NameLength = 64;

            StringBuilder VolName = new StringBuilder(VolNameSize,VolNameSize);
            StringBuilder VolLabel = new StringBuilder(VolFileSysSize, VolFileSysSize); // Vol Name, FS name
            StringBuilder VolFileSys = new StringBuilder(NameLength, NameLength);

                    
            IntPtr FindHandle;
            DriveType  VolType;


            if ((FindHandle = FindFirstVolume(VolName, (UInt32)VolNameSize)).ToInt32() != INVALID_HANDLE_VALUE)
            {
                do
                {
                    // check next volume to see if its uninitialized.
                    if (GetVolumeInformation(VolName.ToString(), VolLabel, 
                        VolFileSysSize, IntPtr.Zero, IntPtr.Zero,
                        IntPtr.Zero, VolFileSys, NameLength) != 0)
                    {

                        VolType = GetDriveType(VolName.ToString());

                        // The file-system name is compared exactly, so "FAT" and "FAT32" qualify
                        // while names such as "exFAT" or "NTFS" do not.
                        if ((VolFileSys.ToString() == "FAT" ||
                            VolFileSys.ToString() == "FAT32") &&
                            (VolType == DriveType.Removable))
                        {

                            // Relabeling is the whole setup for an already formatted USB volume; a
                            // later search by label can then find it.
                            if (SetVolumeLabel(VolName.ToString(), m_VolumeLabel))
                            {
                                return true;
                            }
                        }
                    }
                } while (FindNextVolume(FindHandle, VolName, (UInt32)VolNameSize));
                FindVolumeClose(FindHandle);
            }
            return false;
        }

        /// <summary>
        /// Walks disk 0's partitions and measures the gap between the end of the previous partition
        /// and the start of the next. It returns the previous end before the first gap of at least
        /// m_PartitionSize bytes; failing that, it checks the space after the last partition. Zero
        /// means nothing fitted. The walk relies on WMI listing the partitions in ascending
        /// StartingOffset order.
        /// </summary>
        private ulong GetCreatePartitionOffset(ulong DiskSize)
        {
            // Create management object searcher to look through all
            // partitions of Disk 0
            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher
                ("Select * from Win32_DiskPartition Where DiskIndex=0");

            ManagementObjectCollection collection = searcher.Get();

            ulong PreviousEndOffset = 0;
            ulong PartitionOffset = 0;

            // we need to find a suitable area on the disk to
            // create the partition.  Wierdly,  you can only create partitions
            // in specific areas, and windows does not demonstrate this.  If
            // you want to create a partition in the disk, it has to be right after
            // a partition.  It can't be at the beginning of a 'free' (non-partitioned)
            // area. As per report / forum research, this seems to come from a bug
            // fix in the MS Kernel. KB: 919446 KISS.


            foreach (ManagementObject obj in collection)
            {
               // Get the offset and size of the partition (in bytes)
                PropertyDataCollection objProperties = obj.Properties;

                ulong thisOffset = Convert.ToUInt64(objProperties["StartingOffset"].Value);
                ulong thisSize = Convert.ToUInt64(objProperties["Size"].Value);

                // Example in GB with m_PartitionSize 2: partition A starts at 0.001 and is 100
                // long, B starts at 300; for A the gap 0.001 is too small and PreviousEndOffset
                // becomes 100.001, for B the gap 199.999 fits, so 100.001 is returned.
                if ((thisOffset - PreviousEndOffset) >= m_PartitionSize)
                {
                    PartitionOffset = PreviousEndOffset;
                    break;
                }
                PreviousEndOffset = thisOffset + thisSize;
            }


            // Reached when no inner gap fitted: on a 500 GB disk whose last partition ends at
            // 400.001, the trailing 99.999 holds 2 and 400.001 is returned. The first test keeps
            // the unsigned subtraction from wrapping when the partitions end at or past DiskSize.
            if ((PartitionOffset == 0) && (PreviousEndOffset < DiskSize) && ((DiskSize - PreviousEndOffset) >= m_PartitionSize))
            {
                PartitionOffset = PreviousEndOffset;
            }

            return PartitionOffset;
        }

        /// <summary>
        /// Writes a diskpart script under a random GUID file name in the installer folder, runs
        /// diskpart /s on it and waits, treating any nonzero exit code as failure. From Vista on,
        /// one script creates a primary partition of m_PartitionSize in megabytes and quick-formats
        /// it FAT32 with the label. Earlier systems create the partition mounted on a temporary
        /// folder, run format on that folder, then remove the mount with a second script and delete
        /// the folder.
        /// </summary>
        private bool CreateDrivePartition(uint DiskIndex, ulong Offset)
        {
            string ScriptFileName;
            string MountPointString;
            ulong PartitionSizeInMB;


            ScriptFileName = Guid.NewGuid().ToString() + ".tmp";

            MountPointString = @"c:\windows\MellaDor\" + Guid.NewGuid().ToString();
            // Example: 0x0080000000 / 0x0100000 = 2048, written as "size=2048"; any remainder
            // below a megabyte is dropped.
            PartitionSizeInMB = m_PartitionSize / 0x0100000;

            // KB: 919446
            if (System.Environment.OSVersion.Version.Major > 5)
            {
                // keep the label from breaking out of the quoted script argument
                string safeLabel = (m_VolumeLabel ?? string.Empty).Replace("\"", "").Replace("\r", "").Replace("\n", "");

                // The script file lives next to the log and is deleted only after diskpart reports
                // success.
                StreamWriter sw = new StreamWriter(@"c:\windows\MellaDor\" + ScriptFileName);
                sw.WriteLine("Select disk " + DiskIndex.ToString());
                sw.WriteLine("Create partition primary size=" + PartitionSizeInMB.ToString());
                sw.WriteLine("Format FS=FAT32 LABEL=\"" + safeLabel + "\" QUICK");
                sw.WriteLine("exit");
                sw.Close();

                Process diskpartProc = new Process();
                diskpartProc.EnableRaisingEvents = false;
                diskpartProc.StartInfo.FileName = "diskpart";
                diskpartProc.StartInfo.Arguments = @"/s c:\windows\MellaDor\" + ScriptFileName;
                diskpartProc.Start();
                // ExitCode is only available once the process has exited, so each run is waited on
                // before its result is checked.
                diskpartProc.WaitForExit();

                LogFileMessage("Diskpart (create) returned " + Convert.ToString(diskpartProc.ExitCode));

                if (0 != diskpartProc.ExitCode)
                {
                    return false;
                }
                File.Delete(@"c:\windows\MellaDor\" + ScriptFileName);
            }
            else
            {
                // The mount folder has to exist before diskpart assigns the new partition to it;
                // the GUID name keeps it apart from folders of earlier runs.
                Directory.CreateDirectory(MountPointString);

                StreamWriter sw = new StreamWriter(@"c:\windows\MellaDor\" + ScriptFileName);
                sw.WriteLine("Select disk " + DiskIndex.ToString());
                sw.WriteLine("Create partition primary size=" + PartitionSizeInMB.ToString());
                sw.WriteLine("Assign mount=" + MountPointString);
                sw.WriteLine("exit");
                sw.Close();

                Process diskpartProc = new Process();
                diskpartProc.EnableRaisingEvents = false;
                diskpartProc.StartInfo.FileName = "diskpart";
                diskpartProc.StartInfo.Arguments = @"/s c:\windows\MellaDor\" + ScriptFileName;
                diskpartProc.Start();
                diskpartProc.WaitForExit();

                LogFileMessage("Diskpart (create) returned " + Convert.ToString(diskpartProc.ExitCode));

                if (0 != diskpartProc.ExitCode)
                {
                    return false;
                }
                File.Delete(@"c:\windows\MellaDor\" + ScriptFileName);

                Process formatProc = new Process();
                formatProc.EnableRaisingEvents = false;
                formatProc.StartInfo.FileName = "format";
                // The format runs on the folder mount, since the new partition has no drive letter
                // on this path.
                formatProc.StartInfo.Arguments = MountPointString + @" /FS:FAT32 /V:HP_TOOLS/y";
                formatProc.Start();
                formatProc.WaitForExit();

                LogFileMessage("Format returned " + Convert.ToString(formatProc.ExitCode));

                if (0 != formatProc.ExitCode)
                {
                    return false;
                }

                // The same script file name is reused for the unmount script; the earlier file was
                // deleted above, so this one is created fresh.
                StreamWriter  sw2 = new StreamWriter(@"c:\windows\MellaDor\" + ScriptFileName);
                sw2.WriteLine("Select disk " + DiskIndex.ToString());

                sw2.WriteLine("Select volume=" + MountPointString);
                sw2.WriteLine("Remove mount=" + MountPointString);
                sw2.WriteLine("exit");
                sw2.Close();

                Process diskpartProc2 = new Process();
                diskpartProc2.EnableRaisingEvents = false;
                diskpartProc2.StartInfo.FileName = "diskpart";
                diskpartProc2.StartInfo.Arguments = @"/s c:\windows\MellaDor\" + ScriptFileName;
                diskpartProc2.Start();
                diskpartProc2.WaitForExit();

                LogFileMessage("Diskpart (remove) returned " + Convert.ToString(diskpartProc2.ExitCode));

                if (0 != diskpartProc2.ExitCode)
                {
                    return false;
                }

                File.Delete(@"c:\windows\MellaDor\" + ScriptFileName);
                // Once the mount is removed the folder is empty and Directory.Delete can drop it.
                Directory.Delete(MountPointString);
            }

            return true;
        }


        /// <summary>
        /// Shrinks the largest data partition of disk 0 through a diskpart script. Desired and
        /// minimum are equal, so diskpart either frees exactly that amount or fails, and a failure
        /// returns false. It returns false at once when FindMainNtfsPartition finds no candidate.
        /// </summary>
        private bool ShrinkMainPartition()
        {
            string ScriptFileName;

            // Get number on main NTFS partition on Disk0
            int MainNtfsPartition = FindMainNtfsPartition();
            if (MainNtfsPartition == -1)
            {
                return false;
            }

            // Create and execute diskpart script to shrink main NTFS partition
            ScriptFileName = Guid.NewGuid().ToString() + ".tmp";

            // calculate the subtraction of the HP_TOOLS partition size (in B) from the 
            // size of the current main NTFS partition. 8MB has been added to the size
            // of the desired parition so that after the partition is shrunk, there will
            // be enough space on the disk to partition and format the HP_TOOLS disk.

            ulong TotalPartitionSizeInMB = (m_PartitionSize / 0x0100000) + 8;
            StreamWriter sw = new StreamWriter(@"c:\windows\MellaDor\" + ScriptFileName);
            sw.WriteLine("Select disk 0");
            // MainNtfsPartition is already one-based, as "select partition" expects.
            sw.WriteLine("Select partition " + MainNtfsPartition.ToString());
            // Example: a 2048 MB partition plus the 8 MB margin gives "Shrink desired=2056
            // minimum=2056".
            sw.WriteLine("Shrink desired=" + TotalPartitionSizeInMB.ToString() +
                " minimum=" + TotalPartitionSizeInMB.ToString());
            sw.WriteLine("exit");
            sw.Close();

            Process diskpartProc = new Process();
            diskpartProc.EnableRaisingEvents = false;
            diskpartProc.StartInfo.FileName = "diskpart";
            diskpartProc.StartInfo.Arguments = @"/s c:\windows\MellaDor\" + ScriptFileName;
            diskpartProc.Start();
            diskpartProc.WaitForExit();

            LogFileMessage("Diskpart (shrink) returned " + Convert.ToString(diskpartProc.ExitCode));

            if (0 != diskpartProc.ExitCode)
            {
                return false;
            }

            File.Delete(@"c:\windows\MellaDor\" + ScriptFileName);
            return true;
        }


        /// <summary>
        /// Returns the one-based diskpart number of the largest candidate partition on disk 0, or
        /// -1 when none qualifies. On a GPT disk the candidates have WMI Type "GPT: Basic Data",
        /// otherwise "Installable File System". Ties keep the earlier partition because the size
        /// test is strictly greater.
        /// </summary>
        private int FindMainNtfsPartition()
        {
            

            // Create management object searcher to look through all
            // partitions of Disk 0
            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher
                ("Select * from Win32_DiskPartition Where DiskIndex=0");

            ManagementObjectCollection collection = searcher.Get();

            int MainPartition = -1;
            ulong MainPartitionSize = 0;

            foreach (ManagementObject obj in collection)
            {
                PropertyDataCollection objProperties = obj.Properties;
                String PartType =  objProperties["Type"].Value.ToString();
                UInt64 PartSize = Convert.ToUInt64(objProperties["Size"].Value);
                UInt32 PartIndex = Convert.ToUInt32(objProperties["Index"].Value);
                LogFileMessage("FindMainNtfsPartition: Partition " + Convert.ToString(PartIndex + 1) + " is Type " + PartType);

                if (m_GptDiskDetected == true)
                {
                    if (PartType == "GPT: Basic Data" && PartSize > MainPartitionSize)
                    {
                        // Example: a Basic Data partition with WMI Index 2 becomes 2 + 1 + 1 = 4.
                        MainPartition = ((int)PartIndex + 1) + 1;    // Add 1 for GPT reserved partition
                        MainPartitionSize = PartSize;
                    }
                }
                else if (PartType == "Installable File System" && PartSize > MainPartitionSize)
                {
                    // Example: WMI Index 1 on an MBR disk becomes partition 2.
                    MainPartition = ((int)PartIndex + 1);
                    MainPartitionSize = PartSize;
                }

             }

            LogFileMessage("Main NTFS Partition on Disk 0 is Partition " + Convert.ToString(MainPartition));
            return MainPartition;
        }







        //
        //  The Code Below Installs the Tools and Firmware Files
        //

        // Find An Available Drive Letter

        private int FindAvailableDriveLetter()
        {
            // Returns the zero-based number of the first free letter from C to Z; starting at 2
            // skips A and B. Example: A, C and D in use give bitmask 0b1101 (13), bits 2 and 3 are
            // set and bit 4 is clear, so 4 (E) is returned. Zero comes back when GetLogicalDrives
            // returns 0 or every letter from C on is taken.
            int NextDriveLetter;
            int DriveLetterBitmask = 0;

            // This call works in all NT derived systems (2000, xp, vista, etc)
            // This call gathers all the currently used drive letters
            // and packs them from A-Z (bit0 - bit25(unsigned) into
            // a 32bit unsigned int.
            DriveLetterBitmask = GetLogicalDrives();
            if (DriveLetterBitmask != 0)
            {
                for (NextDriveLetter = 2; NextDriveLetter < 26; NextDriveLetter++)
                {
                    if ((DriveLetterBitmask & (1 << NextDriveLetter)) == 0)
                    {
                        return NextDriveLetter;
                    }
                }

            }
            return 0;
        }



        // Mount EFI System Partition

        private Boolean MountEFISystemPartition(Boolean Mount, string MountPoint)
        {

            // Runs mountvol with /s to mount the EFI system partition at the given drive path, or
            // with /D to remove that mount, and waits for it; only exit code 0 counts as success.
            Process mountProc = new Process();
            mountProc.EnableRaisingEvents = false;
            mountProc.StartInfo.FileName = "mountvol";
            if (Mount)
            {
                mountProc.StartInfo.Arguments = MountPoint + " /s";
            }
            else
            {
                mountProc.StartInfo.Arguments = MountPoint + " /D";
            }

            mountProc.Start();
            mountProc.WaitForExit();
            LogFileMessage("Mountvol returned " + Convert.ToString(mountProc.ExitCode));
            if (mountProc.ExitCode != 0)
            {
                return false;
            }

            return true;

        }

       
        // Install the Tools and FW files to the mount point volume



        public bool ExecuteInstall()
        {
            // Chooses the target path and copies through InstallFiles. The ESP branch takes a free
            // letter, mounts the ESP there, installs into its EFI folder and dismounts afterwards.
            // Otherwise a volume that already has a letter is used in place, and one without is
            // mounted on a new letter when m_AssignDriveLetter is set, or else on a folder under
            // the system drive. Returns true only when InstallFiles succeeded.
            bool RetVal = false;
            string MountPointString;
            bool requiresUnmount = false;

            LogFileMessage("ExecuteInstall() ");

            // Same test as Find_Vista's ESP choice minus the GPT flag, which is implied because
            // m_EspPartitionIndex only leaves uint.MaxValue through the GPT scan.
            if (!m_UsbInstall && m_EnableEspInstall && m_EspPartitionIndex != UInt32.MaxValue)
            {
                int NextDriveLetter = FindAvailableDriveLetter();
                // Example: letter number 4 gives 'A' + 4 = 'E' and the path "E:\".
                MountPointString = ((char)('A' + NextDriveLetter)) + @":\";
                if (MountEFISystemPartition(true, MountPointString))
                {
                    RetVal = InstallFiles(MountPointString, true);
                    // The dismount runs whether or not the copy succeeded, but only when the mount
                    // itself worked.
                    MountEFISystemPartition(false, MountPointString);
                }
            }
            else
            {
                if (!m_DriveLetterAssigned)
                {
                    if (m_AssignDriveLetter)
                    {
                        int NextDriveLetter = FindAvailableDriveLetter();
                        // This letter becomes a lasting mount: the finally block below skips
                        // unmounting when m_AssignDriveLetter is set.
                        MountPointString = ((char)('A' + NextDriveLetter)) + @":\";
                        LogFileMessage("Mounting HP_TOOLS Partition at " + MountPointString);
                    }
                    else
                    {
                        // Example: SystemDrive "C:" and HPTOOLSVOLPATH "\TOOLS_tempmount\" give
                        // "C:\TOOLS_tempmount\".
                        MountPointString = string.Format(@"{0}{1}", Environment.GetEnvironmentVariable("SystemDrive"), HPTOOLSVOLPATH);
                    }
                }
                else
                {
                    MountPointString = HPTOOLSVOLPATH;
                }


                try
                {
                    if (!m_DriveLetterAssigned)
                    {
                        // The mount result doubles as the unmount flag: a failed mount copies
                        // nothing and leaves nothing to undo.
                        requiresUnmount = MountInstallVolume(MountPointString);

                        if (requiresUnmount)
                            RetVal = InstallFiles(MountPointString, false);
                    }
                    else
                        RetVal = InstallFiles(MountPointString, false);
                }
                finally
                {
                    // finally runs the unmount even when InstallFiles throws, for example from a
                    // folder it cannot create.
                    if (requiresUnmount && !m_AssignDriveLetter)
                    {
                        UnmountInstallVolume(MountPointString);
                    }
                }
            }

            return RetVal;
        }




        /// <summary>
        /// Attaches the found volume to mountPoint by its volume name path, and returns false
        /// without trying when no volume name was recorded. For folder mounts the empty directory
        /// is created first, because SetVolumeMountPoint needs an existing empty folder; letter
        /// mounts skip that step.
        /// </summary>
        private bool MountInstallVolume(string mountPoint)
        {
            if (m_InstallPathVolGuid == null)
                return false;
            if (!m_AssignDriveLetter)
                Directory.CreateDirectory(mountPoint); //always create an empty directory to mount

            // formulate the root path
            bool ret;
            uint retError;
            // SetVolumeMountPoint takes the mount point with a trailing backslash, so one is added
            // when missing; "E:" becomes "E:\".
            String rootMntPath;

            // prep the root path.
            if (mountPoint.EndsWith(@"\"))
                rootMntPath = mountPoint;
            else
                rootMntPath = mountPoint + @"\";

            // mount
            ret = SetVolumeMountPoint(rootMntPath, m_InstallPathVolGuid);
            retError = GetLastError();
            if (!ret)
            {
                LogFileMessage("SetVolumeMountPoint failed.  error " + Convert.ToString(retError, 10));
            }
            return ret;
        }








        /// <summary>
        /// Removes the folder mount made by MountInstallVolume, then deletes the folder, and
        /// returns the result of DeleteVolumeMountPoint. ExecuteInstall calls it only for folder
        /// mounts, because it skips the call when m_AssignDriveLetter is set.
        /// </summary>
        private bool UnmountInstallVolume(string mountPoint)
        {
            String rootMntPath;

            // prep the root path.
            if (mountPoint.EndsWith(@"\"))
                rootMntPath = mountPoint;
            else
                rootMntPath = mountPoint + @"\";

            // unmount
            bool status = DeleteVolumeMountPoint(rootMntPath);



            // Deleting must follow the unmount: while mounted, the folder shows the volume's files
            // and is not empty.
            Directory.Delete(mountPoint);	  // need to do this to clean up path areas caused by mounting

            return (status);
        }



        /// <summary>
        /// Copies from the installer folder on c: to mountPoint. The ESP install goes under EFI and
        /// other installs under a top-level folder. InstallMode_SystemDiags fills SystemDiags, the
        /// BIOS update mode fills BIOSUpdate and creates the BIOS folders, and
        /// InstallMode_SupportEnvironment does both. A failed copy returns false, and the files
        /// copied before it stay on the volume.
        /// </summary>
        private bool InstallFiles(string mountPoint, bool EspInstall)
        {
            string BaseInstallDir = null;


            // Both the attribute reset and the copy loop read this list, so a name added here is
            // handled by both steps.
            string[] InstallFileList = new string[] 
                {"CryptRSA.efi", "CryptRSA32.efi",
                 "SystemDiags.efi", "SystemDiags32.efi",
                 "SystemDiags.sig", "SystemDiags32.sig",
                 "SystemDiags.s09", "SystemDiags32.s09",
                 "SystemDiags.s12", "SystemDiags32.s12",
                 "AudioDiags.udz", "AudioDiags32.udz",
                 "CpuDiags.udz", "CpuDiags32.udz",
                 "FirewireDiags.udz", "FirewireDiags32.udz",
                 "OpticalDiags.udz", "OpticalDiags32.udz",
                 "VideoDiags.udz", "VideoDiags32.udz",
                 "USBDiags.udz", "USBDiags32.udz",
                 "audiodiags.msg.xml",
                 "firewirediags.msg.xml",
                 "opticaldiags.msg.xml",
                 "usbdiags.msg.xml"
                };

            string[] BiosFileList = new string[]
                {"CryptRSA.efi", "CryptRSA32.efi",
                 "HpBiosUpdate.efi", "HpBiosUpdate32.efi",
                 "HpBiosUpdate.sig", "HpBiosUpdate32.sig",
                 "HpBiosUpdate.s09", "HpBiosUpdate32.s09",
                 "HpBiosUpdate.s12", "HpBiosUpdate32.s12"
                };


            LogFileMessage("InstallFiles()");

            // If install mode is 'none' then quit
            if (m_InstallMode == InstallMode.InstallMode_None)
            {
                LogFileMessage("Installation Completed. (No Copy)");
                return true;
            }


            // CreateDirectory does nothing when the folder exists, so a repeat install reuses the
            // folders of an earlier one.
            if (EspInstall)
            {
                Directory.CreateDirectory(mountPoint + @"\EFI");
                Directory.CreateDirectory(mountPoint + @"\EFI\IXVEVO");
                BaseInstallDir = @"\EFI\IXVEVO";
            }
            else
            {
                Directory.CreateDirectory(mountPoint + @"\MellaDor");
                BaseInstallDir = @"\MellaDor";
            }


            // Create directory structure on HP_TOOLS
            // create selected directories
            if (m_InstallMode == InstallMode.InstallMode_SystemDiags ||
                m_InstallMode == InstallMode.InstallMode_SupportEnvironment)
            {
                Directory.CreateDirectory(mountPoint + BaseInstallDir + @"\SystemDiags");
            }

            if (m_InstallMode == InstallMode.InstallMode_HPBiosUpdate ||
                m_InstallMode == InstallMode.InstallMode_SupportEnvironment)
            {
                Directory.CreateDirectory(mountPoint + BaseInstallDir + @"\BIOSUpdate");
                Directory.CreateDirectory(mountPoint + BaseInstallDir + @"\BIOS");
                Directory.CreateDirectory(mountPoint + BaseInstallDir + @"\BIOS" + @"\Current");
                Directory.CreateDirectory(mountPoint + BaseInstallDir + @"\BIOS" + @"\New");
                Directory.CreateDirectory(mountPoint + BaseInstallDir + @"\BIOS" + @"\Previous");
            }

            // Remove any readonly or system attributes that may prevent overwrites
            if (m_InstallMode == InstallMode.InstallMode_SystemDiags ||
                m_InstallMode == InstallMode.InstallMode_SupportEnvironment)
            {
                // File.Copy with overwrite fails on a read-only destination, so earlier copies are
                // reset to Normal first.
                foreach (string FileName in InstallFileList)
                {
                    if (File.Exists(mountPoint + BaseInstallDir + @"\SystemDiags\" + FileName))
                    {
                        File.SetAttributes(mountPoint + BaseInstallDir + @"\SystemDiags\" + FileName,
                            FileAttributes.Normal);
                    }
                }
            }

            if (m_InstallMode == InstallMode.InstallMode_HPBiosUpdate ||
                m_InstallMode == InstallMode.InstallMode_SupportEnvironment)
            {
                foreach (string FileName in BiosFileList)
                {
                    if (File.Exists(mountPoint + BaseInstallDir + @"\BIOSUpdate\" + FileName))
                    {
                        File.SetAttributes(mountPoint + BaseInstallDir + @"\BIOSUpdate\" + FileName,
                            FileAttributes.Normal);
                    }
                }
            }

            // Copy the Tool and BIOS files
            try
            {
                if (m_InstallMode == InstallMode.InstallMode_SystemDiags ||
                    m_InstallMode == InstallMode.InstallMode_SupportEnvironment)
                {
                    foreach (string FileName in InstallFileList)
                    {
                        // Source files are expected beside the log; a missing one throws and ends
                        // the copying at that file.
                        File.Copy(@"c:\windows\MellaDor\" + FileName,
                            mountPoint + BaseInstallDir + @"\SystemDiags\" + FileName, true);
                    }
                }

                if (m_InstallMode == InstallMode.InstallMode_HPBiosUpdate ||
                    m_InstallMode == InstallMode.InstallMode_SupportEnvironment)
                {
                    foreach (string FileName in BiosFileList)
                    {
                        File.Copy(@"c:\windows\MellaDor\" + FileName,
                            mountPoint + BaseInstallDir + @"\BIOSUpdate\" + FileName, true);
                    }
                }
            }
            catch 
            {
                // The catch covers every copy error, not only missing sources, such as a full
                // volume.
                LogFileMessage("Files to copy not found.  Aborting Installation.");
                return false;
            }

            LogFileMessage("All Files Copied Successfully.");
            LogFileMessage("Installation Completed.");
            return true;


        }


       

       /// <summary>
       /// Maps a lowercased culture name to the element name used in the embedded message file,
       /// mostly by its first two letters; pt and zh also look at the whole name. Unknown languages
       /// and an empty name map to en-US. A one-letter name would make Substring throw.
       /// </summary>
       private string GetLanguageIdentifier(string strName )
        {
            string languageId;


            if ( strName == "" )
            {
              return "en-US"; 
            }
            // Example: "fr-ca" gives "fr" and maps to fr-FR; regional variants are kept only under
            // pt and zh.
            switch ( strName.Substring( 0, 2 ) )
            {
              case "ar":    
                           languageId = "ar-SA";
                           break;
              case "bg": 
                           languageId = "bg-BG";
                           break;
              case "ca": 
                           languageId = "ca-ES";
                           break;

              case "pt": 
                           // Exact match on the lowercase form: "pt-br" gives pt-BR, and any other
                           // Portuguese name, such as "pt-pt" or plain "pt", gives pt-PT.
                           if ( strName == "pt-br" )
                           { 
                              languageId = "pt-BR";
                             break;
                           }
                           else
                           { 
                              languageId = "pt-PT";  
                             break;
                           }
              case "cs": 
                           languageId = "cs-CZ";
                           break;
              case "da": 
                           languageId = "da-DK";
                           break;
              case "et": 
                           languageId = "et-EE";
                           break;
              case "nl": 
                           languageId = "nl-NL";
                           break;
              case "en": 
                           languageId = "en-US";
                           break;
              case "fi": 
                           languageId = "fi-FI";
                           break;
              case "fr": 
                           languageId = "fr-FR";
                           break;
              case "de": 
                           languageId = "de-DE";
                           break;
              case "el": 
                           languageId = "el-GR";
                           break;
              case "he": 
                           languageId = "he-IL";
                           break;
              case "hu": 
                           languageId = "hu-HU";
                           break;
              case "it": 
                           languageId = "it-IT";
                           break;
              case "ja": 
                           languageId = "ja-JP";
                           break;
              case "ko": 
                           languageId = "ko-KR";
                           break;
              case "lt": 
                           languageId = "lt-LT";
                           break;
              case "lv": 
                           languageId = "lv-LV";
                           break;
              // nb, no and nn all map to the one Norwegian tag nb-NO.
              case "nb": 
                           languageId = "nb-NO";
                           break;
              case "no": 
                           languageId = "nb-NO";
                           break;
              case "nn":
                           languageId = "nb-NO";
                           break;
              case "pl": 
                           languageId = "pl-PL";
                           break;
              case "ro": 
                           languageId = "ro-RO";
                           break;
              case "ru": 
                           languageId = "ru-RU";
                           break;
              case "sk": 
                           languageId = "sk-SK";
                           break;
              case "sl": 
                           languageId = "sl-SI";    
                           break;
              case "sr": 
                           languageId = "sr-BA";    
                           break;
              case "zh" : 
                           // Each Chinese variant is an exact lowercase match; other names such as
                           // "zh-sg" or "zh-hans" fall to zh-CN.
                           if ( strName == "zh-cn" )
                           { 
                              languageId = "zh-CN";
                             break;
                           }
                           if ( strName == "zh-hk" )
                           { 
                              languageId = "zh-HK";
                             break;
                           }
                           if ( strName == "zh-tw" )
                           { 
                              languageId = "zh-TW";
                             break;
                           }
                           else
                           { 
                              languageId = "zh-CN";  
                             break;
                           }
              case "es": 
                           languageId = "es-ES";
                           break;
              case "sv": 
                           languageId = "sv-SE";
                           break;
              case "th": 
                           languageId = "th-TH";
                           break;
              case "tr": 
                           languageId = "tr-TR";
                           break;
              case "uk": 
                           languageId = "uk-UA";
                           break;
              case "hr": 
                           languageId = "hr-HR";
                           break;

             // Unlisted languages fall back to English.
             default:
                           languageId = "en-US";
                           break;
            }
            return ( languageId );            
        }

        /// <summary>
        /// Shows the text of element MessageTag from the locale's section of the embedded
        /// InstallerMessages.xml. Silent mode returns Yes before the resource is touched. A
        /// resource that cannot be loaded returns No, which stops the shrink prompt in
        /// CreateInstallPartition.
        /// </summary>
        public DialogResult LocalizedMessageDisplay(string MessageTag, MessageBoxButtons Buttons)
        {

            // Lowercased so GetLanguageIdentifier's exact comparisons match; "pt-BR" becomes
            // "pt-br".
            string locale = CultureInfo.CurrentUICulture.Name.ToLower(); // "en-US"
            if (m_SilentMode)
            {
                return DialogResult.Yes;
            }

            XmlDocument doc;
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();

                Stream messageStream = assembly.GetManifestResourceStream("Installer.InstallerMessages.xml");
                                
                doc = new XmlDocument();
                doc.Load(messageStream);
                
            }
            catch (Exception e)
            {
                LogFileMessage("Reading InstallerMessages.xml threw an Exception: " + e.Message);
                return DialogResult.No;
            }

            // The locale section is the first element named by the language tag; its OuterXml is
            // loaded into a second document so the message lookup searches only that section.
            XmlNodeList nodeList = doc.GetElementsByTagName(GetLanguageIdentifier(locale));
            XmlDocument doc2 = new XmlDocument();
            doc2.LoadXml(nodeList[0].OuterXml);

            XmlNodeList nodeList2 = doc2.GetElementsByTagName(MessageTag);
            string MessageString = nodeList2[0].InnerText;

            return MessageBox.Show(MessageString, "IXVEVO System Diagnostics Installer", Buttons, 
                MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, 
                MessageBoxOptions.ServiceNotification );        

        }




        /// <summary>
        /// Shows an unlocalized message, such as exception text; silent mode returns Yes without
        /// showing anything.
        /// </summary>
        public DialogResult MessageDisplay(string MessageString, MessageBoxButtons Buttons)
       {

           if (m_SilentMode)
           {
              return DialogResult.Yes;
           }

           return MessageBox.Show(MessageString, "IXVEVO System Diagnostics Installer", 
               Buttons, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1,
                MessageBoxOptions.ServiceNotification);
       }
    }
}
