/*
 * Builds lists of IconTarget entries whose icons the user can change, and writes or removes the
 * icon assignment for each. The entries cover shell namespace objects, global Explorer icons,
 * drives, known folders, Control Panel items, Start menu shortcuts and file types. Each target
 * carries a Kind, and Apply, Reset, IsManaged, HasCustomAssignment and CurrentIconPath switch on
 * it to reach the right store: per-user registry overrides, machine-wide registry values, a
 * folder's desktop.ini, or a shortcut's IconLocation. For machine shell icons and drives, Apply
 * records the prior value in OriginalValueStore before writing, and the matching reset restores it
 * under the same Id. Apply and Reset end by asking Explorer to refresh its icons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace IconChanger2026;

internal static class TargetService
{
    /// <summary>
    /// Per-user base path for shell object overrides. ShellRegistry targets build their
    /// RegistrySubKey from it, Apply writes there below HKEY_CURRENT_USER, and
    /// GetEffectiveRegistryIcon maps it back to HKEY_CLASSES_ROOT\CLSID to find the default.
    /// </summary>
    const string ExplorerClsid = @"Software\Microsoft\Windows\CurrentVersion\Explorer\CLSID";
    /// <summary>
    /// The value names under this key (such as "3" or "livefolder_front") hold "file,index" icon
    /// strings. They are read and written below HKEY_LOCAL_MACHINE.
    /// </summary>
    internal const string MachineShellIcons = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Icons";
    /// <summary>
    /// Holds one subkey per drive letter, each with a DefaultIcon subkey whose default value is the
    /// icon string. It lives below HKEY_LOCAL_MACHINE.
    /// </summary>
    const string DriveIcons = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons";
    /// <summary>
    /// IsManaged treats a non-folder target as managed when its icon string contains this path.
    /// </summary>
    readonly static string ManagedIconFolder = Path.Combine(AppPaths.DataRoot, "Icons");
    /// <summary>
    /// The mask bit that tells SHGetSetFolderCustomSettings that only the icon fields of the
    /// structure are filled in. FCS_FORCEWRITE below is the write mode that SetFolderIcon passes.
    /// </summary>
    const uint FCSM_ICONFILE = 0x00000010;
    const uint FCS_FORCEWRITE = 2;
    /// <summary>
    /// Managed mirror of the native folder-settings structure, passed by reference to shell32.
    /// Field order and types must match the native layout. SetFolderIcon fills in only dwSize,
    /// dwMask, the icon file fields and the index.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFOLDERCUSTOMSETTINGS
    {
        public uint dwSize;
        public uint dwMask;
        public nint pvid;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pszWebViewTemplate;
        public uint cchWebViewTemplate;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pszWebViewTemplateVersion;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pszInfoTip;
        public uint cchInfoTip;
        public nint pclsid;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pszIconFile;
        public uint cchIconFile;
        public int iIconIndex;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pszLogo;
        public uint cchLogo;
    }
    /// <summary>
    /// Reads or writes the customizations held in a folder's desktop.ini, depending on the mode
    /// flag. It returns an HRESULT, which is negative on failure.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHGetSetFolderCustomSettings(ref SHFOLDERCUSTOMSETTINGS settings, string path, uint readWrite);
    /// <summary>
    /// Bound to the shell's change notification entry point under another name. NotifyFolderChanged
    /// passes a path string as the first item and zero as the second.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHChangeNotify", CharSet = CharSet.Unicode)]
    internal static extern void SHChangeNotifyPath(uint eventId, uint flags, string? item1, nint item2);

    /// <summary>
    /// Builds a fixed list in display order: shell objects, global folder icons, one entry per
    /// drive, then libraries and known user and public folders. Unlike the other loaders, it does
    /// no final sort by name. Only folder entries are left out when missing.
    /// </summary>
    public static List<IconTarget> LoadSystemTargets()
    {
        var result = new List<IconTarget>();
        AddShell(result, "thispc", "Arbeitsplatz / Dieser PC", "This PC", "{20D04FE0-3AEA-1069-A2D8-08002B30309D}");
        AddShell(result, "network", "Netzwerk", "Network", "{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}");
        AddShell(result, "userfiles", "Benutzerdateien", "User files", "{59031A47-3F72-44A7-89C5-5595FE6B30EE}");
        AddShell(result, "control", "Systemsteuerung", "Control Panel", "{26EE0668-A00A-44D7-9371-BEB064C98683}");
        AddShell(result, "internet", "Internet", "Internet", "{871C5380-42A0-1069-A2EA-08002B30309D}");
        // Both Recycle Bin entries use one CLSID and differ only in the DefaultIcon value name
        // ("empty" or "full"). That name becomes RegistryValueName, so Apply writes only that one
        // value.
        AddShell(result, "recycle-empty", "Papierkorb – leer", "Recycle Bin – empty", "{645FF040-5081-101B-9F08-00AA002F954E}", "empty");
        AddShell(result, "recycle-full", "Papierkorb – voll", "Recycle Bin – full", "{645FF040-5081-101B-9F08-00AA002F954E}", "full");
        // The last argument serves only as the displayed icon when the machine value is absent. It
        // is never written to the registry.
        AddMachineShellIcon(result, "folder", "Ordner", "Folder", "3", @"%SystemRoot%\System32\shell32.dll,3");
        AddMachineShellIcon(result, "folder-open", "Ordner offen", "Open folder", "4", @"%SystemRoot%\System32\shell32.dll,4");
        AddMachineShellIcon(result, "livefolder-front", "Live Folder – Vorderseite", "Live Folder – front", "livefolder_front", @"%SystemRoot%\System32\imageres.dll,-4");
        AddMachineShellIcon(result, "livefolder-back", "Live Folder – Rückseite", "Live Folder – back", "livefolder_back", @"%SystemRoot%\System32\imageres.dll,-3");
        AddMachineShellIcon(result, "livefolder-data", "Live Folder – Inhalt", "Live Folder – content", "livefolder_data", @"%SystemRoot%\System32\imageres.dll,-2");
        // Drives are ordered by root name without regard to case, so "C:\" comes before "D:\".
        foreach (var drive in DriveInfo.GetDrives().OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            AddDrive(result, drive);
        AddShell(result, "libraries", "Bibliotheken", "Libraries", "{031E4825-7B94-4dc3-B131-E946B44C8DD5}");
        AddFolder(result, "desktop", "Desktop", "Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        AddFolder(result, "documents", "Dokumente", "Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        AddFolder(result, "downloads", "Downloads", "Downloads", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
        AddFolder(result, "pictures", "Bilder", "Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        AddFolder(result, "music", "Musik", "Music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
        AddFolder(result, "videos", "Videos", "Videos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        AddFolder(result, "contacts", "Kontakte", "Contacts", Path.Combine(profile, "Contacts"));
        AddFolder(result, "favorites", "Favoriten", "Favorites", Environment.GetFolderPath(Environment.SpecialFolder.Favorites));
        AddFolder(result, "links", "Links", "Links", Path.Combine(profile, "Links"));
        AddFolder(result, "saved-games", "Gespeicherte Spiele", "Saved Games", Path.Combine(profile, "Saved Games"));
        AddFolder(result, "searches", "Suchvorgänge", "Searches", Path.Combine(profile, "Searches"));
        var commonDocuments = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
        // The public root is the parent of the common documents folder; for example,
        // "C:\Users\Public\Documents" gives "C:\Users\Public". When there is no parent, the PUBLIC
        // environment variable is used, then the literal path.
        var publicRoot = Directory.GetParent(commonDocuments)?.FullName ?? Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public";
        AddFolder(result, "public-pictures", "Öffentliche Bilder", "Public Pictures", Path.Combine(publicRoot, "Pictures"));
        AddFolder(result, "public-music", "Öffentliche Musik", "Public Music", Path.Combine(publicRoot, "Music"));
        AddFolder(result, "public-videos", "Öffentliche Videos", "Public Videos", Path.Combine(publicRoot, "Videos"));
        AddFolder(result, "public-documents", "Öffentliche Dokumente", "Public Documents", commonDocuments);
        return result;
    }

    /// <summary>
    /// CLSIDs from both hives are merged into one case-insensitive set, so an item registered in
    /// both appears once. A CLSID is kept only when its HKEY_CLASSES_ROOT key has both a display
    /// name and a DefaultIcon value. A failure on one CLSID skips that entry only.
    /// </summary>
    public static List<IconTarget> LoadControlPanelTargets()
    {
        var result = new List<IconTarget>();
        var clsidSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectControlPanelClsids(Registry.LocalMachine, clsidSet);
        CollectControlPanelClsids(Registry.CurrentUser, clsidSet);

        foreach (var clsid in clsidSet.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                using var key = Registry.ClassesRoot.OpenSubKey($@"CLSID\{clsid}");
                using var icon = key?.OpenSubKey("DefaultIcon");
                var name = key?.GetValue("") as string;
                // DoNotExpandEnvironmentNames keeps tokens such as "%SystemRoot%" as written, and
                // the raw string is passed to GetIconFromLocation.
                var iconLocation = icon?.GetValue("", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(iconLocation)) continue;
                result.Add(new IconTarget
                {
                    Id = $"control-panel:{clsid}",
                    Kind = IconTargetKind.ShellRegistry,
                    GermanName = GermanControlPanelName(name),
                    EnglishName = name,
                    GermanDetail = $"Systemsteuerung · {clsid}",
                    EnglishDetail = $"Control Panel · {clsid}",
                    RegistrySubKey = $@"{ExplorerClsid}\{clsid}\DefaultIcon",
                    RegistryValueName = "",
                    Icon = ShellService.GetIconFromLocation(iconLocation) ?? ShellService.GetShellIcon(".ico", true)
                });
            }
            catch { }
        }
        // The administrative shortcuts are added after the CLSID entries, so their duplicate check
        // starts from the ids already present. The final sort by German name then mixes both kinds
        // together.
        AddAdministrativeToolShortcuts(result);
        return result.OrderBy(x => x.GermanName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Maps known English display names to German labels. Any other name is returned unchanged, so
    /// the German list can contain English names.
    /// </summary>
    static string GermanControlPanelName(string name) => name switch
    {
        "Power Options" => "Energieoptionen", "Taskbar" => "Taskleiste", "Credential Manager" => "Anmeldeinformationsverwaltung",
        "Set User Defaults" => "Standardprogramme", "Windows Defender Firewall" => "Windows Defender Firewall",
        "Phone and Modem Control Panel" => "Telefon und Modem", "User Accounts" => "Benutzerkonten",
        "Region and Language" => "Region und Sprache", "Mouse Control Panel" => "Maus", "Folder Options" => "Explorer-Optionen",
        "Keyboard Control Panel" => "Tastatur", "Device Manager" => "Geräte-Manager", "Programs and Features" => "Programme und Features",
        "Indexing Options Control Panel" => "Indizierungsoptionen", "Network and Sharing Center" => "Netzwerk- und Freigabecenter",
        "AutoPlay" => "Automatische Wiedergabe", "Sync Center Folder" => "Synchronisierungscenter", "System Recovery" => "Wiederherstellung",
        "Internet Options" => "Internetoptionen", "Device Center" => "Geräte und Drucker", "Color Management" => "Farbverwaltung",
        "System" => "System", "Security and Maintenance CPL" => "Sicherheit und Wartung", "Microsoft Windows Font Folder" => "Schriftarten",
        "Troubleshooting" => "Problembehandlung", "Text to Speech Control Panel" => "Sprachausgabe",
        "Windows Tools" => "Windows-Tools / Verwaltung", "Ease of Access" => "Erleichterte Bedienung",
        "Date and Time Control Panel" => "Datum und Uhrzeit", "Personalization Control Panel" => "Anpassung",
        "Sound Control Panel" => "Sound", "History Vault" => "Dateiversionsverlauf", "Pen and Touch Control Panel" => "Stift und Fingereingabe",
        "Storage Spaces" => "Speicherplätze", _ => name
    };

    /// <summary>
    /// Accepts subkey names with or without braces: Guid.TryParse checks the name with braces
    /// trimmed, and a name without a leading brace is stored wrapped, so "20D04FE0-…" becomes
    /// "{20D04FE0-…}". If a hive cannot be read, the set stays as it was.
    /// </summary>
    static void CollectControlPanelClsids(RegistryKey hive, HashSet<string> clsids)
    {
        try
        {
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ControlPanel\NameSpace");
            foreach (var raw in key?.GetSubKeyNames() ?? [])
                if (Guid.TryParse(raw.Trim('{', '}'), out _))
                    clsids.Add(raw.StartsWith('{') ? raw : "{" + raw + "}");
        }
        catch { }
    }

    /// <summary>
    /// Scans the machine-wide "Windows Tools" and "Administrative Tools" folders, then the per-user
    /// "Windows Tools" folder.
    /// </summary>
    static void AddAdministrativeToolShortcuts(List<IconTarget> result)
    {
        string[] roots =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Windows Tools"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Administrative Tools"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Windows Tools")
        };
        // Seeded with the ids already in the list, so later duplicates are dropped.
        var seen = new HashSet<string>(result.Select(x => x.Id), StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots.Where(Directory.Exists))
        foreach (var shortcut in EnumerateShortcutFilesSafe(root))
        {
            try
            {
                // The id is built from the lowercased file name alone; "Event Viewer.lnk" gives
                // "administration:event viewer". A shortcut with the same name in a later root is
                // therefore skipped, and the first root wins.
                var id = "administration:" + Path.GetFileNameWithoutExtension(shortcut).ToLowerInvariant();
                if (!seen.Add(id)) continue;
                var loc = GetShortcutIconLocation(shortcut);
                result.Add(new IconTarget
                {
                    Id = id,
                    Kind = IconTargetKind.Shortcut,
                    GermanName = Path.GetFileNameWithoutExtension(shortcut),
                    EnglishName = Path.GetFileNameWithoutExtension(shortcut),
                    GermanDetail = "Windows-Verwaltungswerkzeug · " + shortcut,
                    EnglishDetail = "Windows administration tool · " + shortcut,
                    Path = shortcut,
                    Icon = ShellService.GetIconFromLocation(loc) ?? ShellService.GetShellIcon(shortcut, false)
                });
            }
            catch { }
        }
    }

    /// <summary>
    /// Opens the machine key on each call. The entry shows the current machine value, or the
    /// fallback when the value is missing.
    /// </summary>
    static void AddMachineShellIcon(List<IconTarget> list, string id, string de, string en, string valueName, string fallback)
    {
        using var key = Registry.LocalMachine.OpenSubKey(MachineShellIcons);
        var location = key?.GetValue(valueName) as string ?? fallback;
        list.Add(new IconTarget
        {
            Id = "machine-shell:" + id,
            Kind = IconTargetKind.MachineShellIcon,
            GermanName = de,
            EnglishName = en,
            GermanDetail = "Globales Explorer-Icon (Administratorrechte)",
            EnglishDetail = "Global Explorer icon (administrator rights)",
            RegistrySubKey = MachineShellIcons,
            RegistryValueName = valueName,
            Icon = ShellService.GetIconFromLocation(location) ?? ShellService.GetShellIcon(Environment.GetFolderPath(Environment.SpecialFolder.Windows), false)
        });
    }

    static void AddDrive(List<IconTarget> list, DriveInfo drive)
    {
        // The letter is the first character of the root; "d:\" gives "D".
        var letter = drive.Name[..1].ToUpperInvariant();
        // The label reads, for example, "Data · Fixed · D:\", or "Removable · E:\" when the drive
        // is not ready or has no label. Any exception while querying the drive falls back to the
        // bare root name.
        string label; try { label = drive.IsReady ? drive.VolumeLabel : ""; label = string.IsNullOrWhiteSpace(label) ? $"{drive.DriveType} · {drive.Name}" : $"{label} · {drive.DriveType} · {drive.Name}"; } catch { label = drive.Name; }
        var currentLocation = ReadDriveIcon(letter);
        // The displayed icon is the current DriveIcons assignment when one is set and loads.
        // Otherwise it is the shell's own icon for the drive root.
        list.Add(new IconTarget
        {
            Id = "drive:" + letter,
            Kind = IconTargetKind.Drive,
            GermanName = "Laufwerk " + letter + ":",
            EnglishName = "Drive " + letter + ":",
            GermanDetail = label + " · Administratorrechte",
            EnglishDetail = label + " · administrator rights",
            Path = drive.Name,
            RegistrySubKey = DriveIcons + "\\" + letter + "\\DefaultIcon",
            Icon = !string.IsNullOrWhiteSpace(currentLocation) ? ShellService.GetIconFromLocation(currentLocation) ?? ShellService.GetShellIcon(drive.Name, false) : ShellService.GetShellIcon(drive.Name, false)
        });
    }
    /// <summary>
    /// Reads the requested DefaultIcon value and falls back to the default value when the named one
    /// is missing. The RegistrySubKey it stores points at the per-user Explorer path, not at the
    /// HKEY_CLASSES_ROOT key read here.
    /// </summary>
    static void AddShell(List<IconTarget> list, string id, string de, string en, string clsid, string value = "")
    {
        using var defaultIcon = Registry.ClassesRoot.OpenSubKey($@"CLSID\{clsid}\DefaultIcon");
        var iconLocation = defaultIcon?.GetValue(value) as string ?? defaultIcon?.GetValue("") as string;
        list.Add(new IconTarget { Id = "system:"+id, Kind = IconTargetKind.ShellRegistry, GermanName = de, EnglishName = en, GermanDetail = "Windows-Systemobjekt", EnglishDetail = "Windows system object", RegistrySubKey = ExplorerClsid+"\\"+clsid+"\\DefaultIcon", RegistryValueName = value, Icon = ShellService.GetIconFromLocation(iconLocation) ?? ShellService.GetShellIcon(".ico", true) });
    }
    static void AddFolder(List<IconTarget> list, string id, string de, string en, string path)
    {
        // Only existing folders become targets, so a profile without, for example, a Contacts
        // folder has no entry for it.
        if (Directory.Exists(path)) list.Add(new IconTarget { Id="folder:"+id, Kind=IconTargetKind.Folder, GermanName=de, EnglishName=en, GermanDetail=path, EnglishDetail=path, Path=path, Icon=ShellService.GetShellIcon(path,false) });
    }

    /// <summary>
    /// Walks the personal and the public Start menu recursively. Each Id is "app:" plus the full
    /// shortcut path, so shortcuts with the same name in both menus give two entries, told apart by
    /// area and relative path in the detail text. A failure on one shortcut skips it.
    /// </summary>
    public static List<IconTarget> LoadAppTargets()
    {
        var result = new List<IconTarget>();
        var roots = new[]
        {
            (Path: GetSpecialFolder(Environment.SpecialFolder.StartMenu, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu")), GermanArea: "Persönliches Startmenü", EnglishArea: "Personal Start menu"),
            (Path: GetSpecialFolder(Environment.SpecialFolder.CommonStartMenu, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "Start Menu")), GermanArea: "Öffentliches Startmenü", EnglishArea: "Public Start menu")
        };

        foreach (var (root, germanArea, englishArea) in roots)
        {
            if (!Directory.Exists(root)) continue;
            foreach (var shortcut in EnumerateShortcutFilesSafe(root))
            {
                try
                {
                    var shortcutIconLocation = GetShortcutIconLocation(shortcut);
                    result.Add(new IconTarget
                    {
                        Id = "app:" + shortcut,
                        Kind = IconTargetKind.Shortcut,
                        GermanName = Path.GetFileNameWithoutExtension(shortcut),
                        EnglishName = Path.GetFileNameWithoutExtension(shortcut),
                        GermanDetail = $"{germanArea} · {Path.GetRelativePath(root, shortcut)}",
                        EnglishDetail = $"{englishArea} · {Path.GetRelativePath(root, shortcut)}",
                        Path = shortcut,
                        Icon = ShellService.GetIconFromLocation(shortcutIconLocation) ?? ShellService.GetShellIcon(shortcut, false)
                    });
                }
                catch { }
            }
        }

        return result.OrderBy(x => x.GermanName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// GetFolderPath returns an empty string when a folder is unavailable, and the fallback is used
    /// in that case.
    /// </summary>
    static string GetSpecialFolder(Environment.SpecialFolder folder, string fallback)
    {
        var value = Environment.GetFolderPath(folder);
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and yields lazily, so directories are read
    /// only as the caller iterates. Each directory's .lnk files are yielded before its
    /// subdirectories are pushed. The last subdirectory pushed is visited first. An unreadable
    /// directory contributes nothing and does not end the walk.
    /// </summary>
    static IEnumerable<string> EnumerateShortcutFilesSafe(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            string[] shortcuts;
            try { shortcuts = Directory.GetFiles(current, "*.lnk", SearchOption.TopDirectoryOnly); }
            catch { shortcuts = []; }
            foreach (var shortcut in shortcuts) yield return shortcut;

            string[] directories;
            try { directories = Directory.GetDirectories(current, "*", SearchOption.TopDirectoryOnly); }
            catch { directories = []; }
            foreach (var directory in directories) pending.Push(directory);
        }
    }

    /// <summary>
    /// These extensions are always considered even when HKEY_CLASSES_ROOT lacks them. Each maps to
    /// fallback ProgIDs that ResolveFileTypeProgId tries in order. An empty array means there is no
    /// fallback, so that type appears only if the registry itself yields a ProgID.
    /// </summary>
    static readonly Dictionary<string, string[]> ImportantFileTypeProgIds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".txt"] = ["txtfilelegacy", "txtfile"], [".doc"] = ["Word.Document.8"],
        [".docx"] = ["Word.Document.12"], [".docm"] = ["Word.DocumentMacroEnabled.12"],
        [".dot"] = ["Word.Template.8"], [".dotx"] = ["Word.Template.12"],
        [".dotm"] = ["Word.TemplateMacroEnabled.12"], [".rtf"] = ["Word.RTF.8"],
        [".odt"] = ["Word.OpenDocumentText.12"], [".xls"] = ["Excel.Sheet.8"],
        [".xlsx"] = ["Excel.Sheet.12"], [".xlsm"] = ["Excel.SheetMacroEnabled.12"],
        [".xlsb"] = ["Excel.SheetBinaryMacroEnabled.12"], [".xlt"] = ["Excel.Template.8"],
        [".xltx"] = ["Excel.Template.12"], [".xltm"] = ["Excel.TemplateMacroEnabled.12"],
        [".xla"] = ["Excel.Addin"], [".xlam"] = ["Excel.AddInMacroEnabled.12"],
        [".csv"] = ["Excel.CSV"], [".ods"] = ["Excel.OpenDocumentSpreadsheet.12"],
        [".ppt"] = ["PowerPoint.Show.8"], [".pptx"] = ["PowerPoint.Show.12"],
        [".pptm"] = ["PowerPoint.ShowMacroEnabled.12"], [".pps"] = ["PowerPoint.SlideShow.8"],
        [".ppsx"] = ["PowerPoint.SlideShow.12"], [".ppsm"] = ["PowerPoint.SlideShowMacroEnabled.12"],
        [".pot"] = ["PowerPoint.Template.8"], [".potx"] = ["PowerPoint.Template.12"],
        [".potm"] = ["PowerPoint.TemplateMacroEnabled.12"], [".ppam"] = ["PowerPoint.Addin.12"],
        [".odp"] = ["PowerPoint.OpenDocumentPresentation.12"], [".thmx"] = ["OfficeTheme.12"],
        [".mdb"] = ["Access.Application.16"], [".accdb"] = ["Access.Application.16"], [".accde"] = ["Access.Application.16"], [".accdt"] = ["Access.Application.16"], [".accdr"] = ["Access.Application.16"],
        [".vsd"] = [], [".vsdx"] = [], [".vsdm"] = [], [".vss"] = [], [".vssx"] = [], [".vssm"] = [], [".vst"] = [], [".vstx"] = [], [".vstm"] = [], [".vdw"] = [],
        [".one"] = [], [".onetoc2"] = [], [".onepkg"] = [], [".pst"] = [], [".ost"] = [], [".msg"] = [], [".oft"] = [], [".mpp"] = [], [".mpt"] = [], [".pub"] = []
    };

    /// <summary>
    /// Combines the table's keys with HKEY_CLASSES_ROOT subkeys that start with "." and are 2 to 20
    /// characters long; ".x" passes and "." does not. Extensions are visited in sorted order, so
    /// the result is already alphabetical. Two extensions that resolve to the same ProgID share one
    /// RegistrySubKey and therefore one stored override.
    /// </summary>
    public static List<IconTarget> LoadFileTypeTargets()
    {
        var result = new List<IconTarget>();
        var extensions = new HashSet<string>(ImportantFileTypeProgIds.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var name in Registry.ClassesRoot.GetSubKeyNames().Where(x => x.StartsWith('.') && x.Length is > 1 and <= 20))
            extensions.Add(name);
        foreach (var extension in extensions.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            // ".exe" is skipped whatever the registry holds.
            if (extension.Equals(".exe", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                var progId = ResolveFileTypeProgId(extension);
                if (string.IsNullOrWhiteSpace(progId)) continue;
                using var key = Registry.ClassesRoot.OpenSubKey(progId);
                // When the ProgID key has no default value, the label falls back to "Text
                // document" for .txt and to "Microsoft Office" plus the extension otherwise.
                var label = key?.GetValue("") as string ?? (extension.Equals(".txt", StringComparison.OrdinalIgnoreCase) ? "Text document" : "Microsoft Office " + extension);
                var iconLocation = ReadFileTypeIcon(progId);
                result.Add(new IconTarget
                {
                    Id = "filetype:" + extension,
                    Kind = IconTargetKind.FileType,
                    GermanName = extension,
                    EnglishName = extension,
                    GermanDetail = label + " · " + progId,
                    EnglishDetail = label + " · " + progId,
                    RegistrySubKey = @"Software\Classes\" + progId + @"\DefaultIcon",
                    Icon = (!string.IsNullOrWhiteSpace(iconLocation) ? ShellService.GetIconFromLocation(iconLocation) : null) ?? ShellService.GetShellIcon(extension, true)
                });
            }
            catch { }
        }
        return result;
    }

    /// <summary>
    /// Tries sources in order: the user's Explorer choice, then the extension's default ProgID,
    /// then the first OpenWithProgids entry whose class key exists, then the fixed table. Finally
    /// it returns "txtfilelegacy" for .txt, or null. Only the UserChoice read is guarded, so later
    /// registry exceptions reach the caller, which skips the extension.
    /// </summary>
    static string? ResolveFileTypeProgId(string extension)
    {
        try
        {
            using var choice = Registry.CurrentUser.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{extension}\UserChoice");
            var userChoice = choice?.GetValue("ProgId") as string;
            if (!string.IsNullOrWhiteSpace(userChoice)) return userChoice;
        }
        catch { }

        using var classRoot = Registry.ClassesRoot.OpenSubKey(extension);
        var defaultProgId = classRoot?.GetValue("") as string;
        if (!string.IsNullOrWhiteSpace(defaultProgId)) return defaultProgId;

        using var openWith = classRoot?.OpenSubKey("OpenWithProgids");
        // Value names under OpenWithProgids are ProgIDs. Empty names, including the default value,
        // are skipped.
        foreach (var candidate in openWith?.GetValueNames() ?? [])
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            using var progIdKey = Registry.ClassesRoot.OpenSubKey(candidate);
            if (progIdKey is not null) return candidate;
        }

        if (ImportantFileTypeProgIds.TryGetValue(extension, out var known))
        {
            foreach (var candidate in known)
            {
                using var progIdKey = Registry.ClassesRoot.OpenSubKey(candidate);
                if (progIdKey is not null) return candidate;
            }
        }

        // ".txt" gets this ProgID even when no such class key exists.
        return extension.Equals(".txt", StringComparison.OrdinalIgnoreCase) ? "txtfilelegacy" : null;
    }

    /// <summary>
    /// A per-user override under Software\Classes wins over the HKEY_CLASSES_ROOT entry. Values are
    /// read with default options, so expandable strings come back expanded.
    /// </summary>
    static string? ReadFileTypeIcon(string progId)
    {
        using var user = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{progId}\DefaultIcon");
        var userValue = user?.GetValue("") as string;
        if (!string.IsNullOrWhiteSpace(userValue)) return userValue;
        using var machine = Registry.ClassesRoot.OpenSubKey($@"{progId}\DefaultIcon");
        return machine?.GetValue("") as string;
    }

    /// <summary>
    /// Every kind stores the icon as "path,0", that is, the icon at index 0 of the given file.
    /// Folder and Shortcut targets require Path to be set.
    /// </summary>
    public static void Apply(IconTarget target, string iconPath)
    {
        switch (target.Kind)
        {
            case IconTargetKind.ShellRegistry:
            case IconTargetKind.FileType:
                // CreateSubKey creates any missing part of the per-user path. A RegistryValueName
                // of "" writes the key's default value.
                using (var key = Registry.CurrentUser.CreateSubKey(target.RegistrySubKey))
                    key.SetValue(target.RegistryValueName, iconPath + ",0", RegistryValueKind.String);
                break;
            case IconTargetKind.MachineShellIcon:
                // The current machine value is recorded before it is overwritten, so
                // ResetMachineShellIcon can restore it.
                OriginalValueStore.Capture(target.Id, ReadMachineShellIcon(target.RegistryValueName));
                SetMachineShellIcon(target.RegistryValueName, iconPath);
                break;
            case IconTargetKind.Drive:
                // Drive ids have the form "drive:X", and the six-character prefix is cut off to
                // leave the letter; for example, "drive:C" gives "C". The same slice appears in
                // Reset, IsManaged, HasCustomAssignment and CurrentIconPath. As for machine shell
                // icons, the existing value is captured first, so that ResetDriveIcon restores it.
                OriginalValueStore.Capture(target.Id, ReadDriveIcon(target.Id[6..]));
                SetDriveIcon(target.Id[6..], iconPath);
                break;
            // Folder and shortcut changes record nothing first. Their reset removes the assignment
            // instead of restoring a prior one.
            case IconTargetKind.Folder: SetFolderIcon(target.Path!, iconPath); break;
            case IconTargetKind.Shortcut: SetShortcutIcon(target.Path!, iconPath); break;
        }
        ShellService.RefreshIcons();
    }
    /// <summary>
    /// For registry kinds, only the per-user value is deleted, and a missing key or value is
    /// ignored; the HKEY_CLASSES_ROOT default then shows again. Folders lose their desktop.ini icon
    /// lines, and shortcuts get an empty IconLocation.
    /// </summary>
    public static void Reset(IconTarget target)
    {
        switch (target.Kind)
        {
            case IconTargetKind.ShellRegistry:
            case IconTargetKind.FileType:
                using (var key = Registry.CurrentUser.OpenSubKey(target.RegistrySubKey, true)) key?.DeleteValue(target.RegistryValueName, false);
                break;
            case IconTargetKind.MachineShellIcon:
                ResetMachineShellIcon(target.Id, target.RegistryValueName);
                break;
            case IconTargetKind.Drive:
                ResetDriveIcon(target.Id, target.Id[6..]);
                break;
            case IconTargetKind.Folder: RemoveFolderIcon(target.Path!); break;
            case IconTargetKind.Shortcut: SetShortcutIcon(target.Path!, string.Empty); break;
        }
        ShellService.RefreshIcons();
    }

    public static bool IsManaged(IconTarget target)
    {
        try
        {
            // Reads only the stored override for each kind, with no fallback to HKEY_CLASSES_ROOT
            // defaults. A registry target without a per-user value therefore yields null and
            // counts as unmanaged.
            var current = target.Kind switch
            {
                IconTargetKind.ShellRegistry or IconTargetKind.FileType => GetRegistryIcon(target),
                IconTargetKind.MachineShellIcon => ReadMachineShellIcon(target.RegistryValueName),
                IconTargetKind.Drive => ReadDriveIcon(target.Id[6..]),
                IconTargetKind.Folder => File.Exists(Path.Combine(target.Path!, "desktop.ini")) ? File.ReadAllText(Path.Combine(target.Path!, "desktop.ini")) : null,
                IconTargetKind.Shortcut => GetShortcutIconLocation(target.Path!),
                _ => null
            };
            // A target counts as managed when its current icon string contains the app's own icon
            // folder path, compared without regard to case. Folders are checked against the whole
            // desktop.ini text, which names the icon that SetFolderIcon copied into the folder by
            // its ".IconChanger2026-" prefix. Any read failure is reported as false.
            return current?.Contains(target.Kind is IconTargetKind.Folder ? ".IconChanger2026-" : ManagedIconFolder, StringComparison.OrdinalIgnoreCase) == true;
        }
        catch { return false; }
    }

    /// <summary>
    /// True whenever any value is stored, whatever wrote it. Unlike IsManaged, read failures are
    /// not caught and reach the caller; an invalid drive letter, for example, throws
    /// ArgumentException.
    /// </summary>
    public static bool HasCustomAssignment(IconTarget target)
    {
        return target.Kind switch
        {
            IconTargetKind.ShellRegistry or IconTargetKind.FileType => !string.IsNullOrWhiteSpace(GetRegistryIcon(target)),
            IconTargetKind.MachineShellIcon => !string.IsNullOrWhiteSpace(ReadMachineShellIcon(target.RegistryValueName)),
            IconTargetKind.Drive => !string.IsNullOrWhiteSpace(ReadDriveIcon(target.Id[6..])),
            IconTargetKind.Folder => !string.IsNullOrWhiteSpace(ReadFolderIcon(target.Path!)),
            IconTargetKind.Shortcut => !string.IsNullOrWhiteSpace(ShortcutService.GetIconLocation(target.Path!)),
            _ => false
        };
    }

    /// <summary>
    /// Reads only below HKEY_CURRENT_USER and returns null when the key or the value is missing.
    /// </summary>
    static string? GetRegistryIcon(IconTarget target)
    {
        using var key = Registry.CurrentUser.OpenSubKey(target.RegistrySubKey);
        return key?.GetValue(target.RegistryValueName) as string;
    }

    /// <summary>
    /// For registry kinds, falls back to the system default when no override exists. The other
    /// kinds report only what is stored, or null.
    /// </summary>
    public static string? CurrentIconPath(IconTarget target)
    {
        return target.Kind switch
        {
            IconTargetKind.ShellRegistry or IconTargetKind.FileType => GetEffectiveRegistryIcon(target),
            IconTargetKind.MachineShellIcon => ReadMachineShellIcon(target.RegistryValueName),
            IconTargetKind.Drive => ReadDriveIcon(target.Id[6..]),
            IconTargetKind.Folder => ReadFolderIcon(target.Path!),
            IconTargetKind.Shortcut => ShortcutService.GetIconLocation(target.Path!),
            _ => null
        };
    }

    /// <summary>
    /// Maps the per-user path to its HKEY_CLASSES_ROOT counterpart.
    /// "Software\Classes\txtfile\DefaultIcon" becomes "txtfile\DefaultIcon", and the Explorer CLSID
    /// path becomes "CLSID\{…}\DefaultIcon". The named value is tried first, then the default
    /// value; the Recycle Bin "full" entry, for example, falls back to the default when "full" is
    /// absent.
    /// </summary>
    static string? GetEffectiveRegistryIcon(IconTarget target)
    {
        var current = GetRegistryIcon(target);
        if (!string.IsNullOrWhiteSpace(current)) return current;
        if (string.IsNullOrWhiteSpace(target.RegistrySubKey)) return null;

        string? hkcrSubKey = target.RegistrySubKey.StartsWith(@"Software\Classes\", StringComparison.OrdinalIgnoreCase)
            ? target.RegistrySubKey[@"Software\Classes\".Length..]
            : target.RegistrySubKey.StartsWith(ExplorerClsid + @"\", StringComparison.OrdinalIgnoreCase)
                ? "CLSID\\" + target.RegistrySubKey[(ExplorerClsid.Length + 1)..]
                : null;
        if (hkcrSubKey is null) return null;

        using var machine = Registry.ClassesRoot.OpenSubKey(hkcrSubKey);
        return machine?.GetValue(target.RegistryValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string
            ?? machine?.GetValue("", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
    }
    /// <summary>
    /// Uses the first IconResource line anywhere in desktop.ini. It drops the 13-character key,
    /// keeps the text before the first comma, and strips spaces and quotes. A relative name is
    /// resolved against the folder, so "IconResource=icon.ico,0" gives "&lt;folder&gt;\icon.ico". A
    /// file with only IconFile lines yields null.
    /// </summary>
    static string? ReadFolderIcon(string folder)
    {
        var ini = Path.Combine(folder, "desktop.ini");
        if (!File.Exists(ini)) return null;
        var line = File.ReadLines(ini).FirstOrDefault(x => x.StartsWith("IconResource=", StringComparison.OrdinalIgnoreCase));
        if (line is not null)
        {
            var path = line[13..].Split(',')[0].Trim().Trim('"');
            return Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(folder, path));
        }
        return null;
    }

    /// <summary>
    /// Returns null when the key or the value is missing.
    /// </summary>
    public static string? ReadMachineShellIcon(string valueName)
    {
        using var key = Registry.LocalMachine.OpenSubKey(MachineShellIcons);
        return key?.GetValue(valueName) as string;
    }
    /// <summary>
    /// Writes below HKEY_LOCAL_MACHINE, which needs administrator rights; otherwise the registry
    /// call throws before anything else happens. The refresh here runs in addition to the one at
    /// the end of Apply.
    /// </summary>
    public static void SetMachineShellIcon(string valueName, string iconPath)
    {
        using var key = Registry.LocalMachine.CreateSubKey(MachineShellIcons);
        key.SetValue(valueName, iconPath + ",0", RegistryValueKind.String);
        GeneralFolderIconService.Apply(valueName, iconPath);
        ShellService.RefreshIcons();
    }
    /// <summary>
    /// Restores the recorded original when one exists and is not null. Otherwise the value is
    /// deleted, which includes the case where no value existed at capture time. The record is
    /// removed either way, so a second reset deletes the value.
    /// </summary>
    public static void ResetMachineShellIcon(string id, string valueName)
    {
        using var key = Registry.LocalMachine.CreateSubKey(MachineShellIcons);
        if (OriginalValueStore.TryGet(id, out var original) && original is not null)
            key.SetValue(valueName, original, RegistryValueKind.String);
        else
            key.DeleteValue(valueName, false);
        OriginalValueStore.Remove(id);
        GeneralFolderIconService.Reset(valueName);
        ShellService.RefreshIcons();
    }

    /// <summary>
    /// The letter is normalized first, and an invalid letter throws ArgumentException. The value is
    /// read unexpanded.
    /// </summary>
    public static string? ReadDriveIcon(string letter)
    {
        using var key = Registry.LocalMachine.OpenSubKey(DriveIcons + "\\" + NormalizeDriveLetter(letter) + "\\DefaultIcon");
        return key?.GetValue("", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
    }
    public static void SetDriveIcon(string letter, string iconPath)
    {
        // Creates the letter subkey and its DefaultIcon subkey if missing, below
        // HKEY_LOCAL_MACHINE.
        using var key = Registry.LocalMachine.CreateSubKey(DriveIcons + "\\" + NormalizeDriveLetter(letter) + "\\DefaultIcon");
        key.SetValue("", iconPath + ",0", RegistryValueKind.String);
        ShellService.RefreshIcons();
    }
    /// <summary>
    /// With a recorded original, the DefaultIcon value is rewritten. Otherwise the whole
    /// DefaultIcon subkey is removed while the letter subkey stays. If the letter subkey does not
    /// exist, nothing is removed.
    /// </summary>
    public static void ResetDriveIcon(string id, string letter)
    {
        var normalized = NormalizeDriveLetter(letter);
        if (OriginalValueStore.TryGet(id, out var original) && original is not null)
        {
            using var key = Registry.LocalMachine.CreateSubKey(DriveIcons + "\\" + normalized + "\\DefaultIcon");
            key.SetValue("", original, RegistryValueKind.String);
        }
        else
        {
            using var parent = Registry.LocalMachine.OpenSubKey(DriveIcons + "\\" + normalized, true);
            parent?.DeleteSubKeyTree("DefaultIcon", false);
        }
        OriginalValueStore.Remove(id);
        ShellService.RefreshIcons();
    }
    private static string NormalizeDriveLetter(string letter)
    {
        // Accepts forms such as " c:\ " or "C:", which both give "C". Any result that is not a
        // single letter A to Z, such as "CD" or "1", throws.
        var value = letter.Trim().TrimEnd(':', '\\').ToUpperInvariant();
        if (value.Length != 1 || value[0] is < 'A' or > 'Z') throw new ArgumentException("Invalid drive letter.", nameof(letter));
        return value;
    }

    public static void SetFolderIcon(string folder, string iconPath)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
        if (!File.Exists(iconPath)) throw new FileNotFoundException("Icon file not found.", iconPath);

        // The copy's name comes from the first 16 hex digits of the icon's SHA-256 hash.
        // Reapplying the same icon reuses the name, and different icons get different names.
        string iconFileName = ".IconChanger2026-" + System.Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(iconPath))).Substring(0, 16) + ".ico";
        string iconDestination = Path.Combine(folder, iconFileName);
        var icon = File.ReadAllBytes(iconPath);
        // The bytes go to a uniquely named temporary file in the same folder and are then moved
        // over the destination. The finally block deletes the temporary file when the move did not
        // happen.
        string iconTemporary = Path.Combine(folder, ".IconChanger2026-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllBytes(iconTemporary, icon);
            // A copy left by an earlier assignment carries Hidden and System, so its attributes
            // are reset to Normal before it is replaced.
            if (File.Exists(iconDestination)) File.SetAttributes(iconDestination, FileAttributes.Normal);
            File.Move(iconTemporary, iconDestination, true);
        }
        finally
        {
            if (File.Exists(iconTemporary)) File.Delete(iconTemporary);
        }
        File.SetAttributes(iconDestination, File.GetAttributes(iconDestination) | FileAttributes.Hidden | FileAttributes.System);

        // The icon file is given relative to the folder, so desktop.ini refers to the copy inside
        // it. The character count includes the terminating null: 17 prefix characters, 16 hex
        // digits and ".ico" make 37, so cchIconFile is 38.
        var settings = new SHFOLDERCUSTOMSETTINGS
        {
            dwSize = (uint)Marshal.SizeOf<SHFOLDERCUSTOMSETTINGS>(),
            dwMask = FCSM_ICONFILE,
            pszIconFile = iconFileName,
            cchIconFile = (uint)(iconFileName.Length + 1),
            iIconIndex = 0
        };

        // A negative HRESULT is turned into an exception. Even on success, a missing desktop.ini
        // raises IOException below.
        int hr = SHGetSetFolderCustomSettings(ref settings, folder, FCS_FORCEWRITE);
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);

        string desktopIni = Path.Combine(folder, "desktop.ini");
        if (!File.Exists(desktopIni))
            throw new IOException("Windows did not create desktop.ini for this folder.");

        FolderAppearanceService.CompleteFolderAssignment(folder, iconDestination);

        // Explorer reads desktop.ini only in folders marked ReadOnly or System, so the folder gets
        // ReadOnly and desktop.ini is hidden.
        File.SetAttributes(desktopIni, File.GetAttributes(desktopIni) | FileAttributes.Hidden | FileAttributes.System);
        File.SetAttributes(folder, File.GetAttributes(folder) | FileAttributes.ReadOnly);
        NotifyFolderChanged(folder);
    }

    /// <summary>
    /// Does nothing when desktop.ini is missing. Otherwise it clears the blocking attributes,
    /// removes the icon lines from [.ShellClassInfo], rewrites the file as UTF-16, then restores
    /// the original attributes plus Hidden and System. The folder's own attributes and the rest of
    /// desktop.ini are kept.
    /// </summary>
    public static void RemoveFolderIcon(string folder)
    {
        var desktopIni = Path.Combine(folder, "desktop.ini");
        if (File.Exists(desktopIni))
        {
            var attributes = File.GetAttributes(desktopIni);
            File.SetAttributes(desktopIni, attributes & ~(FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReadOnly));
            var lines = ReadDesktopIni(desktopIni);
            UpdateShellSection(lines, null);
            File.WriteAllLines(desktopIni, lines, Encoding.Unicode);
            File.SetAttributes(desktopIni, attributes | FileAttributes.Hidden | FileAttributes.System);
            // Deletes every copied icon file in the folder, not just the current one. A failure on
            // one file is ignored.
            foreach (var iconFile in Directory.EnumerateFiles(folder, ".IconChanger2026-*.ico", SearchOption.TopDirectoryOnly))
            {
                try { File.SetAttributes(iconFile, FileAttributes.Normal); File.Delete(iconFile); } catch { }
            }
            NotifyFolderChanged(folder);
        }
    }

    /// <summary>
    /// Sends two change notifications for the folder, then one for its parent, so the parent's view
    /// redraws the folder's icon. A drive root has no parent and skips that step.
    /// </summary>
    static void NotifyFolderChanged(string folder)
    {
        SHChangeNotifyPath(0x00002000, 0x2005, folder, 0);
        SHChangeNotifyPath(0x00001000, 0x2005, folder, 0);
        var parent = Directory.GetParent(folder)?.FullName;
        if (!string.IsNullOrWhiteSpace(parent)) SHChangeNotifyPath(0x00001000, 0x2005, parent, 0);
        ShellService.RefreshIcons();
    }

    /// <summary>
    /// Byte order marks are detected, so UTF-16 files such as the one RemoveFolderIcon writes are
    /// read correctly; files without one are read as UTF-8. Lines come back without terminators.
    /// </summary>
    internal static List<string> ReadDesktopIni(string path)
    {
        using var reader = new StreamReader(path, Encoding.UTF8, true);
        var lines = new List<string>();
        for (string? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
            lines.Add(line);
        return lines;
    }

    /// <summary>
    /// Finds the [.ShellClassInfo] header, ignoring case and surrounding spaces, or inserts one at
    /// the top. Icon lines are removed only between that header and the next section. The loop runs
    /// backwards so RemoveAt does not shift lines not yet checked. Keys are matched at the start of
    /// the line, so indented ones stay. With replacement "IconResource=c.ico,0",
    /// ["[.ShellClassInfo]","IconResource=a.ico,0","[X]","IconFile=b"] becomes
    /// ["[.ShellClassInfo]","IconResource=c.ico,0","[X]","IconFile=b"]. A null replacement only
    /// removes.
    /// </summary>
    internal static void UpdateShellSection(List<string> lines, string? replacement)
    {
        int section = lines.FindIndex(x => x.Trim().Equals("[.ShellClassInfo]", StringComparison.OrdinalIgnoreCase));
        if (section < 0)
        {
            lines.Insert(0, "[.ShellClassInfo]");
            section = 0;
        }
        int end = lines.FindIndex(section + 1, x => x.TrimStart().StartsWith('['));
        if (end < 0) end = lines.Count;
        for (int i = end - 1; i > section; i--)
            if (lines[i].StartsWith("IconResource=", StringComparison.OrdinalIgnoreCase) ||
                lines[i].StartsWith("IconFile=", StringComparison.OrdinalIgnoreCase) ||
                lines[i].StartsWith("IconIndex=", StringComparison.OrdinalIgnoreCase))
                lines.RemoveAt(i);
        if (replacement is not null) lines.Insert(section + 1, replacement);
    }

    /// <summary>
    /// An empty path writes an empty location; any other path gets ",0" appended.
    /// </summary>
    public static void SetShortcutIcon(string shortcutPath, string iconPath) =>
        SetShortcutIconLocation(shortcutPath, string.IsNullOrEmpty(iconPath) ? "" : iconPath + ",0");

    /// <summary>Writes an IconLocation in the "file,index" form as it is.</summary>
    internal static void SetShortcutIconLocation(string shortcutPath, string location)
    {
        // Binds late to Windows Script Host by ProgID and throws when it is not registered.
        // CreateShortcut returns an object for the path, the IconLocation property is set on it,
        // and Save writes it to disk. The finally block releases both COM objects even when a step
        // fails.
        var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows Script Host is unavailable.");
        object? shell = null;
        object? shortcut = null;
        try
        {
            shell = Activator.CreateInstance(type)!;
            shortcut = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath })!;
            var shortcutType = shortcut.GetType();
            shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { location });
            shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
        }
        finally
        {
            if (shortcut is not null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
            if (shell is not null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }

    internal static string? GetShortcutIconLocation(string shortcutPath)
    {
        // Returns null instead of throwing when Windows Script Host is not registered. Other COM
        // errors propagate; the loaders and IsManaged catch them per entry.
        var type = Type.GetTypeFromProgID("WScript.Shell");
        if (type is null) return null;
        object? shell = null;
        object? shortcut = null;
        try
        {
            shell = Activator.CreateInstance(type)!;
            shortcut = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath })!;
            return shortcut.GetType().InvokeMember("IconLocation", BindingFlags.GetProperty, null, shortcut, null) as string;
        }
        finally
        {
            if (shortcut is not null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
            if (shell is not null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }
}
