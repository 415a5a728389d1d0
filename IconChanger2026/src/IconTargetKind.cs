/*
 * Six icon target kinds numbered 0 to 5; ShellRegistry, at 0, is the default.
 */
namespace IconChanger2026
{
    public enum IconTargetKind
    {
        ShellRegistry,
        MachineShellIcon,
        Drive,
        Folder,
        Shortcut,
        FileType
    }

}
