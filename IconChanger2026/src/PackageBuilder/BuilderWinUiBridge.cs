/*
 * Connects a WinUI builder to the package services by turning internal BuilderRow records into
 * flat BuilderWinUiRow objects for display, and back into BuilderRow lists for export. Imports and
 * exports can also carry wallpapers and a cursor scheme. On the way back, each row's
 * TargetDefinition comes from the catalog by id, or is rebuilt from the definition fields copied
 * onto the row. Cursor schemes are read from a Windows INF file and its neighbouring CUR and ANI
 * files. Default icons are looked up per target and kept in a lock-guarded, case-insensitive cache
 * keyed by target id; null results are cached too.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using IconChanger2026.Preview;

namespace IconChanger2026.PackageBuilder;

public static class BuilderWinUiBridge
{
    public static string ResolveStart11DisplayName(string target)
    {
        return DockAppNameMatcher.DisplayName(target);
    }
    /// <summary>
    /// Returns true only when the path parses into a short prefix and a name, the prefix is "sys"
    /// in any letter case, and the catalog treats the name as a structured system name; a failed
    /// parse returns false.
    /// </summary>
    public static bool IsStructuredSystemFile(string path)
    {
        if (NamingRules.TryParseShortPrefix(path,out var prefix,out var name))
        {
            return prefix.Equals("sys",StringComparison.OrdinalIgnoreCase)&&TargetCatalog.IsStructuredSystemName(name);
        }
        return false;
    }
    /// <summary>
    /// Rows come from a recursive search of the imported root, and rows without an icon path are
    /// dropped, so targets with no matched icon do not reach the package. The description is always
    /// empty here.
    /// </summary>
    public static BuilderWinUiPackage ImportIconPackager(string source,bool english)
    {
        var package=ThemeImportService.ImportIconPackager(source);
        return new()
        {
            Name=package.Name,
            Description="",
            Rows=Search(package.Root,true,english).Where(x=>!string.IsNullOrWhiteSpace(x.IconPath)).ToList()
        };
    }
    /// <summary>
    /// The edition rank of "IconChanger2026" limits what the search returns. The category filter
    /// runs before sorting, and rows for the same section and target are ordered by descending
    /// score, so the best match comes first.
    /// </summary>
    public static IReadOnlyList<BuilderWinUiRow> Search(string folder,bool recursive,bool english,string category="all")
    {
        return IconSearchService.Search(folder,recursive,PackageService.Edition("IconChanger2026").Rank,english)
            .Select(ToDto)
            .Where(x=>CategoryMatches(x.SectionOrder,category))
            .OrderBy(x=>x.SectionOrder)
            .ThenBy(x=>x.TargetName)
            .ThenByDescending(x=>x.Score)
            .ToList();
    }
    /// <summary>
    /// Imported rows are sorted by section and target name only, not by score. Cursor stays null
    /// when the package has no cursor scheme.
    /// </summary>
    public static BuilderWinUiPackage Import(string package,bool english)
    {
        var imported=PackageService.Import(package,english);
        return new()
        {
            Name=imported.Manifest.Name,Description=imported.Manifest.Description,
            Rows=imported.Rows.Select(ToDto).OrderBy(x=>x.SectionOrder).ThenBy(x=>x.TargetName).ToList(),
            Wallpapers=imported.Wallpapers.Select(x=>new BuilderWallpaperDto{Id=x.Id,Name=x.Name,Path=x.Path}).ToList()
            ,DefaultWallpaperId=imported.DefaultWallpaperId
            ,Cursor=imported.CursorScheme==null?null:new BuilderCursorDto{
                Name=imported.CursorScheme.Name,InfPath=imported.CursorScheme.InfPath,
                Files=imported.CursorScheme.Files.ToList()
            }
        };
    }
    /// <summary>
    /// Writes rows only, with no wallpapers or cursor, and returns the path reported by the export
    /// service.
    /// </summary>
    public static string Export(string path,string name,string description,IEnumerable<BuilderWinUiRow> source)
    {
        return PackageService.Export(path,"IconChanger2026",name,description,ConvertRows(source)).Path;
    }
    public static string ExportPackage(string path,BuilderWinUiPackage package)
    {
        var wallpapers=package.Wallpapers.Select(x=>new WallpaperSource(x.Id,x.Name,x.Path));
        // A package without a cursor passes null, so the export has no cursor scheme.
        var cursor=package.Cursor==null?null:new CursorSchemeSource(
            package.Cursor.Name,package.Cursor.InfPath,package.Cursor.Files);
        return PackageService.Export(path,"IconChanger2026",package.Name,package.Description,
            ConvertRows(package.Rows),wallpapers,package.DefaultWallpaperId,cursor).Path;
    }
    /// <summary>
    /// Rows are normalized before anything else. The extension is lowercased before the check, so
    /// "Theme.IP" is accepted. Any other extension throws before the export service runs. The
    /// result echoes the caller's path.
    /// </summary>
    public static NativeIconPackagerResult ExportIconPackager(
        string path,string name,string description,IEnumerable<BuilderWinUiRow> source)
    {
        source=NativePackageNormalizer.Normalize(new(){Rows=source.ToList()}).Rows;
        var extension=Path.GetExtension(path).ToLowerInvariant();
        if(extension is not(".ip" or ".iptheme"))
            throw new InvalidDataException("IconPackager export requires .ip or .iptheme.");
        // nativeExport is true here, so each row's ExportRequested follows its IsSelected flag.
        var result=IconPackagerExportService.Export(path,name,description,ConvertRows(source,true));
        return new(result.Exported,result.Skipped,path);
    }
    /// <summary>
    /// Rebuilds BuilderRow objects for the package services. A row the catalog does not know, and
    /// whose own definition fields are incomplete, is skipped without an error.
    /// </summary>
    private static List<BuilderRow> ConvertRows(IEnumerable<BuilderWinUiRow> source,bool nativeExport=false)
    {
        var legacy=new List<BuilderRow>();
        foreach(var r in source)
        {
            // The catalog entry wins over the definition fields stored on the row; ToDefinition is
            // used only when ResolveKey returns null.
            var resolved=TargetCatalog.ResolveKey(r.Id)??r.ToDefinition();
            if(resolved==null)continue;
            legacy.Add(new()
            {
                Definition=resolved,
                ExportRequested=nativeExport && r.IsSelected,
                IconPath=r.IconPath??"",
                SourceHash=File.Exists(r.IconPath)?IconSearchService.ComputeHash(r.IconPath!):"",
                Score=r.Score,MatchDe=r.Match,MatchEn=r.Match,EditionAvailable=true,
                English=r.English,IsSelected=r.IsSelected
            });
        }
        return legacy;
    }
    /// <summary>
    /// Copies every definition field onto the row so that ToDefinition can later rebuild the target
    /// when the catalog cannot resolve the id.
    /// </summary>
    private static BuilderWinUiRow ToDto(BuilderRow r)=>new()
    {
        Id=r.Definition.Id,SectionOrder=r.SectionOrder,Section=r.SectionDisplay,
        TargetName=r.TargetName,ActualTarget=r.ActualTarget,IconPath=r.IconPath,
        Score=r.Score,Match=r.MatchDisplay,Status=r.Status,IsSelected=r.IsSelected,
        English=r.English,DefinitionCategory=r.Definition.Category,
        DefinitionTarget=r.Definition.Target,DefinitionVariant=r.Definition.Variant,
        DefinitionKind=r.Definition.Kind,
        DefinitionNameDe=r.Definition.NameDe,
        DefinitionNameEn=r.Definition.NameEn,DefinitionLocator=r.Definition.Locator,
        DefinitionMinimumEditionRank=r.Definition.MinimumEditionRank,
        DefinitionAliases=r.Definition.Aliases,DefinitionTargetPath=r.Definition.TargetPath,
        DefinitionAppUserModelId=r.Definition.AppUserModelId
    };
    /// <summary>
    /// The category is compared in lower case, so "Start11" keeps only section order 31. "docks"
    /// keeps the whole range 30–39, which includes nexus, start11, quickstart and flickdock. "all"
    /// and any unknown category keep every row.
    /// </summary>
    private static bool CategoryMatches(int order,string category)=>category.ToLowerInvariant() switch
    {
        "system"=>order==0,"folders"=>order==10,"apps"=>order==20,"nexus"=>order==30,
        "start11"=>order==31,"quickstart"=>order==32,"flickdock"=>order==33,
        "filetypes"=>order==99,"docks"=>order is >=30 and <=39,_=>true
    };
}
public sealed record NativeIconPackagerResult(int ExportedCount,int SkippedCount,string Path);
public sealed class BuilderWinUiPackage
{
    public string Name{get;set;}="";
    public string Description{get;set;}="";
    public List<BuilderWinUiRow> Rows{get;set;}=[];
    public List<BuilderWallpaperDto> Wallpapers{get;set;}=[];
    public string? DefaultWallpaperId{get;set;}
    public BuilderCursorDto? Cursor{get;set;}
}
public sealed class BuilderWallpaperDto
{
    public string Id{get;set;}="";
    public string Name{get;set;}="";
    public string Path{get;set;}="";
}
public sealed class BuilderCursorDto
{
    public string Name{get;set;}="";
    public string InfPath{get;set;}="";
    public List<string> Files{get;set;}=[];
}
/// <summary>
/// Mutable row object used by the UI. Its Definition* properties mirror a TargetDefinition. Unset
/// values default to the variant "base" and a minimum edition rank of 5.
/// </summary>
public sealed class BuilderWinUiRow
{
    /// <summary>
    /// Resolved again on every read, so it follows changes to IconPath.
    /// </summary>
    public string PreviewPath=>HighResolutionPreview.Resolve(IconPath);
    public string Id{get;set;}="";
    public int SectionOrder{get;set;}
    public string Section{get;set;}="";
    public string TargetName{get;set;}="";
    public string ActualTarget{get;set;}="";
    public string? IconPath{get;set;}
    public int Score{get;set;}
    public string Match{get;set;}="";
    public string Status{get;set;}="";
    public bool IsSelected{get;set;}
    public bool English{get;set;}
    public string DefinitionCategory{get;set;}="";
    public string DefinitionTarget{get;set;}="";
    public string DefinitionVariant{get;set;}="base";
    public string DefinitionKind{get;set;}="";
    public string DefinitionNameDe{get;set;}="";
    public string DefinitionNameEn{get;set;}="";
    public string DefinitionLocator{get;set;}="";
    public int DefinitionMinimumEditionRank{get;set;}=5;
    public string[] DefinitionAliases{get;set;}=[];
    public string DefinitionTargetPath{get;set;}="";
    public string DefinitionAppUserModelId{get;set;}="";
    /// <summary>
    /// Returns null when category, target or kind is blank, which makes ConvertRows skip the row.
    /// Blank German or English names fall back to TargetName, and null aliases become an empty
    /// array.
    /// </summary>
    internal TargetDefinition? ToDefinition()
    {
        if(string.IsNullOrWhiteSpace(DefinitionCategory)||
           string.IsNullOrWhiteSpace(DefinitionTarget)||
           string.IsNullOrWhiteSpace(DefinitionKind))return null;
        return new(DefinitionCategory,DefinitionTarget,DefinitionVariant,Id,
            DefinitionKind,string.IsNullOrWhiteSpace(DefinitionNameDe)?TargetName:DefinitionNameDe,
            string.IsNullOrWhiteSpace(DefinitionNameEn)?TargetName:DefinitionNameEn,
            DefinitionLocator,DefinitionMinimumEditionRank,DefinitionAliases??[],
            DefinitionTargetPath,DefinitionAppUserModelId);
    }
}
internal static class CursorInfService
{
    public static CursorSchemeSource Import(string infPath)
    {
        // Rejects a missing file, and any extension other than ".inf" in any letter case, with a
        // German message.
        if(!File.Exists(infPath)||!Path.GetExtension(infPath).Equals(".inf",StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Bitte eine Windows-Cursor-INF-Datei auswählen.");
        var folder=Path.GetDirectoryName(Path.GetFullPath(infPath))!;
        // Searches the INF's folder and all its subfolders, and keeps at most the first 128 CUR or
        // ANI files in enumeration order.
        var files=Directory.EnumerateFiles(folder,"*",SearchOption.AllDirectories)
            .Where(x=>Path.GetExtension(x).Equals(".cur",StringComparison.OrdinalIgnoreCase)||
                     Path.GetExtension(x).Equals(".ani",StringComparison.OrdinalIgnoreCase))
            .Take(128).ToList();
        if(files.Count==0)throw new InvalidDataException("Zur INF-Datei wurden keine CUR- oder ANI-Dateien gefunden.");
        var bytes=File.ReadAllBytes(infPath);
        // A leading FF FE byte-order mark selects UTF-16 little-endian decoding; anything else is
        // decoded as UTF-8.
        var text=bytes.Length>=2&&bytes[0]==0xFF&&bytes[1]==0xFE?
            System.Text.Encoding.Unicode.GetString(bytes):System.Text.Encoding.UTF8.GetString(bytes);
        var schemeName=Path.GetFileNameWithoutExtension(infPath);
        var strings=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        var inStrings=false;
        // First pass: gathers key/value pairs from the [Strings] section. Every section header
        // switches inStrings, so only lines after "[Strings]" and before the next header count.
        // Only the first '=' splits a line, and surrounding quotes are removed from the value.
        foreach(var rawLine in text.Split(["\r\n","\n"],StringSplitOptions.None))
        {
            var line=rawLine.Trim();
            if(line.StartsWith("["))inStrings=line.Equals("[Strings]",StringComparison.OrdinalIgnoreCase);
            else if(inStrings&&line.Contains('='))
            {
                var pieces=line.Split('=',2);
                strings[pieces[0].Trim()]=pieces[1].Trim().Trim('"');
            }
        }
        // Second pass: replaces each %key% token with its [Strings] value. Unknown tokens stay as
        // written, so the scheme search below sees the raw text.
        foreach(var line in text.Split(["\r\n","\n"],StringSplitOptions.None))
        {
            var expanded=Regex.Replace(line,"%([^%]+)%",m=>strings.TryGetValue(m.Groups[1].Value,out var v)?v:m.Value);
            if(!expanded.Contains("Control Panel\\Cursors\\Schemes",StringComparison.OrdinalIgnoreCase))continue;
            var values=Regex.Matches(expanded,"\"([^\"]*)\"").Select(m=>m.Groups[1].Value).ToList();
            // In a scheme registry line, the second quoted value is taken as the scheme name. The
            // last matching line wins, and the file name is the fallback.
            if(values.Count>=3&&!string.IsNullOrWhiteSpace(values[1]))schemeName=values[1];
        }
        // The scheme keeps the INF's absolute path along with the collected cursor files.
        return new(schemeName,Path.GetFullPath(infPath),files);
    }
}
internal static class DefaultIconService
{
    /// <summary>
    /// The lock is held while LoadCore runs, so concurrent loads happen one at a time. A null
    /// result is cached as well, so a target that produced no icon is never looked up again.
    /// </summary>
    public static ImageSource? Load(TargetDefinition target)
    {
        lock(Cache)
        {
            if(Cache.TryGetValue(target.Id,out var cached))return cached;
            var image=LoadCore(target);
            Cache[target.Id]=image;
            return image;
        }
    }
    public static ImageSource? LoadNeutral()
    {
        // Loaded on the first call. If the load returns null, _neutral stays null and the next
        // call tries again.
        lock(Cache)return _neutral??=LoadShell("placeholder.ico",0x00000080);
    }
    /// <summary>
    /// Checks sources in order: the registry icon location, folder, drive, file type, a shortcut
    /// with an existing target, and finally a generic placeholder.exe icon. Any exception gives
    /// null, which Load then caches.
    /// </summary>
    private static ImageSource? LoadCore(TargetDefinition target)
    {
        try
        {
            var registry=LoadLocation(ReadRegistryDefault(target));
            if(registry!=null)return registry;
            if(target.Kind.Equals("Folder",StringComparison.OrdinalIgnoreCase)||
               target.Target.Contains("folder",StringComparison.OrdinalIgnoreCase))
                return LoadShell("folder",0x00000010);
            if(target.Kind.Equals("Drive",StringComparison.OrdinalIgnoreCase))
                // Only a concrete drive resolves to its actual drive icon; an anonymous
                // "virtual drive" (which has none) falls back to the directory.
                return LoadShell(target.Locator,0x00000010,false)??LoadShell("C:\\",0x00000010);
            if(target.Kind.Equals("FileType",StringComparison.OrdinalIgnoreCase))
                return LoadShell("placeholder."+target.Target.TrimStart('.'),0x00000080);
            if(target.Kind.Contains("Shortcut",StringComparison.OrdinalIgnoreCase)&&
               !string.IsNullOrWhiteSpace(target.TargetPath))
            {
                // Environment variables are expanded first. If the file does not exist, the method
                // falls through to the placeholder.exe icon.
                var app=Environment.ExpandEnvironmentVariables(target.TargetPath);
                if(File.Exists(app))return LoadShell(app,0x00000080,false);
            }
            return LoadShell("placeholder.exe",0x00000080);
        }catch{return null;}
    }
    /// <summary>
    /// Locator has the form "key|value"; a missing value part means the key's default value. Split
    /// always returns at least one element, so the check on parts[0] is what catches a blank
    /// locator. Values are read without expanding environment names.
    /// </summary>
    private static string? ReadRegistryDefault(TargetDefinition target)
    {
        var parts=target.Locator.Split('|',2);
        if(parts.Length==0||string.IsNullOrWhiteSpace(parts[0]))return null;
        var key=parts[0];var value=parts.Length==2?parts[1]:string.Empty;
        try
        {
            // Strips the 17-character "Software\Classes\" prefix and opens the rest under
            // HKEY_CLASSES_ROOT. For example, "Software\Classes\txtfile\DefaultIcon|" opens
            // "txtfile\DefaultIcon" and reads its default value.
            if(key.StartsWith(@"Software\Classes\",StringComparison.OrdinalIgnoreCase))
                using(var k=Registry.ClassesRoot.OpenSubKey(key[17..]))
                    return k?.GetValue(value,null,RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            // Replaces the 57-character Explorer CLSID prefix with "CLSID\" under
            // HKEY_CLASSES_ROOT. If the named value is missing, it falls back to the key's default
            // value.
            if(key.StartsWith(@"Software\Microsoft\Windows\CurrentVersion\Explorer\CLSID\",StringComparison.OrdinalIgnoreCase))
                using(var k=Registry.ClassesRoot.OpenSubKey(@"CLSID\"+key[57..]))
                    return k?.GetValue(value,null,RegistryValueOptions.DoNotExpandEnvironmentNames) as string
                        ?? k?.GetValue("",null,RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            // When the machine key has no value, it builds a location in shell32.dll with the
            // value name used as the index. Registry errors are swallowed, and any other key form
            // returns null.
            if(target.Kind.Equals("MachineShellIcon",StringComparison.OrdinalIgnoreCase))
                using(var k=Registry.LocalMachine.OpenSubKey(key))
                {
                    var actual=k?.GetValue(value,null,RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    return string.IsNullOrWhiteSpace(actual)?"%SystemRoot%\\System32\\shell32.dll,"+value:actual;
                }
        }catch{}
        return null;
    }
    private static ImageSource? LoadLocation(string? value)=>ShellService.GetIconFromLocation(value);
    private static ImageSource? LoadShell(string path,uint attributes,bool useAttributes=true)=>ShellService.LoadShell(path,attributes,useAttributes);
    /// <summary>
    /// Keyed by target id without regard to letter case; guarded by locking on the dictionary
    /// itself.
    /// </summary>
    private static readonly Dictionary<string,ImageSource?> Cache=new(StringComparer.OrdinalIgnoreCase);
    private static ImageSource? _neutral;
}
