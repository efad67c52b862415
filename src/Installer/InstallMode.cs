namespace Installer
{
    // what InstallPath copies onto the tools partition
    enum InstallMode
    {
        InstallMode_None,
        InstallMode_SystemDiags,
        InstallMode_HPBiosUpdate,
        InstallMode_SupportEnvironment
    }
}
