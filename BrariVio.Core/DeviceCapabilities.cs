namespace BrariVio.Core;

public static class DeviceCapabilities
{
    public const int Version = 1;

    /// <summary>
    /// Platform names match exactly and case-sensitively. Any other string gets an empty list,
    /// never null.
    /// </summary>
    public static string[] ForPlatform(string platform) => platform switch
    {
        "Android" => ["source", "receive", "lan", "usb", "hotspot", "reward"],
        "iOS" => ["source", "lan"],
        "Windows" or "Linux" or "macOS" => ["receive", "lan", "usb"],
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// A peer that sends no capability list gets its platform's defaults. A list can only narrow
    /// them: names the platform does not have are dropped.
    /// </summary>
    public static string[] Resolve(string platform, string? version, string? wire)
    {
        var known = ForPlatform(platform);
        if (version is null || wire is null) return known;
        return wire.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(known.Contains).Distinct().ToArray();
    }

    public static string? StoreUrl(string platform) => platform switch
    {
        "Android" => null,
        "iOS" => null,
        "Windows" => null,
        "Linux" => null,
        "macOS" => null,
        _ => null
    };
}
