/*
 * Parses the command-line switches into install settings, hands them to an InstallPath, and runs
 * the install in order: find the tools partition, create it and look again if none is found, then
 * execute the install. The exit code tells which stage stopped the run.
 */
using System;


namespace Installer
{
    static class Program
    {
        //
        //  Installer.exe [/label=NAME] [/mode=none|diags|bios|support] [/size=MB] [/usb] [/esp] [/letter] [/silent]
        //  Exit code 0: installed, 1: a step failed, 2: unknown switch or bad value
        //

        [STAThread]
        static int Main(string[] args)
        {
            string VolumeLabel = "HP_TOOLS";
            InstallMode InstallOption = InstallMode.InstallMode_SystemDiags;
            ulong PartitionSize = 0;
            bool UsbInstall = false, EnableEspInstall = false, AssignDriveLetter = false, SilentMode = false;

            foreach (string arg in args)
            {
                string[] pair = arg.Split(new char[] { '=' }, 2);
                string value = (pair.Length > 1) ? pair[1] : null;
                // The value's position in this list matches InstallMode's order, so "bios" gives
                // 2, InstallMode_HPBiosUpdate; a missing or unknown value gives -1.
                int mode = Array.IndexOf(new string[] { "none", "diags", "bios", "support" }, (value ?? "").ToLowerInvariant());

                switch (pair[0].ToLowerInvariant())
                {
                    case "/label" when value != null: VolumeLabel = value; break;
                    case "/mode" when mode != -1: InstallOption = (InstallMode)mode; break;
                    // The size is given in megabytes and stored in bytes: /size=512 gives 512 ×
                    // 0x100000 = 536870912. A value that doesn't parse falls through to the usage
                    // message.
                    case "/size" when ulong.TryParse(value, out PartitionSize): PartitionSize *= 0x100000; break;
                    case "/usb" when value == null: UsbInstall = true; break;
                    case "/esp" when value == null: EnableEspInstall = true; break;
                    case "/letter" when value == null: AssignDriveLetter = true; break;
                    case "/silent" when value == null: SilentMode = true; break;
                    // A known switch whose guard fails, such as /usb=yes or /label with no value,
                    // also ends here.
                    default:
                        Console.Error.WriteLine("usage: Installer.exe [/label=NAME] [/mode=none|diags|bios|support] [/size=MB] [/usb] [/esp] [/letter] [/silent]");
                        return 2;
                }
            }

            InstallPath installPath = new InstallPath(VolumeLabel, AssignDriveLetter, UsbInstall, SilentMode,
                                                      InstallOption, PartitionSize, EnableEspInstall);

            if (!installPath.FindInstallPartition() &&
                !(installPath.CreateInstallPartition() && installPath.FindInstallPartition()))
            {
                return 1;
            }

            return installPath.ExecuteInstall() ? 0 : 1;
        }
    }
}
