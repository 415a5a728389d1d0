/*
 * Connects the WinUI front end to the icon, shortcut, taskbar, dock and package services. Each
 * loader turns one group of targets into WinUiTargetRow objects, and the row's NativeTarget keeps
 * the underlying object. Apply, Stage and Reset later use the runtime type of that object to pick
 * the service to call. Live assignments and package-draft ("builder") assignments are both kept in
 * ProfileCatalog, and the draft itself is kept in PackageDraftStore. The loaders show a builder
 * entry's icon ahead of the live one. Icon suggestions match a library search against target rows
 * by ids, paths, names and word tokens, and compare images by SHA-256 so that the same image is
 * not offered twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace IconChanger2026;

/// <summary>
/// The class has no fields, so any state that lasts between calls lives in the catalog, draft and
/// service classes it calls.
/// </summary>
public static class WinUiBridge
{
    /// <summary>
    /// Reads the package using the rank of the "IconChanger2026" edition, renders it in the
    /// requested language and saves it under output. The list that Save returns is passed back
    /// unchanged.
    /// </summary>
    public static IReadOnlyList<string> SavePackagePreview(string package, string output, bool english) =>
        IconChanger2026.Previewing.PackagePreviewService.Save(IconChanger2026.Previewing.PackagePreviewService.Render(
            IconChanger2026.Previewing.PackagePreviewService.Read(package, PackageBuilder.PackageService.Edition("IconChanger2026").Rank), english), output);
    /// <summary>
    /// Imports the scheme from the INF file and exposes only its name, INF path and file list as an
    /// anonymous object.
    /// </summary>
    public static object? ReadCursorForPackage(string inf) { var s=CursorSchemeService.Import(inf); return new{s.Name,s.InfPath,s.Files}; }

    /// <summary>
    /// Only the four fixed keys load anything. Any other key, null included, hits the discard arm
    /// and yields an empty list instead of an error.
    /// </summary>
    public static IReadOnlyList<WinUiTargetRow> LoadTargets(string group, bool english)
    {
        IEnumerable<IconTarget> targets = group switch
        {
            "system" => TargetService.LoadSystemTargets(),
            "control" => TargetService.LoadControlPanelTargets(),
            "apps" => TargetService.LoadAppTargets(),
            "filetypes" => TargetService.LoadFileTypeTargets(),
            _ => []
        };
        // Each row is built through ToRow with the same group key, so all rows in the result share
        // one Group value.
        return targets.Select(target => ToRow(target, group, english)).ToList();
    }

    /// <summary>
    /// Lists only the immediate subfolders of root as folder targets. A root that does not exist
    /// gives an empty list rather than an exception.
    /// </summary>
    public static IReadOnlyList<WinUiTargetRow> LoadFolders(string root, bool english)
    {
        if (!Directory.Exists(root))
        {
            return [];
        }
        var rows = new List<WinUiTargetRow>();
        foreach (var path in Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly))
        {
            // A failure on one folder, such as an attribute read that is refused, drops only that
            // folder, and the loop continues with the next one.
            try
            {
                // Folders that carry either the Hidden or the System attribute are left out of the
                // list.
                if ((File.GetAttributes(path) & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                {
                    continue;
                }
                // The id "folder:" plus the full path is the key that catalog lookups use for this
                // target. Both language names are the folder's own name, so the language flag
                // changes only the drop hint.
                var target = new IconTarget
                {
                    Id = "folder:" + path,
                    Kind = IconTargetKind.Folder,
                    GermanName = Path.GetFileName(path),
                    EnglishName = Path.GetFileName(path),
                    GermanDetail = path, EnglishDetail = path,
                    Path = path
                };
                rows.Add(ToRow(target, "folders", english));
            }
            catch { }
        }
        return rows;
    }

    /// <summary>
    /// Verknüpfungen (.lnk/.url) des Ausgangsordners, wahlweise einschließlich der Unterordner.
    /// </summary>
    public static IReadOnlyList<WinUiTargetRow> LoadShortcuts(string root, bool recursive, bool english)
    {
        if (!Directory.Exists(root))
        {
            return [];
        }
        // A recursive listing uses the stack walk in EnumerateFilesSafe, so an unreadable
        // subfolder is skipped instead of ending the whole listing. Only .lnk and .url files pass
        // the filter.
        var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        var rows = new List<WinUiTargetRow>();
        foreach (var path in EnumerateFilesSafe(root, option).Where(IsShortcutFile))
        {
            // A builder entry stored under "shortcut:" plus the path wins as the shown icon.
            // Without one, the shortcut's own icon location is read. IsBuilderAssigned tells the
            // UI which of the two sources was used.
            var entry = ProfileCatalog.GetBuilder("shortcut:" + path);
            rows.Add(new WinUiTargetRow
            {
                Id = "shortcut:" + path, Group = "shortcuts",
                Name = Path.GetFileNameWithoutExtension(path), Detail = path,
                CurrentIconPath = entry?.IconPath ?? ShortcutService.GetIconLocation(path),
                IsBuilderAssigned = entry != null, AcceptsPng = false,
                NativeTarget = path,
                DropHint = english ? "Drop an ICO file here" : "ICO-Datei hier ablegen"
            });
        }
        return rows;
    }

    /// <summary>
    /// Builds taskbar rows in two passes: first the pinned shortcut files in the taskbar folder,
    /// sorted by name, and then running windows that no shortcut row already covers. The watcher is
    /// started, and the combined list is sorted by name again at the end.
    /// </summary>
    public static IReadOnlyList<WinUiTargetRow> LoadTaskbar(bool english)
    {
        var rows = EnumerateFilesSafe(TaskbarShortcutService.FolderPath, SearchOption.TopDirectoryOnly)
            .Where(IsShortcutFile).OrderBy(Path.GetFileNameWithoutExtension, StringComparer.CurrentCultureIgnoreCase)
            .Select(path => new WinUiTargetRow { Id="taskbar:"+path, Group="taskbar", Name=Path.GetFileNameWithoutExtension(path),
                Detail=TaskbarShortcutService.GetTargetPath(path)??path, CurrentIconPath=ProfileCatalog.GetBuilder("taskbar:" + path)?.IconPath ?? ShortcutService.GetIconLocation(path), IsBuilderAssigned = ProfileCatalog.GetBuilder("taskbar:" + path) != null, AcceptsPng=false,
                NativeTarget=path, TargetPath=TaskbarShortcutService.GetTargetPath(path), AppUserModelId=TaskbarShortcutService.GetAppUserModelId(path),
                DropHint=english?"Drop an ICO file here":"ICO-Datei hier ablegen" })
            .ToList();
        // Windows are grouped by Identity, ignoring case, and only the first of each group is
        // kept, so several open windows of one app give a single row.
        foreach (var window in TaskbarWindowService.Enumerate().GroupBy(x=>x.Identity,StringComparer.OrdinalIgnoreCase).Select(x=>x.First()))
        {
            // A window is skipped when a shortcut row points to its executable or has the same
            // AppUserModelId. The empty-id guard matters because two null ids compare equal with
            // ==.
            if (rows.Any(x=>string.Equals(x.TargetPath,window.Executable,StringComparison.OrdinalIgnoreCase)||(!string.IsNullOrEmpty(window.AppId)&&x.AppUserModelId==window.AppId))) { continue; }
            // The id is built from the window's launcher path, which is the same key Apply records
            // and Reset removes. The shown icon falls back from the builder entry to the window's
            // custom icon, and then to the executable's first icon resource (",0").
            var id="taskbar:"+TaskbarWindowService.LauncherPath(window); var custom=TaskbarWindowService.CurrentIcon(window);
            rows.Add(new WinUiTargetRow { Id=id, Group="taskbar", Name=window.Name, Detail=(english?"Running app / window icon · ":"Laufende App / Fenstersymbol · ")+(window.AppId??window.Executable), CurrentIconPath=ProfileCatalog.GetBuilder(id)?.IconPath ?? custom??window.Executable+",0", IsCustomized=custom!=null, IsBuilderAssigned = ProfileCatalog.GetBuilder(id) != null, NativeTarget=window, TargetPath=window.Executable, AppUserModelId=window.AppId, RequiresAdministrator=window.RequiresAdministrator,
                DropHint=english?"Drop ICO; app must be running. A packaged app may keep its own pinned icon.":"ICO ablegen; App muss laufen. Paket-Apps können ihr eigenes angeheftetes Symbol behalten." });
        }
        // The watcher is started on every call, including scans that only read, such as
        // TemporaryIconReferences.
        TaskbarWindowService.StartWatcher();
        return rows.OrderBy(x=>x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Each branch sets the item's language before copying its text and takes the builder entry's
    /// icon ahead of the item's own. The first three branches accept PNG files. explicitConfig
    /// reaches only the portable dock loader, and unknown groups return an empty list.
    /// </summary>
    public static IReadOnlyList<WinUiTargetRow> LoadSpecial(string group,bool english,string? explicitConfig=null)
    {
        if(group=="nexus") return NexusService.LoadItems().Select(item=>{item.SetLanguage(english);return new WinUiTargetRow{Id=item.Id,Group=group,Name=item.Name,Detail=item.Detail,CurrentIconPath=ProfileCatalog.GetBuilder(item.Id)?.IconPath ?? item.IconPath,IsCustomized=NexusService.HasOriginal(item),AcceptsPng=true, IsBuilderAssigned = ProfileCatalog.GetBuilder(item.Id) != null,DropHint=item.DropHint,NativeTarget=item};}).ToList();
        if(group=="start11")return Start11Service.LoadItems().Select(item=>{item.SetLanguage(english);return new WinUiTargetRow{Id=item.Id,Group=group,Name=item.Name,Detail=item.Detail,CurrentIconPath=ProfileCatalog.GetBuilder(item.Id)?.IconPath ?? item.IconPath,IsCustomized=Start11Service.HasOriginal(item),AcceptsPng=true, IsBuilderAssigned = ProfileCatalog.GetBuilder(item.Id) != null,DropHint=item.DropHint,NativeTarget=item,TargetPath=item.Target};}).ToList();
        // "docks" keeps every portable dock item. The two narrower keys keep only items whose
        // Product equals one fixed name, compared without regard to case.
        if(group is "docks" or "quickstart" or "flickdock")return PortableDockService.LoadItems(explicitConfig).Where(item=>group=="quickstart"?item.Product.Equals("QuickStart Dock",StringComparison.OrdinalIgnoreCase):group=="flickdock"?item.Product.Equals("FlickDock",StringComparison.OrdinalIgnoreCase):true).Select(item=>{item.SetLanguage(english);return new WinUiTargetRow{Id=item.Id,Group=group,Name=item.Name,Detail=item.Detail,CurrentIconPath=ProfileCatalog.GetBuilder(item.Id)?.IconPath ?? item.IconPath,IsCustomized=PortableDockService.HasOriginal(item),AcceptsPng=true, IsBuilderAssigned = ProfileCatalog.GetBuilder(item.Id) != null,DropHint=item.DropHint,NativeTarget=item,TargetPath=item.Target};}).ToList();
        // Imported entries are resolved against freshly loaded system and file-type targets.
        // IsCustomized mirrors the item's IsAvailable flag, and no builder entry is looked up, so
        // the imported icon is always the one shown.
        if(group=="iconpackager"){var system=TargetService.LoadSystemTargets();var files=TargetService.LoadFileTypeTargets();return IconPackagerImportService.Load(system,files,english).Select(item=>new WinUiTargetRow{Id=item.Target.Id,Group=group,Name=item.Name,Detail=item.Detail,CurrentIconPath=item.IconPath,IsCustomized=item.IsAvailable,AcceptsPng=false,DropHint=english?"Drop an ICO file here":"ICO-Datei hier ablegen",NativeTarget=item.Target}).ToList();}
        return [];
    }

    /// <summary>
    /// Applies an icon to the live system and records it. The path is first replaced by what
    /// DurableIconStorage.Persist returns, and the existence check runs on that result, so a
    /// missing file throws before any service is touched. Exactly one branch runs. A NativeTarget
    /// type that matches no branch still ends with the row marked as customized.
    /// </summary>
    public static void Apply(WinUiTargetRow row, string iconPath)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Alle Übergabewege nutzen zentral dieselbe Persistierung der Symboldatei.
        iconPath = DurableIconStorage.Persist(iconPath);
        if (!File.Exists(iconPath))
        {
            throw new FileNotFoundException("Icon file not found.", iconPath);
        }
        // The icon goes to the running window and is recorded as a taskbar shortcut under its
        // launcher path, which matches the id that LoadTaskbar gives such rows.
        if (row.NativeTarget is TaskbarWindowService.WindowTarget window)
        {
            TaskbarWindowService.Apply(window, iconPath);
            ProfileCatalog.RecordTaskbarShortcut(TaskbarWindowService.LauncherPath(window),row.Name,iconPath,row.TargetPath,row.AppUserModelId);
        }
        else if (row.NativeTarget is IconTarget target)
        {
            // The system change comes first, so if TargetService.Apply throws, neither
            // AssignmentStore nor ProfileCatalog records an assignment.
            TargetService.Apply(target, iconPath);
            AssignmentStore.Record(target, iconPath);
            ProfileCatalog.Record(target, iconPath);
        }
        else if (row.NativeTarget is NexusDockItem nexus)
        {
            NexusService.Apply(nexus, iconPath);
            ProfileCatalog.Record(nexus, iconPath);
        }
        else if (row.NativeTarget is Start11Item start11)
        {
            // These items get a managed PNG made from the icon. That managed path, not the
            // original file, is what gets applied, recorded and shown on the row.
            var managed = Start11Service.SaveManagedPng(iconPath, start11);
            Start11Service.Apply(start11, managed);
            ProfileCatalog.Record(start11, managed);
            row.CurrentIconPath = managed;
        }
        else if (row.NativeTarget is PortableDockItem dock)
        {
            var managed = PortableDockService.SaveManagedPng(iconPath, dock);
            PortableDockService.Apply(dock, managed);
            ProfileCatalog.Record(dock, managed);
            row.CurrentIconPath = managed;
        }
        else if (row.NativeTarget is string shortcutPath)
        {
            ShortcutService.SetIcon(shortcutPath, iconPath);
            // Taskbar shortcut rows also push the icon to a running window found by target path or
            // AppUserModelId. If no window is found, only the .lnk changes. The catalog kind
            // depends on the group, and taskbar entries keep the target path and app id for later
            // matching.
            if(row.Group=="taskbar"){var win=TaskbarWindowService.Find(row.TargetPath,row.AppUserModelId);if(win!=null)TaskbarWindowService.Apply(win,iconPath);}
            if(row.Group=="taskbar")ProfileCatalog.RecordTaskbarShortcut(shortcutPath,row.Name,iconPath,row.TargetPath,row.AppUserModelId);else ProfileCatalog.RecordShortcut(shortcutPath,row.Name,iconPath);
        }
        // Start11 and the portable docks keep the managed PNG set above.
        if (row.NativeTarget is not (Start11Item or PortableDockItem)) row.CurrentIconPath = iconPath;
        row.IsCustomized = true;
    }

    /// <summary>Archiviert nur im Paket-Erstellen-Modus; keine Systemlinks werden verändert.</summary>
    public static void Stage(WinUiTargetRow row, string iconPath)
    {
        ArgumentNullException.ThrowIfNull(row);
        iconPath = DurableIconStorage.Persist(iconPath);
        // Rows from the package draft go straight to PackageDraftStore.Assign and return before
        // the existence check, so a missing file is not rejected for them here. All other rows
        // only get builder catalog entries of the matching kind. No shortcut, window or system
        // setting is changed.
        if (row.NativeTarget is IconChanger2026.PackageBuilder.BuilderWinUiRow staged) { PackageDraftStore.Assign(staged, iconPath); return; }
        if (!File.Exists(iconPath)) throw new FileNotFoundException("Icon file not found.", iconPath);
        if (row.NativeTarget is TaskbarWindowService.WindowTarget window) ProfileCatalog.RecordBuilderTaskbarShortcut(TaskbarWindowService.LauncherPath(window), row.Name, iconPath, row.TargetPath, row.AppUserModelId);
        else if (row.NativeTarget is IconTarget target) ProfileCatalog.RecordBuilder(target, iconPath);
        else if (row.NativeTarget is NexusDockItem nexus) ProfileCatalog.RecordBuilder(nexus, iconPath);
        else if (row.NativeTarget is Start11Item start11) ProfileCatalog.RecordBuilder(start11, iconPath);
        else if (row.NativeTarget is PortableDockItem dock) ProfileCatalog.RecordBuilder(dock, iconPath);
        else if (row.NativeTarget is string shortcutPath && row.Group=="taskbar") ProfileCatalog.RecordBuilderTaskbarShortcut(shortcutPath,row.Name,iconPath,row.TargetPath,row.AppUserModelId); else if (row.NativeTarget is string shortcut) ProfileCatalog.RecordBuilderShortcut(shortcut, row.Name, iconPath);
        // The row shows the persisted file itself, even for item types that Apply would turn into
        // a managed PNG.
        row.CurrentIconPath = iconPath; row.IsCustomized = true;
    }

    /// <summary>
    /// Only the draft entry with the row's id is removed. The row's own fields keep their current
    /// values.
    /// </summary>
    public static void ResetStaged(WinUiTargetRow row) { ArgumentNullException.ThrowIfNull(row); PackageDraftStore.Remove(row.Id); }

    /// <summary>
    /// Mirrors Apply branch by branch. It restores the system state and then removes the catalog
    /// entry under the same key that Apply recorded. For any other NativeTarget type, only the row
    /// object is cleared.
    /// </summary>
    public static void Reset(WinUiTargetRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.NativeTarget is TaskbarWindowService.WindowTarget window)
        {
            TaskbarWindowService.Reset(window);
            ProfileCatalog.Remove("taskbar:" + TaskbarWindowService.LauncherPath(window));
        }
        else if (row.NativeTarget is IconTarget target)
        {
            TargetService.Reset(target);
            AssignmentStore.Remove(target);
            ProfileCatalog.Remove(target.Id);
        }
        else if (row.NativeTarget is NexusDockItem nexus)
        {
            NexusService.Restore(nexus);
            ProfileCatalog.Remove(nexus.Id);
        }
        else if (row.NativeTarget is Start11Item start11)
        {
            Start11Service.Restore(start11);
            ProfileCatalog.Remove(start11.Id);
        }
        else if (row.NativeTarget is PortableDockItem dock)
        {
            PortableDockService.Restore(dock);
            ProfileCatalog.Remove(dock.Id);
        }
        else if (row.NativeTarget is string path)
        {
            // The shortcut gets back its stored original icon, or a default when none was stored.
            // Taskbar rows also reset a matching running window. The catalog removal uses row.Id,
            // which for shortcut rows is the prefixed path.
            ShortcutOriginalStore.RestoreOrDefault(path);
            if(row.Group=="taskbar"){var win=TaskbarWindowService.Find(row.TargetPath,row.AppUserModelId);if(win!=null)TaskbarWindowService.Reset(win);}
            ProfileCatalog.Remove(row.Id);
        }
        // The row is left with no icon path instead of reading the restored one. The loaders read
        // the real value again on the next load.
        row.CurrentIconPath = null;
        row.IsCustomized = false;
    }

    /// <summary>
    /// RepairTemporaryIconReferences calls this only when at least one row was applied.
    /// </summary>
    public static void RefreshShell() => ShortcutService.RefreshShellIcons();

    /// <summary>Starts the persistent taskbar icon watcher.</summary>
    public static void RunTaskbarWatcher() => TaskbarWindowService.Watch();
    public static string GetTaskbarLauncherFolder() => TaskbarWindowService.GetLauncherFolder();
    public static bool SetFolderSymbolView(bool enabled) => FolderAppearanceService.SetSymbolView(enabled);

    /// <summary>
    /// ResetAll in builder mode uses this same call after counting the builder entries.
    /// </summary>
    public static void ClearBuilder() => PackageDraftStore.Clear();

    /// <summary>
    /// Draft rows always count as customized and builder-assigned. Detail prefers the definition
    /// locator, then the definition target, then the id, so section "Apps" with locator L reads
    /// "Apps · L". NativeTarget is the draft row itself, which Stage recognizes and routes to
    /// PackageDraftStore.
    /// </summary>
    public static IReadOnlyList<WinUiTargetRow> LoadPackageDraft(bool english) => PackageDraftStore.Merged().Rows.Select(x => new WinUiTargetRow
    {
        Id = x.Id, Group = "packages", Name = x.TargetName,
        Detail = x.Section + " · " + (x.DefinitionLocator ?? x.DefinitionTarget ?? x.Id),
        CurrentIconPath = x.IconPath, IsCustomized = true, IsBuilderAssigned = true,
        AcceptsPng = x.DefinitionCategory is "nexus" or "start11" or "quickstartdock" or "flickdock",
        NativeTarget = x, DropHint = english ? "Edit package only" : "Nur Paket bearbeiten"
    }).ToList();

    /// <summary>Rows whose current icon still points to a legacy temporary icon file.</summary>
    public static IReadOnlyList<WinUiTargetRow> TemporaryIconReferences(string root, bool english)
    {
        // Runs every loader, with shortcuts searched recursively under root, and then overwrites
        // each row's icon with the live value from the system or the shortcut, so a builder entry
        // cannot hide a temporary reference. Window rows keep the icon they were loaded with. Only
        // rows whose path is flagged as a legacy temporary icon remain, one per id.
        return LoadTargets("system", english).Concat(LoadTargets("control", english)).Concat(LoadTargets("apps", english))
            .Concat(LoadTargets("filetypes", english)).Concat(LoadShortcuts(root, recursive: true, english)).Concat(LoadTaskbar(english))
            .Concat(LoadFolders(root, english))
            .Select(x => { if (x.NativeTarget is IconTarget target) x.CurrentIconPath = TargetService.CurrentIconPath(target); else if (x.NativeTarget is string path) x.CurrentIconPath = ShortcutService.GetIconLocation(path); return x; })
            .Where(x => DurableIconStorage.IsLegacyTemporaryIcon(x.CurrentIconPath))
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).Select(x => x.First()).ToList();
    }

    public static WinUiApplyResult RepairTemporaryIconReferences(string root, bool english)
    {
        // The row list is computed once, before anything is written, and is re-applied in the same
        // order.
        var rows = TemporaryIconReferences(root, english);
        var repairRoot = Path.Combine(ProfileCatalog.Root, "Backups"); Directory.CreateDirectory(repairRoot);
        // The file name uses UTC time down to ten-thousandths of a second, so two runs close
        // together still get separate backup files.
        var backup = Path.Combine(repairRoot, "Temporary-icon-references-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-ffff") + ".json");
        File.WriteAllText(backup, JsonSerializer.Serialize(rows.Select(x => new { x.Id, x.Group, x.Name, x.CurrentIconPath }), new JsonSerializerOptions{WriteIndented=true}));
        int applied=0, failed=0;
        foreach (var row in rows)
        {
            try
            {
                // Ein angehängter Symbolindex (,0/,1) wird vor dem erneuten Anwenden entfernt.
                var current = row.CurrentIconPath.Trim('"'); var comma = current.LastIndexOf(','); if (comma > 0) current = current[..comma].Trim('"');
                // Apply sends the stripped path through DurableIconStorage.Persist before setting
                // it, so the target ends up pointing at the persisted result. For example,
                // "\"C:\Temp\a.ico\",0" is reduced to C:\Temp\a.ico first. A row that throws is
                // counted as failed, and the loop continues with the rest.
                Apply(row, current); applied++;
            }
            catch { failed++; }
        }
        if (applied > 0) RefreshShell();
        return new WinUiApplyResult { Applied = applied, Failed = failed };
    }

    public static IReadOnlyList<WinUiSuggestion> FindSuggestions(string group, string root, bool recursive, string iconFolder, bool english)
    {
        // A missing icon folder throws before any target is loaded or any library search starts.
        if (!Directory.Exists(iconFolder)) throw new DirectoryNotFoundException(iconFolder);
        // For the three dock keys, root is passed on as the explicit dock configuration. The same
        // root serves as the folder root for shortcuts and folders.
        var targets = group switch
        {
            "shortcuts" => LoadShortcuts(root, recursive, english),
            "taskbar" => LoadTaskbar(english),
            "folders" => LoadFolders(root, english),
            "system" or "control" or "apps" or "filetypes" => LoadTargets(group, english),
            "nexus" or "start11" => LoadSpecial(group, english),
            "quickstart" or "flickdock" or "docks" => LoadSpecial(group, english, root),
            _ => []
        };
        // Maps the UI group to a search category. For example, "control" searches "system"
        // candidates, shortcuts and taskbar share "apps", and "docks" or any unknown key searches
        // "all".
        var builderGroup = group switch { "system" or "control" => "system", "folders" => "folders", "taskbar" or "shortcuts" or "apps" => "apps", "filetypes" => "filetypes", "nexus" => "nexus", "start11" => "start11", "quickstart" => "quickstart", "flickdock" => "flickdock", _ => "all" };
        var candidates = IconChanger2026.PackageBuilder.BuilderWinUiBridge.Search(iconFolder, recursive: true, english, builderGroup);
        // Symbolbilder, die bereits zugewiesen oder im Paketentwurf vergeben sind, werden nicht erneut vorgeschlagen.
        var occupied = ProfileCatalog.All().Concat(ProfileCatalog.BuilderAll()).Select(x => SafeHash(x.IconPath)).Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // preselectedHashes remembers which images were already preselected for an earlier target.
        var rows = new List<WinUiSuggestion>(); var preselectedHashes=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in targets)
        {
            // A candidate needs an existing icon file and a BuilderRowMatches hit. Unreadable
            // files get an empty hash and are dropped, and so are images already in use.
            // Candidates with identical content collapse into their best-scored row, with ties
            // broken by path, and the three highest scores remain.
            var matches = candidates.Where(row => !string.IsNullOrWhiteSpace(row.IconPath) && File.Exists(row.IconPath) && BuilderRowMatches(target, row))
                .Select(row => new { Row = row, Hash = SafeHash(row.IconPath) })
                .Where(x => x.Hash.Length > 0 && !occupied.Contains(x.Hash))
                .GroupBy(x => x.Hash, StringComparer.OrdinalIgnoreCase).Select(g => g.OrderByDescending(x => x.Row.Score).ThenBy(x => x.Row.IconPath, StringComparer.OrdinalIgnoreCase).First())
                .OrderByDescending(x => x.Row.Score).ThenBy(x => x.Row.IconPath, StringComparer.OrdinalIgnoreCase).Take(3).ToList();
            for(int i=0;i<matches.Count;i++)
            {
                // Only a target's first suggestion can be preselected, and only if no earlier
                // target claimed the same image. With targets A and B both led by image H, A's row
                // is selected and B's is shown unselected. Rank runs from 1 to 3.
                var x=matches[i]; bool selected=i==0&&preselectedHashes.Add(x.Hash);
                rows.Add(new WinUiSuggestion{Id=target.Id,Group=target.Group,TargetName=target.Name,IconPath=x.Row.IconPath,
                    Score=x.Row.Score,Reason=x.Row.Match,Rank=i+1,IsSelected=selected});
            }
        }
        return rows;
    }

    /// <summary>Connects ids, target paths, names and aliases of package definitions with a target row.</summary>
    private static bool BuilderRowMatches(WinUiTargetRow target, IconChanger2026.PackageBuilder.BuilderWinUiRow row)
    {
        if (target.Id.Equals(row.Id,StringComparison.OrdinalIgnoreCase)) return true;
        // Shortcut rows carry their path only in NativeTarget, so that path is used when
        // TargetPath is empty.
        var targetPath = target.TargetPath; if (string.IsNullOrWhiteSpace(targetPath) && target.NativeTarget is string p) targetPath = p;
        if (!string.IsNullOrWhiteSpace(targetPath) && (PathsEqual(targetPath, row.DefinitionTargetPath) || PathsEqual(targetPath, row.ActualTarget) || PathsEqual(targetPath, row.DefinitionLocator))) return true;
        // Start 11 und FlickDock werden ausschließlich über ihre eigene Zieldatei zugeordnet.
        if (target.Group is "start11" or "flickdock") return false;
        var targetName = Normalize(target.Name);
        // A name that normalizes to empty never matches through TargetName.
        if (targetName.Length > 0 && targetName.Equals(Normalize(row.TargetName), StringComparison.OrdinalIgnoreCase)) return true;
        if (row.DefinitionAliases.Any(a => targetName.Equals(Normalize(a), StringComparison.OrdinalIgnoreCase))) return true;
        if (IconChanger2026.PackageBuilder.BuilderWinUiBridge.IsStructuredSystemFile(row.IconPath ?? "")) return false;
        var names = ComparableTokens(target.Name);
        foreach (var label in row.DefinitionAliases.Append(row.TargetName).Append(row.DefinitionTarget.Replace('-',' ')))
        { var aliasNames = ComparableTokens(label); if (names.Count > 0 && aliasNames.Count > 0 && names.Count(aliasNames.Contains)==Math.Min(names.Count,aliasNames.Count) && (Math.Min(names.Count,aliasNames.Count)>1 || names.Intersect(aliasNames).First().Length>=4)) return true; }
        // Colons become spaces before normalizing, so the id "system:computer" equals category
        // "system" with target "computer" and an empty variant.
        var targetId = Normalize(target.Id.Replace(':', ' ')); var definition = Normalize((row.DefinitionCategory + " " + row.DefinitionTarget + " " + row.DefinitionVariant).Replace(':', ' '));
        return targetId.Length > 0 && targetId.Equals(definition, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Drops extra words that name an edition, a vendor or an action, so "Standard Editor" and
    /// "Editor" both reduce to {"editor"}.
    /// </summary>
    private static HashSet<string> ComparableTokens(string value)
        => Tokens(value).Where(token => token is not "ins" and not "installed" and not "requested" and not "std" and not "standard" and not "ofc" and not "office" and not "adb" and not "adobe" and not "lbo" and not "mso" and not "remove" and not "uninstall" and not "entfernen").ToHashSet(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both sides are trimmed, stripped of quotes, expanded for environment variables and made full
    /// paths, then compared without regard to case. If that throws, the raw strings are compared
    /// the same way.
    /// </summary>
    private static bool PathsEqual(string left,string right)
    { if(string.IsNullOrWhiteSpace(left)||string.IsNullOrWhiteSpace(right))return false;
      try{return Path.GetFullPath(Environment.ExpandEnvironmentVariables(left.Trim().Trim('"'))).Equals(Path.GetFullPath(Environment.ExpandEnvironmentVariables(right.Trim().Trim('"'))),StringComparison.OrdinalIgnoreCase);}catch{return left.Equals(right,StringComparison.OrdinalIgnoreCase);} }
    public static string ApplyWallpaper(string path) => WallpaperService.Apply(path);
    /// <summary>
    /// The scheme is imported before it is applied, and the return value is its name.
    /// </summary>
    public static string ApplyCursorScheme(string infPath) { var s=CursorSchemeService.Import(infPath); CursorSchemeService.Apply(s); return s.Name; }
    /// <summary>
    /// In builder mode the result comes from PackageDraftStore.Save. Otherwise it is
    /// "exported|skipped|path", for example "12|3|D:\out.zip".
    /// </summary>
    public static string ExportPackage(string path, string name, string description, bool builderMode = false)
    {
        if (builderMode) return PackageDraftStore.Save(path, name, description);
        var result = ProfileService.Export(path, name, description, builderMode);
        return $"{result.ExportedCount}|{result.SkippedCount}|{path}";
    }

    /// <summary>
    /// Inspects the package against the current targets. Assignments counts every item found, and
    /// Applicable counts only those the inspection selected.
    /// </summary>
    public static WinUiPackageInfo InspectPackage(string path, string root, bool english)
    {
        var (system, start11, nexus, dock) = PackageContext(root, english);
        var (manifest, items) = ProfileService.Inspect(path, system, start11, nexus, dock, english);
        return new WinUiPackageInfo { Name = manifest.Name, Description = manifest.Description, Assignments = items.Count, Applicable = items.Count(x => x.IsSelected) };
    }

    /// <summary>
    /// Inspects the package against the current targets, backs up existing assignments, applies
    /// each selected item, and then applies the packaged wallpaper and cursor scheme. Finally it
    /// refreshes shell icons once.
    /// </summary>
    public static WinUiApplyResult ApplyPackage(string path, string root, bool english)
    {
        var (system, start11, nexus, portable) = PackageContext(root, english);
        var (manifest, items) = ProfileService.Inspect(path, system, start11, nexus, portable, english);
        // Ein mitgeliefertes Hintergrundbild und Cursor-Schema sind keine ICO-Zuweisungen und werden
        // deshalb nach den Symbolen gesondert angewendet.
        var appearance = ProfileService.ExtractAppearance(path, manifest);
        int ok = 0, failed = 0;
        // Vor dem Massenimport wird der aktuelle Zustand gesichert, sofern Zuweisungen vorhanden sind.
        if (ProfileCatalog.All().Count > 0)
        {
            // The backup goes under AppPaths.DataRoot and is named with local time. It is not
            // inside a try block, so an export exception ends the import before any icon changes.
            var backups = Path.Combine(AppPaths.DataRoot, "Backups"); Directory.CreateDirectory(backups);
            ProfileService.Export(Path.Combine(backups, $"Before-WinUI-import-{DateTime.Now:yyyyMMdd-HHmmss}.icpackage.zip"), "Automatic backup", "Before WinUI package import");
        }
        // Each item is routed by its first non-null target, in the order window, system target,
        // start item, nexus item, dock item, shortcut. An item with none of these counts as
        // failed. An exception counts as failed without stopping the loop.
        foreach (var item in items.Where(x => x.IsSelected))
        {
            try
            {
                if (item.TaskbarWindow != null)
                {
                    TaskbarWindowService.Apply(item.TaskbarWindow, item.IconPath);
                    // Setzt zusätzlich das Symbol der zugehörigen .lnk-Datei.
                    if (item.ShortcutPath != null) ShortcutService.SetIcon(item.ShortcutPath, item.IconPath);
                    // The catalog key is the item's shortcut path when present, otherwise the
                    // window's launcher path.
                    ProfileCatalog.RecordTaskbarShortcut(item.ShortcutPath ?? TaskbarWindowService.LauncherPath(item.TaskbarWindow),item.Name,item.IconPath,item.Entry.TargetPath,item.Entry.AppUserModelId);
                }
                else if (item.Target != null)
                {
                    TargetService.Apply(item.Target, item.IconPath);
                    AssignmentStore.Record(item.Target, item.IconPath);
                    ProfileCatalog.Record(item.Target, item.IconPath);
                }
                else if (item.Start11Target != null)
                {
                    var managed = Start11Service.SaveManagedPng(item.IconPath, item.Start11Target);
                    Start11Service.Apply(item.Start11Target, managed);
                    ProfileCatalog.Record(item.Start11Target, managed);
                }
                else if (item.NexusTarget != null)
                {
                    NexusService.Apply(item.NexusTarget, item.IconPath);
                    ProfileCatalog.Record(item.NexusTarget, item.IconPath);
                }
                else if (item.PortableDockTarget != null)
                {
                    var managed = PortableDockService.SaveManagedPng(item.IconPath, item.PortableDockTarget);
                    PortableDockService.Apply(item.PortableDockTarget, managed);
                    ProfileCatalog.Record(item.PortableDockTarget, managed);
                }
                else if (item.ShortcutPath != null) { ShortcutService.SetIcon(item.ShortcutPath, item.IconPath); if(item.Entry.Kind=="TaskbarShortcut")ProfileCatalog.RecordTaskbarShortcut(item.ShortcutPath,item.Name,item.IconPath,item.Entry.TargetPath,item.Entry.AppUserModelId);else ProfileCatalog.RecordShortcut(item.ShortcutPath, item.Name, item.IconPath); }
                else { ++failed; continue; }
                ++ok;
            }
            catch { ++failed; }
        }
        // The manifest's default wallpaper is used, or else the first one listed. Wallpaper or
        // cursor exceptions are not counted; they leave the method after the icons are already
        // applied.
        var wp = appearance.Wallpapers.FirstOrDefault(x => x.Id == appearance.DefaultWallpaperId) ?? appearance.Wallpapers.FirstOrDefault();
        if (wp is not null) WallpaperService.Apply(wp.Path);
        if (appearance.CursorScheme is not null) CursorSchemeService.Apply(CursorSchemeService.Import(appearance.CursorScheme.InfPath));
        ShortcutService.RefreshShellIcons();
        return new WinUiApplyResult { Applied = ok, Failed = failed };
    }
    /// <summary>
    /// Only opens the package into the draft. Applied equals the number of draft rows, and Failed
    /// is always 0.
    /// </summary>
    public static WinUiApplyResult StagePackage(string path, string root, bool english)
    {
        var draft = PackageDraftStore.Open(path, english);
        return new WinUiApplyResult { Applied = draft.Rows.Count, Failed = 0 };
    }

    /// <summary>
    /// In builder mode only the draft is cleared. Otherwise the method backs up, then restores
    /// every live assignment it can find, counting successes and failures.
    /// </summary>
    public static WinUiResetResult ResetAll(string root, bool builderMode)
    {
        if (builderMode)
        {
            // The builder catalog is counted before clearing, so Restored reports how many builder
            // entries existed.
            var removedDraft = ProfileCatalog.BuilderAll().Count;
            PackageDraftStore.Clear();
            return new WinUiResetResult { Restored = removedDraft };
        }
        if (ProfileCatalog.All().Count > 0)
        {
            try
            {
                // A failed backup is ignored here, unlike in ApplyPackage, so a reset still
                // proceeds without one.
                var backup = Path.Combine(AppPaths.DataRoot, "Backups"); Directory.CreateDirectory(backup);
                ProfileService.Export(Path.Combine(backup, $"Before-reset-{DateTime.Now:yyyyMMdd-HHmmss}.icpackage.zip"), "Automatic backup", "Before complete reset");
            }
            catch { }
        }
        int ok = 0, failed = 0;
        // The window reset and switching off the folder symbol view are not counted in Restored or
        // Failed.
        TaskbarWindowService.ResetAll();
        FolderAppearanceService.SetSymbolView(false);
        // Folder targets under root are included, and only targets that currently have a custom
        // assignment are reset.
        var resetTargets = TargetService.LoadSystemTargets().Concat(TargetService.LoadControlPanelTargets()).Concat(TargetService.LoadAppTargets())
            .Concat(TargetService.LoadFileTypeTargets()).Concat(LoadFolders(root, false).Select(x => x.NativeTarget).OfType<IconTarget>()).ToList();
        foreach (var target in resetTargets.Where(TargetService.HasCustomAssignment))
        { try { TargetService.Reset(target); AssignmentStore.Remove(target); ProfileCatalog.Remove(target.Id); ++ok; } catch { ++failed; } }
        foreach (var item in NexusService.LoadItems().Where(NexusService.HasOriginal))
        { try { if (NexusService.Restore(item)) { ProfileCatalog.Remove(item.Id); ++ok; } else ++failed; } catch { ++failed; } }
        foreach (var item in Start11Service.LoadItems().Where(Start11Service.HasOriginal))
        { try { if (Start11Service.Restore(item)) { ProfileCatalog.Remove(item.Id); ++ok; } else ++failed; } catch { ++failed; } }
        foreach (var item in PortableDockService.LoadItems().Where(PortableDockService.HasOriginal))
        { try { if (PortableDockService.Restore(item)) { ProfileCatalog.Remove(item.Id); ++ok; } else ++failed; } catch { ++failed; } }
        // The shortcut catalog is captured before restoring, so the entries removed afterwards are
        // the ones that existed at the start.
        var shortcutCatalog=ProfileCatalog.All().Where(x=>x.Kind=="Shortcut"||x.Kind=="TaskbarShortcut").ToList();
        // Stored originals and expanded catalog locators are merged, limited to files that exist
        // and deduplicated ignoring case, so a shortcut in both lists is restored once.
        foreach (var path in ShortcutOriginalStore.Paths().Concat(shortcutCatalog.Select(x=>ProfileCatalog.Expand(x.Locator))).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        { try { ShortcutOriginalStore.RestoreOrDefault(path); ++ok; } catch { ++failed; } }
        // Katalogeinträge der Verknüpfungen erst nach deren Wiederherstellung entfernen.
        foreach (var item in shortcutCatalog) ProfileCatalog.Remove(item.Id);
        ShortcutService.RefreshShellIcons();
        return new WinUiResetResult { Restored = ok, Failed = failed };
    }

    /// <summary>
    /// Gathers everything a package entry might resolve to, including folder targets directly under
    /// root. Folder rows are loaded with the caller's language.
    /// </summary>
    private static (List<IconTarget>, List<Start11Item>, List<NexusDockItem>, List<PortableDockItem>) PackageContext(string root, bool english)
        => ([.. TargetService.LoadSystemTargets(), .. TargetService.LoadControlPanelTargets(), .. TargetService.LoadAppTargets(), .. TargetService.LoadFileTypeTargets(), .. LoadFolders(root,english).Select(x=>x.NativeTarget).OfType<IconTarget>()], Start11Service.LoadItems(), NexusService.LoadItems(), PortableDockService.LoadItems());

    /// <summary>
    /// A builder entry's icon is shown ahead of the live one. IsCustomized still reflects the real
    /// system assignment, so a row can show a draft icon while not being customized.
    /// </summary>
    private static WinUiTargetRow ToRow(IconTarget target, string group, bool english)
    {
        target.SetLanguage(english);
        return new WinUiTargetRow
        {
            Id = target.Id, Group = group, Name = target.Name, Detail = target.Detail,
            CurrentIconPath = ProfileCatalog.GetBuilder(target.Id)?.IconPath ?? TargetService.CurrentIconPath(target),
            IsBuilderAssigned = ProfileCatalog.GetBuilder(target.Id) != null,
            IsCustomized = TargetService.HasCustomAssignment(target),
            AcceptsPng = false, RequiresAdministrator = RequiresAdministrator(target), NativeTarget = target,
            DropHint = english ? "Drop an ICO file here" : "ICO-Datei hier ablegen"
        };
    }

    private static bool RequiresAdministrator(IconTarget target)
    {
        // Drive icons and the machine-wide Shell Icons (HKLM) always require administrator rights.
        // Shortcuts require them only when they lie below the all-users Start menu.
        if (target.Kind is IconTargetKind.Drive or IconTargetKind.MachineShellIcon) return true;
        if (target.Kind != IconTargetKind.Shortcut || string.IsNullOrWhiteSpace(target.Path)) return false;
        var commonStart = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
        if (string.IsNullOrWhiteSpace(commonStart)) commonStart = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows\Start Menu");
        // A backslash is added to both paths so that a sibling folder such as "Start Menu2" does
        // not pass as lying inside "Start Menu". Paths that cannot be resolved count as not
        // needing rights.
        try { var full = Path.GetFullPath(target.Path).TrimEnd('\\') + '\\'; var root = Path.GetFullPath(commonStart).TrimEnd('\\') + '\\'; return full.StartsWith(root, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// The file name is scored against the target's name, its id with colons turned into spaces,
    /// and the file-name stem of its detail. Only the best of these counts. A leading "app",
    /// "file", "sys", "fldr" or "folder" part restricts which groups may match, is stripped before
    /// comparison and adds 8 points. For example, "app-mail.ico" against a shortcut named "Mail"
    /// scores 112 for the exact name, plus 8 for the prefix and 4 for the expected ICO extension,
    /// which gives 124 and "Eindeutiger Name". A CamelCase stem is split first: "FolderOpen"
    /// reads "Folder Open".
    /// </summary>
    internal static int SuggestionScore(WinUiTargetRow target, string path, out string reason)
    {
        // A break is inserted before each capital that follows a lowercase letter or digit, so
        // "Win10Icon" becomes "Win10 Icon".
        var stem = System.Text.RegularExpressions.Regex.Replace(Path.GetFileNameWithoutExtension(path), "(?<=[a-z0-9])(?=[A-Z])", " ");
        // Only the first '-', '_' or '.' counts, and it must not be the first character. A prefix
        // not in the list stays in the stem, and its field check passes.
        var prefix = ""; var boundary = stem.IndexOfAny(new[] { '-', '_', '.' });
        if (boundary > 0) { prefix = Normalize(stem[..boundary]); if (prefix is "app" or "file" or "sys" or "fldr" or "folder") stem = stem[(boundary + 1)..]; }
        bool fieldMatches = prefix switch { "app" => target.Group is "shortcuts" or "flickdock" or "taskbar" or "start11" or "apps" or "nexus" or "docks" or "quickstart", "file" => target.Group == "filetypes", "sys" => target.Group is "system" or "control", "fldr" or "folder" => target.Group == "folders" || target.Id.Contains("folder", StringComparison.OrdinalIgnoreCase), _ => true };
        // A prefix that names another group rules the file out entirely: the score is 0 and the
        // reason is empty.
        if (!fieldMatches) { reason = ""; return 0; }
        var fileName = Normalize(stem); var fileTokens = Tokens(stem);
        // Empty sources are skipped, so a target without a detail is scored on its name and id
        // only.
        var names = new[] { target.Name, target.Id.Replace(':', ' '), Path.GetFileNameWithoutExtension(target.Detail) }.Where(x => !string.IsNullOrWhiteSpace(x));
        int score = 0;
        foreach (var name in names)
        {
            var normalized = Normalize(name);
            if (fileName == normalized) score = Math.Max(score, 112);
            var nameTokens = Tokens(name);
            if (nameTokens.Count == 0) continue;
            int matches = nameTokens.Count(fileTokens.Contains);
            // When all name tokens occur in the file name, the score is 86 plus 4 per token,
            // capped at 12 extra, so three or more tokens give 98. A partial match needs at least
            // half the name tokens and no file token the name lacks, so "FolderClosed" is no
            // match for "Open folder". It scores 74 plus 4 per matching token.
            if (matches == nameTokens.Count && matches > 0) score = Math.Max(score, 86 + Math.Min(12, matches * 4));
            else if (matches >= 1 && matches * 2 >= nameTokens.Count && fileTokens.IsSubsetOf(nameTokens))
                score = Math.Max(score, 74 + matches * 4);
        }
        if (prefix is "app" or "file" or "sys" or "fldr" or "folder") score += 8;
        // The extension bonus depends on the target: PNG for rows that accept PNG, ICO for all
        // others. "FolderOpen.png" for a non-PNG target named "Open folder" gets 94 from its
        // tokens and no bonus.
        if (Path.GetExtension(path).Equals(target.AcceptsPng ? ".png" : ".ico", StringComparison.OrdinalIgnoreCase)) score += 4;
        reason = score >= 110 ? "Eindeutiger Name" : score >= 90 ? "Passende Schlüsselwörter" : "Ähnliche Bezeichnung";
        return score;
    }

    /// <summary>
    /// Lowercases the value, removes accents by decomposing and dropping combining marks, and turns
    /// every other non-alphanumeric character into one space, so "Café_Menü" becomes "cafe menu".
    /// </summary>
    private static string Normalize(string value)
    {
        var decomposed = value.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder();
        foreach (char ch in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                builder.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
        return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Keeps distinct words of two or more characters and drops generic words, so "Mail App Icon"
    /// gives {"mail"}.
    /// </summary>
    private static HashSet<string> Tokens(string value)
        => Normalize(value).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(x => x.Length >= 2 && x is not "icon" and not "app" and not "application" and not "windows")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the SHA-256 of the file's content as uppercase hex, or an empty string on any error.
    /// Callers drop empty hashes.
    /// </summary>
    internal static string SafeHash(string path)
    {
        try { using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)); }
        catch { return ""; }
    }
    private static bool IsShortcutFile(string path) => Path.GetExtension(path).Equals(".lnk", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".url", StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<string> EnumerateFilesSafe(string root, SearchOption option)
    {
        // The top-level listing is turned into an array inside the try block, so errors that occur
        // while enumerating are caught here and not later by the caller.
        if (option == SearchOption.TopDirectoryOnly)
        {
            try { return Directory.EnumerateFiles(root).ToArray(); } catch { return []; }
        }
        // The recursive walk uses an explicit stack, depth first and unsorted. Each folder's files
        // and subfolders are read in separate try blocks, so a refusal on one folder loses only
        // that folder.
        var files = new List<string>(); var stack = new Stack<string>(); stack.Push(root);
        while (stack.Count > 0)
        {
            var folder = stack.Pop();
            try { files.AddRange(Directory.EnumerateFiles(folder)); } catch { }
            try { foreach (var child in Directory.EnumerateDirectories(folder)) stack.Push(child); } catch { }
        }
        return files;
    }
}
