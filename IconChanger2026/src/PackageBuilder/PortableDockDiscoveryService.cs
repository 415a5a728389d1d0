namespace IconChanger2026.PackageBuilder;

/// <summary>
/// The QuickStart Dock and FlickDock tiles as builder targets. The INI files are found and read by
/// PortableDockService (ICONCHANGER_PORTABLE_DOCK_CONFIG first); the locator is
/// "&lt;ini full path&gt;|&lt;icon key&gt;".
/// </summary>
internal static class PortableDockDiscoveryService
{
    public static IReadOnlyList<TargetDefinition> Load()
    {
        try { return PortableDockService.LoadItems(loadIcons: false).Select(ToDefinition).ToList(); }
        catch { return []; }
    }

    static TargetDefinition ToDefinition(PortableDockItem item)
    {
        string kind = item.Product.StartsWith("QuickStart", StringComparison.Ordinal) ? "QuickStartDock" : "FlickDock";
        string name = item.Product + " – " + item.Name;
        return new(kind.ToLowerInvariant(), NamingRules.Normalize(item.Name), "base", item.Id, kind, name, name,
            item.ConfigPath + "|" + item.IconKey, 3, [item.Name], item.Target);
    }
}
