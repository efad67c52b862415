/*
 * Runs Installer.exe end to end against a simulated machine and checks what it changed. Each WMI
 * class is a folder under Machine, and each instance is a file of Property=Value lines. Files the
 * program writes are looked up under Work, joined with their Windows path. A test builds disks,
 * partitions, volumes and BIOS settings through Write and its wrappers, calls Run once, then
 * checks the exit code and state through Get, Instances, Installed and Log. The constructor writes
 * the payload before any test body runs, and Dispose removes the whole root.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using Xunit;

// Each test writes a machine folder and a payload of its own, starts Installer.exe with /silent
// as stubs/run-installer starts it, and reads what the program changed.
public class InstallerTests : IDisposable
{
    /// <summary>
    /// MB is 0x100000, or 1,048,576 bytes, so 10 * GB is 10,737,418,240 bytes; sizes and offsets
    /// are written in bytes.
    /// </summary>
    const ulong MB = 0x100000, GB = 1024 * MB;
    /// <summary>
    /// These are the Type strings of Win32_DiskPartition instances; the tests use them to tell an
    /// NTFS partition on MBR, an EFI system partition and a GPT data partition apart.
    /// </summary>
    const string Ntfs = "Installable File System", Esp = "GPT: System", BasicData = "GPT: Basic Data";

    /// <summary>
    /// BaseDirectory is two levels below the repository root, which holds stubs/run-installer and
    /// out/Installer.exe.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));

    /// <summary>
    /// The payload that the default mode and /mode=support must leave in the SystemDiags folder;
    /// each file's content is its own name.
    /// </summary>
    static readonly string[] DiagsFiles =
        { "CryptRSA.efi", "CryptRSA32.efi", "SystemDiags.efi", "SystemDiags32.efi", "SystemDiags.sig", "SystemDiags32.sig",
          "SystemDiags.s09", "SystemDiags32.s09", "SystemDiags.s12", "SystemDiags32.s12", "AudioDiags.udz", "AudioDiags32.udz",
          "CpuDiags.udz", "CpuDiags32.udz", "FirewireDiags.udz", "FirewireDiags32.udz", "OpticalDiags.udz", "OpticalDiags32.udz",
          "VideoDiags.udz", "VideoDiags32.udz", "USBDiags.udz", "USBDiags32.udz",
          "audiodiags.msg.xml", "firewirediags.msg.xml", "opticaldiags.msg.xml", "usbdiags.msg.xml" };

    /// <summary>
    /// The BIOS update payload; CryptRSA.efi and CryptRSA32.efi also appear in DiagsFiles, so the
    /// constructor writes them only once.
    /// </summary>
    static readonly string[] BiosFiles =
        { "CryptRSA.efi", "CryptRSA32.efi", "HpBiosUpdate.efi", "HpBiosUpdate32.efi", "HpBiosUpdate.sig", "HpBiosUpdate32.sig",
          "HpBiosUpdate.s09", "HpBiosUpdate32.s09", "HpBiosUpdate.s12", "HpBiosUpdate32.s12" };

    /// <summary>
    /// The GUID gives each test instance its own root, so tests can run in parallel without sharing
    /// machine state.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid().ToString("N"));
    string Machine { get { return Path.Combine(root, "machine"); } }
    string Work { get { return Path.Combine(root, "work"); } }
    /// <summary>
    /// This throws if the program wrote no log, so tests that expect no log check File.Exists
    /// instead.
    /// </summary>
    string Log { get { return File.ReadAllText(Path.Combine(Work, @"c:\windows\MellaDor\Installer.log")); } }

    public InstallerTests()
    {
        Directory.CreateDirectory(Work);
        Directory.CreateDirectory(Machine);
        // On Unix the backslashes are not separators, so each Windows path becomes one flat file
        // name directly inside Work.
        foreach (string file in DiagsFiles.Union(BiosFiles))
            File.WriteAllText(Path.Combine(Work, @"c:\windows\MellaDor\" + file), file);
    }

    public void Dispose()
    {
        // The delete is recursive, so whatever the program created under Work or Machine goes with
        // it.
        Directory.Delete(root, true);
    }

    int Run(params string[] switches)
    {
        // Switches are joined with spaces, so an empty switch only adds a trailing blank.
        var start = new ProcessStartInfo("/bin/sh", Path.Combine(Repo, "stubs", "run-installer") + " /silent " + string.Join(" ", switches))
            { WorkingDirectory = Work, UseShellExecute = false };
        // The stub reads and writes the simulated WMI instances under this folder, and tests then
        // read the results from the same place.
        start.EnvironmentVariables["STUB_MACHINE"] = Machine;
        using (Process process = Process.Start(start))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Writes one instance file; any null property is dropped, so the line is missing and Get
    /// returns null for it.
    /// </summary>
    void Write(string wmiClass, string instance, params string[] properties)
    {
        Directory.CreateDirectory(Path.Combine(Machine, wmiClass));
        File.WriteAllLines(Path.Combine(Machine, wmiClass, instance), properties.Where(p => p != null));
    }

    void Disk(int index, ulong size, int partitions, string interfaceType = "SCSI")
    {
        // Partitions is the count the program reads for the disk; tests compare it after the run
        // to see whether a partition was added.
        Write("Win32_DiskDrive", "disk" + index, "Index=" + index, "InterfaceType=" + interfaceType, "Partitions=" + partitions, "Size=" + size);
    }

    void Partition(int disk, int index, ulong offset, ulong size, string type)
    {
        Write("Win32_DiskPartition", "disk" + disk + "-part" + index, "DiskIndex=" + disk, "Index=" + index,
              "StartingOffset=" + offset, "Size=" + size, "Type=" + type);
    }

    void Volume(string name, string label, string driveLetter, int driveType, string fileSystem)
    {
        // A null driveLetter leaves out the DriveLetter line, which models a volume without a
        // letter.
        Write("Win32_Volume", name, @"DeviceID=\\?\Volume{" + name + @"}\", "Label=" + label,
              driveLetter == null ? null : "DriveLetter=" + driveLetter, "DriveType=" + driveType, "FileSystem=" + fileSystem);
    }

    // disk 0 of 100 GB: one NTFS partition, volume C:, and free space after it
    void WindowsDisk(ulong free)
    {
        Disk(0, 100 * GB, 1);
        // The partition starts at 1 MB and ends free bytes before the disk's end; with free 10 GB
        // its size is 90 GB - 1 MB.
        Partition(0, 0, MB, 100 * GB - MB - free, Ntfs);
        Volume("c", "Windows", "C:", 3, "NTFS");
    }

    string Get(string wmiClass, string instance, string property)
    {
        // SingleOrDefault gives null when the property is absent and throws if it appears twice in
        // one instance.
        return File.ReadAllLines(Path.Combine(Machine, wmiClass, instance))
            .Where(l => l.StartsWith(property + "=")).Select(l => l.Substring(property.Length + 1)).SingleOrDefault();
    }

    string[] Instances(string wmiClass, string property, string value)
    {
        // Returns the names of the instance files whose property equals the value; Get returns
        // null for a missing property, so null matches nothing.
        return Directory.GetFiles(Path.Combine(Machine, wmiClass)).Select(Path.GetFileName)
            .Where(f => Get(wmiClass, f, property) == value).ToArray();
    }

    bool Installed(string folder, string[] files)
    {
        // The folder is joined to each name by plain concatenation, so it must end with a
        // backslash.
        return files.All(f => File.Exists(Path.Combine(Work, folder + f)));
    }

    [Fact]
    public void MakesThePartitionInFreeSpaceAndInstallsTheDiagnostics()
    {
        WindowsDisk(free: 10 * GB);

        Assert.Equal(0, Run());

        // Single fails unless exactly one HP_TOOLS volume was made.
        string volume = Instances("Win32_Volume", "Label", "HP_TOOLS").Single();
        Assert.Equal("FAT32", Get("Win32_Volume", volume, "FileSystem"));
        // The new volume must not keep the drive letter it had during the copy.
        Assert.Null(Get("Win32_Volume", volume, "DriveLetter"));
        Assert.Equal("2", Get("Win32_DiskDrive", "disk0", "Partitions"));
        Assert.True(Installed(@"C:\HP_TOOLS_tempmount\\MellaDor\SystemDiags\", DiagsFiles));
        // Files were copied through the temporary mount folder, but that folder must not remain as
        // a directory.
        Assert.False(Directory.Exists(Path.Combine(Work, @"C:\HP_TOOLS_tempmount\")));
        Assert.Contains("Installation Completed.", Log);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ShrinksTheMainPartitionWhenThereIsNoFreeSpace(bool gpt)
    {
        Disk(0, 100 * GB, gpt ? 2 : 1);
        if (gpt)
            Partition(0, 0, MB, 100 * MB, Esp);     // diskpart numbers the reserved partition after it: the main one is 3
        Partition(0, gpt ? 1 : 0, gpt ? 117 * MB : MB, gpt ? 100 * GB - 117 * MB : 100 * GB - MB, gpt ? BasicData : Ntfs);
        Volume("c", "Windows", "C:", 3, "NTFS");
        string main = gpt ? "disk0-part1" : "disk0-part0";
        ulong mainSize = ulong.Parse(Get("Win32_DiskPartition", main, "Size"));

        Assert.Equal(0, Run("/size=100"));

        // Shrinking for a 100 MB partition takes 108 MB off the main partition on both MBR and
        // GPT.
        Assert.Equal(mainSize - 108 * MB, ulong.Parse(Get("Win32_DiskPartition", main, "Size")));
        // The new partition is numbered after the main one: index 1 on MBR, or index 2 after the
        // ESP and the main partition on GPT.
        string made = Instances("Win32_DiskPartition", "Index", gpt ? "2" : "1").Single();
        Assert.Equal((100 * MB).ToString(), Get("Win32_DiskPartition", made, "Size"));
        Assert.Equal(gpt ? BasicData : Ntfs, Get("Win32_DiskPartition", made, "Type"));
        Assert.Single(Instances("Win32_Volume", "Label", "HP_TOOLS"));
    }

    [Fact]
    public void RefusesAnMbrDiskWithFourPartitions()
    {
        Disk(0, 100 * GB, 4);
        for (int i = 0; i < 4; i++)
            Partition(0, i, MB + (ulong)i * 10 * GB, 10 * GB, Ntfs);
        Volume("c", "Windows", "C:", 3, "NTFS");

        Assert.Equal(1, Run());

        // Exit code 1 is a failure, and the partition table must stay as it was.
        Assert.Equal(4, Directory.GetFiles(Path.Combine(Machine, "Win32_DiskPartition")).Length);
        Assert.Empty(Instances("Win32_Volume", "Label", "HP_TOOLS"));
    }

    [Fact]
    public void InstallsStraightOntoAVolumeWithTheLabelAndADriveLetter()
    {
        WindowsDisk(free: 10 * GB);
        Volume("tools", "HP_TOOLS", "E:", 3, "FAT32");

        Assert.Equal(0, Run());

        Assert.True(Installed(@"E:\\MellaDor\SystemDiags\", DiagsFiles));
        // Reusing the volume means no new partition is made on disk 0.
        Assert.Equal("1", Get("Win32_DiskDrive", "disk0", "Partitions"));
    }

    [Fact]
    public void GivesAVolumeWithTheLabelTheFirstFreeDriveLetterToKeep()
    {
        WindowsDisk(free: 10 * GB);
        // D: is taken by a CD drive (DriveType 5), so the first free letter after C: and D: is E:.
        Volume("dvd", "DVD", "D:", 5, "CDFS");
        Volume("tools", "HP_TOOLS", null, 3, "FAT32");

        Assert.Equal(0, Run("/letter"));

        // With /letter, the volume still has its letter after the run.
        Assert.Equal("E:", Get("Win32_Volume", "tools", "DriveLetter"));
        Assert.True(Installed(@"E:\\MellaDor\SystemDiags\", DiagsFiles));
    }

    [Fact]
    public void InstallsIntoTheEfiSystemPartition()
    {
        Disk(0, 100 * GB, 2);
        Partition(0, 0, MB, 100 * MB, Esp);
        Partition(0, 1, 117 * MB, 50 * GB, BasicData);
        Volume("c", "Windows", "C:", 3, "NTFS");

        Assert.Equal(0, Run("/esp"));

        // The ESP gets the first free letter, D:, and the files go under its EFI folder.
        Assert.True(Installed(@"D:\\EFI\IXVEVO\SystemDiags\", DiagsFiles));
        Assert.Equal("2", Get("Win32_DiskDrive", "disk0", "Partitions"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]   // /esp with an EFI system partition on disk 0: still the USB volume
    public void UsesARemovableVolumeWithTheLabel(bool esp)
    {
        WindowsDisk(free: 10 * GB);
        if (esp)
            Partition(0, 1, 100 * GB - 200 * MB, 100 * MB, Esp);
        // DriveType 3 is a local disk and 2 is removable; /usb must pass over the fixed volume
        // even though it has the same label.
        Volume("fixed", "HP_TOOLS", "E:", 3, "FAT32");
        Volume("usb", "HP_TOOLS", "F:", 2, "FAT32");

        Assert.Equal(0, Run("/usb", esp ? "/esp" : ""));

        Assert.True(Installed(@"F:\\MellaDor\SystemDiags\", DiagsFiles));
        Assert.False(Directory.Exists(Path.Combine(Work, @"E:\\MellaDor")));
        Assert.Empty(Directory.GetDirectories(Work, @"*\EFI"));
    }

    [Fact]
    public void LabelsTheFirstFat32RemovableVolume()
    {
        WindowsDisk(free: 10 * GB);
        Disk(1, 8 * GB, 2, "USB");
        Volume("usb1", "DATA", "F:", 2, "NTFS");
        // The first removable volume is NTFS and must keep its label; the blank-labelled FAT32 one
        // is chosen.
        Volume("usb2", "", "G:", 2, "FAT32");

        Assert.Equal(0, Run("/usb"));

        Assert.Equal("DATA", Get("Win32_Volume", "usb1", "Label"));
        Assert.Equal("HP_TOOLS", Get("Win32_Volume", "usb2", "Label"));
        Assert.True(Installed(@"G:\\MellaDor\SystemDiags\", DiagsFiles));
    }

    [Fact]
    public void MakesThePartitionOnAnEmptyUsbDrive()
    {
        WindowsDisk(free: 10 * GB);
        // A USB disk with no partitions at all, so the program must partition disk 1 and leave
        // disk 0 alone.
        Disk(1, 8 * GB, 0, "USB");

        Assert.Equal(0, Run("/usb", "/size=100"));

        string made = Instances("Win32_DiskPartition", "DiskIndex", "1").Single();
        Assert.Equal((100 * MB).ToString(), Get("Win32_DiskPartition", made, "Size"));
        Assert.Equal("1", Get("Win32_DiskDrive", "disk0", "Partitions"));
        // The new HP_TOOLS volume must be removable, which shows it was made on the USB disk.
        Assert.Equal("2", Get("Win32_Volume", Instances("Win32_Volume", "Label", "HP_TOOLS").Single(), "DriveType"));
        Assert.True(Installed(@"C:\HP_TOOLS_tempmount\\MellaDor\SystemDiags\", DiagsFiles));
    }

    [Fact]
    public void FailsWithNoUsbDrive()
    {
        WindowsDisk(free: 10 * GB);

        Assert.Equal(1, Run("/usb"));

        Assert.Empty(Instances("Win32_Volume", "Label", "HP_TOOLS"));
    }

    [Theory]
    [InlineData("A0000000", "A0000003", null, 100)]         // the System Configuration ID before the PCID
    [InlineData(" ", "A1000013", null, 10240)]               // a blank one passed over; version A1xx
    [InlineData("A0000012", null, null, 5120)]               // the low digit of characters 7 and 8
    [InlineData("A0000004", null, null, 2048)]               // an unknown size
    [InlineData("B0000000", null, null, 2048)]               // an unknown version
    [InlineData("A0000000", null, "/size=300", 300)]         // /size instead of the BIOS
    public void TakesThePartitionSizeFromTheBios(string systemConfigurationId, string pcid, string size, int expectedMB)
    {
        // 20 GB is free, so even the 10240 MB case fits without shrinking.
        WindowsDisk(free: 20 * GB);
        Write("HP_BIOSSetting", "scid", "Name=System Configuration ID", "Value=" + systemConfigurationId);
        if (pcid != null)
            Write("HP_BIOSSetting", "pcid", "Name=PCID", "Value=" + pcid);

        Assert.Equal(0, Run(size ?? ""));

        // The main partition is about 80 GB, so the only partition of the expected size is the new
        // one.
        Assert.Single(Instances("Win32_DiskPartition", "Size", ((ulong)expectedMB * MB).ToString()));
        if (size == null)
            Assert.Matches("name=\"HpToolsSize\"\\s+type=\"int\">" + expectedMB + "<",
                File.ReadAllText(Path.Combine(Machine, "registry/LocalMachine/software/policies/mellador/hpdrvmntsvc/values.xml")));
    }

    [Theory]
    [InlineData("bios")]
    [InlineData("support")]
    [InlineData("none")]
    public void CopiesTheFilesOfTheMode(string mode)
    {
        WindowsDisk(free: 10 * GB);
        Volume("tools", "HP_TOOLS", "E:", 3, "FAT32");

        Assert.Equal(0, Run("/mode=" + mode));

        // bios and support both create the Current, New and Previous folders and copy the BIOS
        // update files; none copies nothing.
        Assert.Equal(mode != "none", new[] { "Current", "New", "Previous" }.All(f => Directory.Exists(Path.Combine(Work, @"E:\\MellaDor\BIOS\" + f))));
        Assert.Equal(mode != "none", Installed(@"E:\\MellaDor\BIOSUpdate\", BiosFiles));
        // Among these three modes, only support also copies the diagnostics.
        Assert.Equal(mode == "support", Installed(@"E:\\MellaDor\SystemDiags\", DiagsFiles));
        Assert.Equal(mode != "none", Directory.Exists(Path.Combine(Work, @"E:\\MellaDor")));
    }

    [Fact]
    public void FailsWhenAPayloadFileIsMissing()
    {
        WindowsDisk(free: 10 * GB);
        Volume("tools", "HP_TOOLS", "E:", 3, "FAT32");
        // Removing one payload file must make the whole install fail, even though a labelled
        // volume is ready.
        File.Delete(Path.Combine(Work, @"c:\windows\MellaDor\usbdiags.msg.xml"));

        Assert.Equal(1, Run());

        Assert.Contains("Files to copy not found", Log);
    }

    [Fact]
    public void HoldsTheFourMessagesForEveryLanguageId()
    {
        Assembly installer = Assembly.LoadFrom(Path.Combine(Repo, "out", "Installer.exe"));
        Type installPath = installer.GetType("Installer.InstallPath");
        // GetLanguageIdentifier is a private instance method, so it is reached through reflection.
        MethodInfo getLanguageIdentifier = installPath.GetMethod("GetLanguageIdentifier", BindingFlags.NonPublic | BindingFlags.Instance);
        // The constructor is skipped, so this works only while GetLanguageIdentifier reads no
        // state the constructor would set.
        object instance = FormatterServices.GetUninitializedObject(installPath);
        var messages = new XmlDocument();
        messages.Load(installer.GetManifestResourceStream("Installer.InstallerMessages.xml"));

        // Every known culture name, lowercased, is mapped to an identifier; duplicates are merged.
        var languageIds = CultureInfo.GetCultures(CultureTypes.AllCultures)
            .Select(c => (string)getLanguageIdentifier.Invoke(instance, new object[] { c.Name.ToLower() })).Distinct().ToList();

        Assert.Equal(37, languageIds.Count);
        foreach (string languageId in languageIds)
            foreach (string tag in new[] { "strPartitionCountError", "strSpaceErrorXP", "strSpaceError", "strNoUSBDrive" })
                Assert.False(string.IsNullOrWhiteSpace(messages.GetElementsByTagName(languageId)[0]?.SelectSingleNode(tag)?.InnerText),
                    languageId + " " + tag);
    }

    [Theory]
    [InlineData("/fast")]
    [InlineData("/mode=fast")]
    public void RefusesAnUnknownSwitch(string unknown)
    {
        // Exit code 2 marks a bad switch, whether an unknown switch or an unknown /mode value.
        Assert.Equal(2, Run(unknown));

        // No log file means switches are checked before logging starts.
        Assert.False(File.Exists(Path.Combine(Work, @"c:\windows\MellaDor\Installer.log")));
    }
}
