using Microsoft.Win32;

namespace IconChanger2026.PackageBuilder;

/// <summary>
/// The builder's targets. Ids, names, CLSIDs and known folders are the ones TargetService uses;
/// minimum edition ranks follow ProfileService (Light: shortcuts and the five basic system
/// objects; Pro: file types, drives and the other system icons; Ultra: folders and docks). File
/// types and drives that are not listed are made on demand.
/// </summary>
internal static class TargetCatalog
{
    const string ExplorerClsid = @"Software\Microsoft\Windows\CurrentVersion\Explorer\CLSID\";
    const string ShellIcons = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Icons|";
    const string StartMenu = @"%ProgramData%\Microsoft\Windows\Start Menu\Programs\";

    /// <summary>
    /// Ids of the classic app that name the same targets.
    /// </summary>
    static readonly Dictionary<string, string> LegacyIds = new(StringComparer.OrdinalIgnoreCase) { ["system:thispc"] = "system:this-pc", ["system:userfiles"] = "system:user-files" };

    public static IReadOnlyList<TargetDefinition> All { get; } = Build();

    static List<TargetDefinition> Build()
    {
        var list = new List<TargetDefinition>();
        void Add(string category, string target, string variant, string id, string kind, string de, string en, string locator, int rank, string[] aliases, string? targetPath = null)
            => list.Add(new(category, target, variant, id, kind, de, en, locator, rank, aliases, targetPath));
        void Shell(string id, string target, string variant, string de, string en, string clsid, string value, int rank, params string[] aliases)
            => Add("system", target, variant, "system:" + id, "ShellRegistry", de, en, ExplorerClsid + clsid + @"\DefaultIcon|" + value, rank, aliases);
        void MachineShell(string id, string target, string variant, string de, string en, string valueName, params string[] aliases)
            => Add("system", target, variant, "machine-shell:" + id, "MachineShellIcon", de, en, ShellIcons + valueName, 2, aliases);
        void Slot(string target, string de, string en, string valueName, params string[] aliases)
            => MachineShell("iconpackager-" + target, target, "base", de, en, valueName, aliases);
        void Folder(string target, string de, string en, string path)
            => Add("folder", target, "base", "folder:" + target, "Folder", de, en, path, 3, []);
        void App(string target, string name, params string[] aliases)
            => Add("app", target, "base", "shortcut:portable:" + target, "Shortcut", name, name, StartMenu + name + ".lnk", 1, aliases);
        void FileType(string extension, string progId)
            => Add("filetype", extension, "base", "filetype:." + extension, "FileType", "." + extension, "." + extension, @"Software\Classes\" + progId + @"\DefaultIcon|", 2, []);
        void IconPackagerSlot(string target, string de, string en, string section, string key)
            => Add("iconpackager", target, "base", "iconpackager:" + target, "IconPackagerOnly", de, en, section + "|" + key, 3, []);

        Shell("this-pc", "this-pc", "base", "Arbeitsplatz / Dieser PC", "This PC", "{20D04FE0-3AEA-1069-A2D8-08002B30309D}", "", 1, "computer", "my computer", "arbeitsplatz");
        Shell("network", "network", "base", "Netzwerk", "Network", "{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}", "", 1, "netzwerk");
        Shell("user-files", "user-files", "base", "Benutzerdateien", "User files", "{59031A47-3F72-44A7-89C5-5595FE6B30EE}", "", 1);
        Shell("recycle-empty", "recycle-bin", "empty", "Papierkorb – leer", "Recycle Bin – empty", "{645FF040-5081-101B-9F08-00AA002F954E}", "empty", 1);
        Shell("recycle-full", "recycle-bin", "full", "Papierkorb – voll", "Recycle Bin – full", "{645FF040-5081-101B-9F08-00AA002F954E}", "full", 1);
        Shell("control", "control-panel", "base", "Systemsteuerung", "Control Panel", "{26EE0668-A00A-44D7-9371-BEB064C98683}", "", 2);
        Shell("internet", "internet", "base", "Internet", "Internet", "{871C5380-42A0-1069-A2EA-08002B30309D}", "", 2);
        Shell("libraries", "libraries", "base", "Bibliotheken", "Libraries", "{031E4825-7B94-4dc3-B131-E946B44C8DD5}", "", 2);
        MachineShell("folder", "folder", "base", "Ordner", "Folder", "3");
        MachineShell("folder-open", "folder-open", "base", "Ordner offen", "Open folder", "4", "open folder");
        MachineShell("livefolder-front", "live-folder", "front", "Live Folder – Vorderseite", "Live Folder – front", "livefolder_front");
        MachineShell("livefolder-back", "live-folder", "back", "Live Folder – Rückseite", "Live Folder – back", "livefolder_back");
        MachineShell("livefolder-data", "live-folder", "data", "Live Folder – Inhalt", "Live Folder – content", "livefolder_data");
        // The Shell Icons slots that IconPackager themes name (see IconPackagerExportService's
        // legacy shell slot table).
        Slot("document", "Dokument", "Document", "1");
        Slot("application", "Anwendung", "Application", "2");
        Slot("drive-removable", "Wechseldatenträger", "Removable drive", "7", "removable drive");
        Slot("drive-hard", "Festplatte", "Hard drive", "8", "hard drive");
        Slot("drive-system", "Systemlaufwerk", "System drive", "107", "hard drive system");
        Slot("drive-network", "Netzlaufwerk", "Network drive", "9", "network drive");
        Slot("drive-network-offline", "Netzlaufwerk – getrennt", "Network drive – offline", "10", "network drive offline");
        Slot("drive-cd", "CD-/DVD-Laufwerk", "CD/DVD drive", "11", "cdrom");
        Slot("drive-ram", "RAM-Laufwerk", "RAM drive", "12", "ram drive");
        Slot("printer", "Drucker", "Printer", "16");
        Slot("search", "Suche", "Search", "22");
        Slot("help", "Hilfe", "Help", "23");
        Slot("run", "Ausführen", "Run", "24");
        Slot("shortcut-overlay", "Verknüpfungspfeil", "Shortcut overlay", "29");

        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string publicRoot = Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public";
        Folder("desktop", "Desktop", "Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        Folder("documents", "Dokumente", "Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        Folder("downloads", "Downloads", "Downloads", Path.Combine(profile, "Downloads"));
        Folder("pictures", "Bilder", "Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        Folder("music", "Musik", "Music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
        Folder("videos", "Videos", "Videos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        Folder("public-documents", "Öffentliche Dokumente", "Public Documents", Path.Combine(publicRoot, "Documents"));
        Folder("public-pictures", "Öffentliche Bilder", "Public Pictures", Path.Combine(publicRoot, "Pictures"));
        Folder("public-music", "Öffentliche Musik", "Public Music", Path.Combine(publicRoot, "Music"));
        Folder("public-videos", "Öffentliche Videos", "Public Videos", Path.Combine(publicRoot, "Videos"));

        // The Office apps that DockAppNameMatcher knows, with their executable names as aliases.
        App("word", "Word", "msword", "winword");
        App("excel", "Excel");
        App("powerpoint", "PowerPoint", "powerpnt");
        App("outlook", "Outlook");
        App("onenote", "OneNote");
        App("access", "Access", "msaccess");
        App("publisher", "Publisher", "mspub");
        App("visio", "Visio");
        App("project", "Project", "winproj");
        Add("app", "calculator", "base", "shortcut:portable:calculator", "Shortcut", "Rechner", "Calculator", "", 1, ["calc"], "calc.exe");
        // UniGetUI was called WingetUI before, and icon sets still name its file after that.
        App("unigetui", "UniGetUI", "wingetui");

        FileType("txt", "txtfile");
        FileType("docx", "Word.Document.12");

        IconPackagerSlot("vista-home-system-and-maintenance", "Systemsteuerung (Vista) – System und Wartung", "Control Panel (Vista) – System and Maintenance", "Control Panel Icons (Vista Control Panel Home)", "System and Maintenance");
        IconPackagerSlot("vista-classic-system", "Systemsteuerung (Vista, klassisch) – System", "Control Panel (Vista classic) – System", "Control Panel Icons (Vista Classic View)", "System");
        return list;
    }

    /// <summary>
    /// The listed targets, the discovered dock tiles and the extra ones, each Id once (the first
    /// one wins).
    /// </summary>
    public static IReadOnlyList<TargetDefinition> CompleteCatalog(IEnumerable<TargetDefinition>? extra = null) =>
        All.Concat(PortableDockDiscoveryService.Load()).Concat(extra ?? []).DistinctBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// An Id (legacy ids of the classic app included), a canonical key "category:target:variant",
    /// or "filetype:.ext".
    /// </summary>
    public static TargetDefinition? ResolveKey(string key)
    {
        string id = LegacyIds.GetValueOrDefault(key.Trim(), key.Trim());
        return All.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase) || x.CanonicalKey.Equals(id, StringComparison.OrdinalIgnoreCase))
            ?? (id.StartsWith("filetype:.", StringComparison.OrdinalIgnoreCase) ? ResolveCanonical("filetype", id[10..], "base") : null);
    }

    /// <summary>
    /// The short prefixes sys, fldr, file and app. The name is compared without separators against
    /// the target, the end of the Id, the English name and the aliases: "thispc", "this-pc" and
    /// "computer" all give system:this-pc.
    /// </summary>
    public static TargetDefinition? ResolvePrefixed(string prefix, string name)
    {
        string? category = prefix.ToLowerInvariant() switch { "sys" => "system", "fldr" => "folder", "app" => "app", "file" => "filetype", _ => null };
        if (category == "filetype") return ResolveCanonical("filetype", name, "base");
        string key = Key(name);
        return category is null || key.Length == 0 ? null : All.FirstOrDefault(x => x.Category == category &&
            new[] { x.Target, x.Id[(x.Id.LastIndexOf(':') + 1)..], x.NameEn }.Concat(x.Aliases).Any(alias => Key(alias) == key));
    }

    /// <summary>
    /// A listed target, or a file type (lower-cased) or drive letter made on demand.
    /// </summary>
    public static TargetDefinition? ResolveCanonical(string category, string target, string variant)
    {
        TargetDefinition? listed = All.FirstOrDefault(x => x.Category.Equals(category, StringComparison.OrdinalIgnoreCase)
            && x.Target.Equals(target.Trim().TrimStart('.'), StringComparison.OrdinalIgnoreCase) && x.Variant.Equals(variant, StringComparison.OrdinalIgnoreCase));
        if (listed is not null || !variant.Equals("base", StringComparison.OrdinalIgnoreCase)) return listed;
        string value = target.Trim().TrimStart('.').ToLowerInvariant();
        if (category.Equals("filetype", StringComparison.OrdinalIgnoreCase) && value.Length is >= 1 and <= 64 && value.All(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '+'))
            return new("filetype", value, "base", "filetype:." + value, "FileType", "." + value, "." + value, @"Software\Classes\" + (ProgId(value) ?? "." + value) + @"\DefaultIcon|", 2, []);
        string letter = value.ToUpperInvariant();
        return category.Equals("drive", StringComparison.OrdinalIgnoreCase) && letter.Length == 1 && letter[0] is >= 'A' and <= 'Z'
            ? new("drive", letter, "base", "drive:" + letter, "Drive", "Laufwerk " + letter + ":", "Drive " + letter + ":", letter + @":\", 2, [])
            : null;
    }

    /// <summary>
    /// The target whose IconPackager slots (as IconPackagerExportService writes them) include this
    /// section and key.
    /// </summary>
    public static TargetDefinition? ResolveIconPackagerSlot(string section, string key) =>
        All.FirstOrDefault(x => IconPackagerExportService.TryMap(x, out var slots, out _)
            && slots.Any(slot => slot.Section.Equals(section, StringComparison.OrdinalIgnoreCase) && slot.Key.Equals(key, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// A listed file type, or an extension registered on this system.
    /// </summary>
    public static bool IsKnownFileType(string name)
    {
        string value = name.Trim().TrimStart('.');
        return All.Any(x => x.Category == "filetype" && x.Target.Equals(value, StringComparison.OrdinalIgnoreCase)) || ProgId(value) is not null;
    }

    public static bool IsStructuredSystemName(string name) => ResolvePrefixed("sys", name) is not null;

    static string Key(string value) => NamingRules.Normalize(value).Replace("-", "", StringComparison.Ordinal);

    /// <summary>
    /// The class an extension is registered to ("." + extension when it names none), or null when
    /// it is not registered or the registry cannot be read.
    /// </summary>
    static string? ProgId(string extension)
    {
        try
        {
            using RegistryKey? key = Registry.ClassesRoot.OpenSubKey("." + extension);
            return key is null ? null : key.GetValue("") as string ?? "." + extension;
        }
        catch { return null; }
    }
}
