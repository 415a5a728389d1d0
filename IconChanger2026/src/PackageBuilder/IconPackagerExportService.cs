/*
 * Turns selected icon mappings into an icon theme package. Export checks each selected row, maps
 * its target onto section/key slots with TryMap, converts its image to a numbered ICO in a
 * temporary folder, and records the outcome in a text report. If a slot was claimed by an earlier
 * row, later rows can't use it, so list order decides conflicts. BuildTheme renders the claimed
 * slots as ASCII INI text that points each key at its icon through %ThemeDir%. The output is
 * either a bare .iptheme file with its ICOs beside it or a ZIP archive holding the theme, the ICOs
 * and the report.
 */
using System.IO.Compression;
using System.Text;

namespace IconChanger2026.PackageBuilder;

internal static class IconPackagerExportService
{
    /// <summary>
    /// One INI entry location: Section becomes the bracketed header and Key the left side of the
    /// key=value line.
    /// </summary>
    internal sealed record ThemeSlot(string Section, string Key);
    /// <summary>
    /// Links a row that was exported to its numbered ICO file name and the slots it actually won,
    /// after already-claimed slots were removed.
    /// </summary>
    private sealed record Mapping(BuilderRow Row, string IconFile, IReadOnlyList<ThemeSlot> Slots);

    /// <summary>
    /// Returns the number of exported rows, the number of selected rows that were not exported, and
    /// the output path. It throws if nothing is selected or nothing can be mapped. A path ending in
    /// .iptheme writes loose files; any other extension writes a ZIP archive.
    /// </summary>
    public static IconPackagerExportResult Export(string path, string name, string description, IEnumerable<BuilderRow> source)
    {
        // A row counts as selected if either flag is set; all other rows are ignored entirely,
        // including in the skipped count.
        var rows = source.Where(x => x.IsSelected || x.ExportRequested).ToList();
        if (rows.Count == 0) throw new InvalidOperationException("Keine Zuordnungen für den IconPackager-Export ausgewählt.");

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A fresh folder under the temp path, made unique by a GUID in "N" form, holds converted
        // ICOs until they are copied or zipped. The finally block deletes it.
        var workDir = Path.Combine(Path.GetTempPath(), "IconChanger-IconPackager-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        try
        {
            var mappings = new List<Mapping>();
            var report = new List<string>
            {
                "IconChanger 2026 – IconPackager export report", "Package: " + name,
                "Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                "Compatibility: IconPackager 3 legacy exchange schema / IconPackager 10",
                "", "Exported mappings:"
            };
            // Section and key are joined with a NUL character into one case-insensitive string, so
            // each slot can be claimed by one row only.
            var occupiedSlots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int iconNo = 0;
            foreach (var row in rows)
            {
                if (!File.Exists(row.IconPath))
                {
                    report.Add("SKIPPED | " + row.Definition.Id + " | icon file missing");
                    continue;
                }
                if (!TryMap(row.Definition, out var slots, out var reason))
                {
                    report.Add("SKIPPED | " + row.Definition.Id + " | " + reason);
                    continue;
                }
                // Drops slots already taken by earlier rows. Example: if a this-pc row claimed
                // Desktop Icons/Computer and My Computer, a later row mapping to the same two keys
                // ends with zero slots and is skipped below.
                slots = slots.Where(x => !occupiedSlots.Contains(x.Section + "\0" + x.Key)).ToList();
                if (slots.Count == 0)
                {
                    report.Add("SKIPPED | " + row.Definition.Id + " | all compatible IconPackager slots are already assigned");
                    continue;
                }
                // The counter advances before conversion is tried, so a failed conversion leaves a
                // gap in the numbering (for example 001 then 003).
                string iconFile = $"IconChanger Icon {++iconNo:000}.ico";
                string dest = Path.Combine(workDir, iconFile);
                try
                {
                    // Only sources with an .ico extension get the structural header check; other
                    // formats go straight to ImageConverter.ToIco.
                    if (Path.GetExtension(row.IconPath).Equals(".ico", StringComparison.OrdinalIgnoreCase))
                        ValidateIco(row.IconPath);
                    ImageConverter.ToIco(row.IconPath, dest);
                }
                catch (Exception ex)
                {
                    // Line breaks in the exception message are replaced with spaces so each report
                    // entry stays on one line.
                    report.Add("SKIPPED | " + row.Definition.Id + " | icon conversion failed: " + ex.Message.Replace('\r', ' ').Replace('\n', ' '));
                    continue;
                }
                // Slots are marked as taken only after conversion succeeded, so a row that failed
                // to convert does not block later rows.
                foreach (var slot in slots) occupiedSlots.Add(slot.Section + "\0" + slot.Key);
                mappings.Add(new Mapping(row, iconFile, slots));
                report.Add("OK | " + row.Definition.Id + " | " + iconFile + " | " + string.Join("; ", slots.Select(x => "[" + x.Section + "] " + x.Key)));
            }
            // Reached when every selected row was skipped. The finally block still removes the
            // work folder.
            if (mappings.Count == 0) throw new InvalidOperationException("Die Auswahl enthält keine von IconPackager unterstützten Ziele.");

            var themeName = AsciiFileName(name) + ".iptheme";
            // The theme is encoded as ASCII. Every user-supplied value passes through ToAscii, so
            // no character is lost in encoding.
            var themeBytes = Encoding.ASCII.GetBytes(BuildTheme(name, description, mappings));
            report.Add("");
            report.Add("Skipped mappings:");
            // Selected rows with no mapping get a generic "unsupported target" line, but only if
            // no earlier report line already names their Id between separators.
            foreach (var row in rows.Where(row => mappings.All(m => !ReferenceEquals(m.Row, row))))
                if (!report.Any(x => x.Contains(" | " + row.Definition.Id + " | ", StringComparison.Ordinal)))
                    report.Add("SKIPPED | " + row.Definition.Id + " | unsupported target");
            report.Add("");
            // This encoded copy is used only by the .iptheme branch. The ZIP branch adds two
            // import hints and encodes the report again.
            var reportBytes = Encoding.UTF8.GetBytes(string.Join("\r\n", report));
            if (Path.GetExtension(path).Equals(".iptheme", StringComparison.OrdinalIgnoreCase))
            {
                // Loose-file layout: the theme goes at the requested path, each ICO is copied next
                // to it (overwriting same-named files), and the report is named after the theme
                // file.
                File.WriteAllBytes(path, themeBytes);
                foreach (var mapping in mappings)
                    File.Copy(Path.Combine(workDir, mapping.IconFile), Path.Combine(Path.GetDirectoryName(path)!, mapping.IconFile), true);
                File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + "-Export-Report.txt"), reportBytes);
            }
            else
            {
                report.Add("Import: IconPackager > Add Icon Package > Install from disk, then select this .ip file.");
                report.Add("The .ip archive also contains the raw .iptheme file and all individual ICO files.");
                // The using declarations dispose the archive before the file stream, so the ZIP
                // central directory is written while the stream is still open.
                using var fs = File.Create(path);
                using var zip = new ZipArchive(fs, ZipArchiveMode.Create);
                WriteEntry(zip, themeName, themeBytes);
                foreach (var mapping in mappings) zip.CreateEntryFromFile(Path.Combine(workDir, mapping.IconFile), mapping.IconFile, CompressionLevel.Optimal);
                WriteEntry(zip, "IconChanger-IconPackager-Export-Report.txt", Encoding.UTF8.GetBytes(string.Join("\r\n", report)));
            }
            // The skipped count is every selected row minus the rows that were exported, whatever
            // the reason for skipping.
            return new IconPackagerExportResult(mappings.Count, rows.Count - mappings.Count, path);
        }
        finally { try { Directory.Delete(workDir, true); } catch { } }
    }

    /// <summary>
    /// Builds the INI text: fixed software and package info sections, then one section per slot
    /// group. Each key's value is %ThemeDir% followed by the ICO file name, so the icon path
    /// resolves relative to the theme's own folder.
    /// </summary>
    private static string BuildTheme(string name, string description, IReadOnlyList<Mapping> mappings)
    {
        var b = new StringBuilder();
        b.AppendLine("[Software Info]");
        b.AppendLine("Software=IconPackager 3.00.00");
        b.AppendLine();
        b.AppendLine("[Package Info]");
        b.AppendLine("Title=" + AsciiIni(name));
        b.AppendLine("Author=Jane Doe");
        b.AppendLine("Comments=" + AsciiIni(description));
        b.AppendLine("Website=");
        b.AppendLine("Email=jane.doe@mail.example");
        b.AppendLine("32Bit=1");
        b.AppendLine("Date=" + DateTime.Now.ToString("yyyy-MM-dd"));
        var sectionOrder = new[] { "Desktop Icons", "Start Icons", "Folder Icons", "Drive Icons", "Other Icons", "File Icons", "Custom Icons", "Quick Launch",
            "Control Panel Icons (Vista Control Panel Home)", "Control Panel Icons (Vista Classic View)" };
        // Flattens mappings into slot/file pairs and groups them by section. Sections follow
        // sectionOrder; unknown sections sort after all listed ones (index int.MaxValue) and among
        // themselves alphabetically.
        var groups = mappings.SelectMany(m => m.Slots.Select(s => (Slot: s, File: m.IconFile)))
            .GroupBy(x => x.Slot.Section)
            .OrderBy(x => SectionIndex(x.Key)).ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase).ToList();
        bool hasFileIcons = groups.Any(x => x.Key.Equals("File Icons", StringComparison.OrdinalIgnoreCase));
        foreach (var g in groups)
        {
            // When Custom Icons entries exist but no File Icons entries, an empty [File Icons]
            // header is written first. sectionOrder places File Icons just before Custom Icons, so
            // the empty header sits directly ahead of [Custom Icons].
            if (g.Key.Equals("Custom Icons", StringComparison.OrdinalIgnoreCase) && !hasFileIcons)
            {
                b.AppendLine();
                b.AppendLine("[File Icons]");
            }
            b.AppendLine();
            b.AppendLine("[" + g.Key + "]");
            // Keys within a section are sorted case-insensitively, which keeps the output stable
            // whatever the row order.
            foreach (var item in g.OrderBy(x => x.Slot.Key, StringComparer.OrdinalIgnoreCase))
                b.AppendLine(item.Slot.Key + "=%ThemeDir%" + item.File);
        }
        return b.ToString();

        int SectionIndex(string section)
        {
            int index = Array.IndexOf(sectionOrder, section);
            return index < 0 ? int.MaxValue : index;
        }
    }

    /// <summary>
    /// Checks the ICO structure: reserved word 0, type 1 (icon), 1–4096 images, and each 16-byte
    /// directory entry's data size (at entry offset 8) and data offset (at entry offset 12). Each
    /// image's data must start after the directory and end inside the file.
    /// </summary>
    private static void ValidateIco(string path)
    {
        using FileStream fs = File.OpenRead(path);
        using BinaryReader reader = new(fs);
        // 22 bytes is the 6-byte header plus one 16-byte directory entry, the smallest well-formed
        // icon.
        if (fs.Length < 22 || reader.ReadUInt16() != 0 || reader.ReadUInt16() != 1)
            throw new InvalidDataException("Invalid ICO header.");
        int count = reader.ReadUInt16();
        // Example: 3 images give a directory that ends at byte 6 + 3·16 = 54. Any image offset
        // below 54 would overlap the directory.
        long directoryEnd = 6 + count * 16L;
        if (count < 1 || count > 4096 || directoryEnd > fs.Length)
            throw new InvalidDataException("Invalid ICO directory.");
        for (int i = 0; i < count; i++) {
            fs.Position = 6 + i * 16L + 8;
            uint size = reader.ReadUInt32();
            uint offset = reader.ReadUInt32();
            if (size == 0 || offset < directoryEnd || offset + (long)size > fs.Length)
                throw new InvalidDataException("Invalid ICO frame bounds.");
        }
    }

    /// <summary>
    /// Maps one target to slots. The branch is chosen by Kind, then Category: system and shell IDs,
    /// known folders, drives, file types, apps or shortcuts. Slots are added through the local Add
    /// function. Finish returns false with a reason when nothing was added.
    /// </summary>
    internal static bool TryMap(TargetDefinition target, out IReadOnlyList<ThemeSlot> slots, out string reason)
    {
        var result = new List<ThemeSlot>();
        // The out parameter is the same list that Add fills, so slots sees every entry added
        // later.
        slots = result;
        reason = string.Empty;
        if (target.Kind.Equals("IconPackagerOnly", StringComparison.OrdinalIgnoreCase))
        {
            // Explicit targets carry "Section|Key" in Locator. The split stops at the first bar,
            // so a key may itself contain '|'. Either part being blank yields no slot.
            var p = target.Locator.Split('|', 2);
            if (p.Length == 2 && !string.IsNullOrWhiteSpace(p[0]) && !string.IsNullOrWhiteSpace(p[1])) Add(p[0], p[1]);
            return Finish(out reason);
        }
        if (target.Category.Equals("system", StringComparison.OrdinalIgnoreCase))
        {
            switch (target.Id)
            {
                case "system:this-pc":
                // Where several keys are given, all are written. Each is another name the same
                // slot may go by.
                case "system:thispc": Add("Desktop Icons", "Computer", "My Computer"); break;
                case "system:network": Add("Desktop Icons", "Network", "My Network Places", "Network Neighborhood"); Add("Folder Icons", "Network"); break;
                case "system:user-files":
                case "system:userfiles": Add("Desktop Icons", "My Documents", "Documents"); break;
                case "system:control":
                case "system:control-panel": Add("Desktop Icons", "Control Panel"); break;
                case "system:internet": Add("Desktop Icons", "Internet Explorer", "Internet", "The Internet"); break;
                case "system:recycle-empty": Add("Desktop Icons", "Recycle Bin (empty)"); break;
                case "system:recycle-full": Add("Desktop Icons", "Recycle Bin (full)"); break;
                case "system:libraries": Add("Folder Icons", "Libraries"); break;
                case "machine-shell:folder": Add("Folder Icons", "Closed Folder", "Folder"); break;
                case "machine-shell:folder-open": Add("Folder Icons", "Open Folder"); break;
                case "machine-shell:livefolder-front": Add("Folder Icons", "Live Folder (Front)"); break;
                case "machine-shell:livefolder-back": Add("Folder Icons", "Live Folder (Back)"); break;
                case "machine-shell:livefolder-data": Add("Folder Icons", "Live Folder (Data)"); break;
                default:
                    // Other system IDs map only if they start with the package-slot prefix. Their
                    // Target is then resolved by AddSystemSlot; anything else ends with no slots.
                    if (target.Id.StartsWith("machine-shell:iconpackager-", StringComparison.OrdinalIgnoreCase))
                        AddSystemSlot(target.Target, Add);
                    break;
            }
            return Finish(out reason);
        }
        if (target.Category.Equals("folder", StringComparison.OrdinalIgnoreCase))
        {
            switch (target.Target.ToLowerInvariant())
            {
                case "desktop": Add("Folder Icons", "Desktop"); break;
                case "documents": Add("Folder Icons", "Documents", "My Documents"); break;
                case "downloads": Add("Folder Icons", "Downloads"); break;
                case "pictures": Add("Folder Icons", "Pictures", "My Pictures"); break;
                case "music": Add("Folder Icons", "Music", "My Music"); break;
                case "videos": Add("Folder Icons", "Videos", "My Videos"); break;
                case "public-documents": Add("Folder Icons", "Public Documents", "Common Documents"); break;
                case "public-pictures": Add("Folder Icons", "Public Pictures", "Shared Pictures", "CommonPictures"); break;
                case "public-music": Add("Folder Icons", "Public Music", "Shared Music", "CommonMusic"); break;
                case "public-videos": Add("Folder Icons", "Public Videos", "Shared Videos"); break;
                // An unknown folder uses its English name as the key. A blank name adds nothing,
                // so Finish reports it as unsupported.
                default: Add("Folder Icons", target.NameEn); break;
            }
            return Finish(out reason);
        }
        // A drive target's letter is resolved to a drive-type key on the current machine. Results
        // therefore depend on the drives present when exporting.
        if (target.Category.Equals("drive", StringComparison.OrdinalIgnoreCase)) AddDriveType(DriveTypeName(target.Target), Add);
        else if (target.Category.Equals("filetype", StringComparison.OrdinalIgnoreCase))
        {
            if (!TryGetFileTypeExtension(target, out var extension, out reason)) return false;
            // Example: target "txt" becomes ".txt". Its text after the dot finds "Text Document"
            // in the File Icons section, and ".TXT" is added to Custom Icons. Extensions not in
            // the table only get the Custom Icons entry.
            if (LegacyFileIconSlots.TryGetValue(extension[1..], out var legacyKey)) Add("File Icons", legacyKey);
            Add("Custom Icons", extension.ToUpperInvariant());
        }
        else if (target.Category is "app" or "shortcut")
            Add("Quick Launch", AsciiIniKey(target.NameEn));
        return Finish(out reason);

        // Skips blank keys and any section/key pair already in the list (compared
        // case-insensitively), so aliases repeated across cases don't produce duplicate lines.
        void Add(string section, params string[] keys)
        {
            foreach (var key in keys.Where(x => !string.IsNullOrWhiteSpace(x)))
                if (!result.Any(x => x.Section.Equals(section, StringComparison.OrdinalIgnoreCase) && x.Key.Equals(key, StringComparison.OrdinalIgnoreCase)))
                    result.Add(new ThemeSlot(section, key));
        }
        bool Finish(out string failure)
        {
            failure = string.Empty;
            if (result.Count > 0) return true;
            failure = "not supported by IconPackager (for example Start11, Nexus or modern taskbar target)";
            return false;
        }
    }

    /// <summary>
    /// Extensions without the leading dot, matched case-insensitively, map to named File Icons
    /// keys. Several extensions share a key, such as htm and html.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LegacyFileIconSlots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        ["bmp"] = "Bitmap Image", ["ini"] = "Configuration Settings", ["gif"] = "GIF Image",
        ["htm"] = "Internet Document", ["html"] = "Internet Document", ["jpg"] = "JPEG Image", ["jpeg"] = "JPEG Image",
        ["mmm"] = "Media Clip", ["mid"] = "MIDI Sequence", ["midi"] = "MIDI Sequence", ["mpeg"] = "Movie Clip", ["mpg"] = "Movie Clip",
        ["com"] = "MS-DOS Application", ["bat"] = "MS-DOS Batch File", ["rtf"] = "Rich Text Format", ["txt"] = "Text Document",
        ["avi"] = "Video Clip", ["wav"] = "Wave Sound", ["wri"] = "Write Document", ["zip"] = "Zip File", ["chm"] = "Help File",
        ["inf"] = "Information Settings", ["vbs"] = "Visual Basic Script", ["pdf"] = "Adobe Document" };

    /// <summary>
    /// Derives a registry section from the first part of Locator. Example:
    /// "Software\Classes\txtfile\DefaultIcon" gives "HKEY_CLASSES_ROOT\txtfile\DefaultIcon". A
    /// ProgID starting with '.' means the DefaultIcon sits under the extension key itself and is
    /// rejected.
    /// </summary>
    internal static bool TryGetFileTypeRegistrySection(TargetDefinition target, out string section, out string reason)
    {
        section = string.Empty; reason = string.Empty;
        if (!target.Category.Equals("filetype", StringComparison.OrdinalIgnoreCase)) { reason = "not a file-type target"; return false; }
        var regPath = target.Locator.Split('|', 2)[0].Trim();
        if (!regPath.StartsWith("Software\\Classes\\", StringComparison.OrdinalIgnoreCase) ||
            !regPath.EndsWith("\\DefaultIcon", StringComparison.OrdinalIgnoreCase)) { reason = "no Windows file association is available"; return false; }
        var progId = regPath[("Software\\Classes\\".Length)..^("\\DefaultIcon".Length)].Trim();
        if (string.IsNullOrWhiteSpace(progId) || progId.StartsWith(".", StringComparison.Ordinal)) { reason = "the file extension is not registered on this system"; return false; }
        section = "HKEY_CLASSES_ROOT\\" + progId + "\\DefaultIcon";
        return true;
    }

    /// <summary>
    /// Example: " .tar.gz" is trimmed and stripped of leading dots to "tar.gz", which passes,
    /// giving ".tar.gz". "exe", names longer than 64 characters, a trailing dot, "..", or
    /// characters other than letters, digits and + , - . _ are rejected.
    /// </summary>
    internal static bool TryGetFileTypeExtension(TargetDefinition target, out string extension, out string reason)
    {
        extension = string.Empty; reason = string.Empty;
        if (!target.Category.Equals("filetype", StringComparison.OrdinalIgnoreCase)) { reason = "not a file-type target"; return false; }
        var value = target.Target.Trim().TrimStart('.');
        if (value.Length < 1 || value.Length > 64 || value.Equals("exe", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith('.') || value.EndsWith('.') || value.Contains("..", StringComparison.Ordinal) ||
            !value.All(c => char.IsLetterOrDigit(c) || c is '+' or ',' or '-' or '.' or '_'))
        { reason = "invalid or unsupported file extension"; return false; }
        extension = "." + value;
        return true;
    }

    /// <summary>
    /// Resolves a named system target to slots. Targets with the slot prefix are handed on by their
    /// suffix; unmatched names add nothing.
    /// </summary>
    private static void AddSystemSlot(string target, Action<string, string[]> add)
    {
        if (target.StartsWith("iconpackager-slot-", StringComparison.OrdinalIgnoreCase))
        {
            AddLegacyShellSlot(target["iconpackager-slot-".Length..], add);
            return;
        }
        switch (target)
        {
            case "document": add("Other Icons", new[] { "Document", "Default Document" }); break;
            case "application": add("Other Icons", new[] { "Application", "Default Icon" }); break;
            case "drive-removable": AddDriveType("Removable Drive", add); break;
            case "drive-hard": AddDriveType("Hard Drive", add); break;
            case "drive-system": AddDriveType("Hard Drive (System)", add); break;
            case "drive-floppy-525": AddDriveType("Floppy Drive (5.25)", add); break;
            case "drive-floppy-35": AddDriveType("Floppy Drive (3.5)", add); break;
            case "drive-network": AddDriveType("Network Drive (connected)", add); break;
            case "drive-network-offline": AddDriveType("Network Drive (offline)", add); break;
            case "drive-cd": AddDriveType("CD-Rom Drive", add); break;
            case "drive-ram": AddDriveType("RAM Drive", add); break;
            case "printer": add("Other Icons", new[] { "Printers", "Printers and Faxes" }); break;
            case "search": add("Start Icons", new[] { "Search" }); break;
            case "help": add("Start Icons", new[] { "Help and Support", "Help" }); break;
            case "run": add("Start Icons", new[] { "Run...", "Run" }); break;
            case "shortcut-overlay": add("Other Icons", new[] { "Shortcut Overlay" }); break;
        }
    }

    /// <summary>
    /// The switch lowercases its input, so the livefolder names match in any case. Numeric slots
    /// must match exactly; unlisted values add nothing.
    /// </summary>
    private static void AddLegacyShellSlot(string slot, Action<string, string[]> add)
    {
        switch (slot.ToLowerInvariant())
        {
            case "0": add("Other Icons", new[] { "Default Icon" }); break;
            case "1": add("Other Icons", new[] { "Document", "Default Document" }); break;
            case "2": add("Other Icons", new[] { "Application", "Default Icon" }); break;
            case "3": add("Folder Icons", new[] { "Closed Folder", "Folder" }); break;
            case "4": add("Folder Icons", new[] { "Open Folder" }); break;
            case "5": add("Drive Icons", new[] { "Floppy Drive (5.25)", "Floppy Drive 5.25" }); break;
            case "6": add("Drive Icons", new[] { "Floppy Drive (3.5)", "Floppy Drive 3.5" }); break;
            case "7": add("Drive Icons", new[] { "Removable Drive" }); break;
            case "8": add("Drive Icons", new[] { "Hard Drive" }); break;
            case "107": add("Drive Icons", new[] { "Hard Drive (System)" }); break;
            case "9": add("Drive Icons", new[] { "Network Drive (connected)" }); break;
            case "10": add("Drive Icons", new[] { "Network Drive (offline)" }); break;
            case "11": add("Drive Icons", new[] { "CD-Rom Drive", "CD-ROM Drive", "DVD Drive" }); break;
            case "12": add("Drive Icons", new[] { "RAM Drive" }); break;
            case "15": add("Desktop Icons", new[] { "Computer", "My Computer" }); break;
            case "16": add("Other Icons", new[] { "Printers", "Printers and Faxes" }); break;
            case "22": add("Start Icons", new[] { "Search" }); break;
            case "23": add("Start Icons", new[] { "Help and Support", "Help" }); break;
            case "24": add("Start Icons", new[] { "Run...", "Run" }); break;
            case "29": add("Other Icons", new[] { "Shortcut Overlay" }); break;
            case "31": add("Desktop Icons", new[] { "Recycle Bin (empty)" }); break;
            case "32": add("Desktop Icons", new[] { "Recycle Bin (full)" }); break;
            case "34": add("Folder Icons", new[] { "Desktop" }); break;
            case "livefolder-front": add("Folder Icons", new[] { "Live Folder (Front)" }); break;
            case "livefolder-back": add("Folder Icons", new[] { "Live Folder (Back)" }); break;
            case "livefolder-data": add("Folder Icons", new[] { "Live Folder (Data)" }); break;
        }
    }

    /// <summary>
    /// Known types gain their alias keys; any other type name is used unchanged as the single Drive
    /// Icons key.
    /// </summary>
    private static void AddDriveType(string type, Action<string, string[]> add)
    {
        switch (type)
        {
            case "Hard Drive": add("Drive Icons", new[] { "Hard Drive" }); break;
            case "Hard Drive (System)": add("Drive Icons", new[] { "Hard Drive (System)" }); break;
            case "CD-Rom Drive": add("Drive Icons", new[] { "CD-Rom Drive", "CD-ROM Drive", "DVD Drive" }); break;
            default: add("Drive Icons", new[] { type }); break;
        }
    }

    private static string DriveTypeName(string target)
    {
        // Accepts "D", "D:" or " d: " and builds "D:\" to compare with DriveInfo names and the
        // system directory's root.
        var root = target.Trim().TrimEnd(':') + ":\\";
        try
        {
            string systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? string.Empty;
            if (root.Equals(systemRoot, StringComparison.OrdinalIgnoreCase)) return "Hard Drive (System)";
            // A letter with no matching drive yields a null type, which falls to the default "Hard
            // Drive". Lookup errors are treated the same way.
            return DriveInfo.GetDrives().FirstOrDefault(x => x.Name.Equals(root, StringComparison.OrdinalIgnoreCase))?.DriveType switch
            {
                DriveType.CDRom => "CD-Rom Drive",
                DriveType.Network => "Network Drive (connected)",
                DriveType.Removable => "Removable Drive",
                DriveType.Ram => "RAM Drive",
                _ => "Hard Drive",
            };
        }
        catch { return "Hard Drive"; }
    }

    private static void WriteEntry(ZipArchive archive, string name, byte[] data)
    {
        using Stream stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        stream.Write(data);
    }
    /// <summary>
    /// Line breaks become spaces and '=' becomes '-', so a value can neither start a new INI line
    /// nor add a second key/value separator.
    /// </summary>
    private static string Ini(string value) => value.Replace("\r", " ").Replace("\n", " ").Replace("=", "-").Trim();
    private static string AsciiIni(string value) => ToAscii(Ini(value));
    /// <summary>
    /// Brackets become parentheses so a key can't be read as a section header.
    /// </summary>
    private static string AsciiIniKey(string value) => AsciiIni(value).Replace("[", "(").Replace("]", ")");
    private static string AsciiFileName(string value)
    {
        // Characters invalid in file names become '-'. An empty or blank result falls back to
        // "IconSet".
        var sanitized = string.Concat(ToAscii(value.Trim()).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
        return string.IsNullOrWhiteSpace(sanitized) ? "IconSet" : sanitized;
    }
    /// <summary>
    /// German umlauts and ß are spelled out, and typographic dashes and quotes become their ASCII
    /// forms. Any remaining character outside printable ASCII (space to '~') becomes '-'.
    /// </summary>
    private static string ToAscii(string value) => new(value.Replace("Ä", "Ae").Replace("Ö", "Oe").Replace("Ü", "Ue")
        .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
        .Replace("–", "-").Replace("—", "-").Replace("’", "'").Replace("“", "\"").Replace("”", "\"")
        .Select(c => c is >= ' ' and <= '~' ? c : '-').ToArray());
}
