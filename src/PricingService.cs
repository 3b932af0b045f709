using System.Text.Json;

namespace OpenClawJsonViewer;

/// <summary>One package that PurchaseDialog offers.</summary>
public class PackageInfo
{
    public string id { get; set; }
    public bool active { get; set; }
    public decimal price { get; set; }
    public string displayName { get; set; }
    public string description { get; set; }
}

/// <summary>Reads the package list from pricing.json beside the exe.</summary>
public static class PricingService
{
    private static readonly string PricingFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pricing.json");

    /// <summary>A missing or unreadable file gives null, and the dialog keeps its own texts.</summary>
    public static Task<List<PackageInfo>> GetPackagesAsync()
    {
        try
        {
            return Task.FromResult(JsonSerializer.Deserialize<List<PackageInfo>>(File.ReadAllText(PricingFile)));
        }
        catch
        {
            return Task.FromResult<List<PackageInfo>>(null);
        }
    }
}
