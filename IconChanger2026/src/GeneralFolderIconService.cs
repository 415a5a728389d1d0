using Microsoft.Win32;

namespace IconChanger2026;

/// <summary>
/// The machine-wide folder icons under "Shell Icons" exist twice on 64-bit Windows: 32-bit
/// programs (their file dialogs, for example) read the WOW6432Node copy. TargetService writes the
/// 64-bit value; this keeps the 32-bit view the same.
/// </summary>
internal static class GeneralFolderIconService
{
    public static void Apply(string valueName, string iconPath) => Write(valueName, iconPath + ",0");

    /// <summary>Copies what the reset left in the 64-bit view: the restored original or no value.</summary>
    public static void Reset(string valueName) => Write(valueName, TargetService.ReadMachineShellIcon(valueName));

    static void Write(string valueName, string? location)
    {
        // On 32-bit Windows there is only one view, which TargetService has written already.
        if (!Environment.Is64BitOperatingSystem) return;
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using var key = machine.CreateSubKey(TargetService.MachineShellIcons);
        if (location is null) key.DeleteValue(valueName, false);
        else key.SetValue(valueName, location, RegistryValueKind.String);
    }
}
