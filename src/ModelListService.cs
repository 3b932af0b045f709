using System.Configuration;
using System.Net.Http;
using System.Text.Json;

namespace OpenClawJsonViewer;

/// <summary>The welravia model list and where it came from: remote, cache or builtin.</summary>
public class ModelListResult
{
    public List<ModelDefinition> models { get; set; }
    public string source { get; set; }
    public int ttlSec { get; set; }
    public string remoteUrl { get; set; }
}

/// <summary>
/// Fetches the welravia model list from the URL in the App.config key ModelListUrl, a JSON array
/// of models. A fetched list is kept for TtlSec seconds; when the fetch fails, ModelRegistry's
/// welravia models are used.
/// </summary>
public static class ModelListService
{
    private const int TtlSec = 600;
    private static List<ModelDefinition> _cached;
    private static DateTime _cachedAt;

    public static ModelListResult GetWelraviaModelsWithStatus(bool forceRefresh)
    {
        string url = ConfigurationManager.AppSettings["ModelListUrl"] ?? "";
        var result = new ModelListResult { ttlSec = TtlSec, remoteUrl = url };
        if (!forceRefresh && _cached != null && (DateTime.Now - _cachedAt).TotalSeconds < TtlSec)
        {
            result.models = _cached;
            result.source = "cache";
            return result;
        }
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            string json = Task.Run(() => client.GetStringAsync(url)).GetAwaiter().GetResult();
            _cached = JsonSerializer.Deserialize<List<ModelDefinition>>(json) ?? throw new InvalidDataException("empty model list");
            _cachedAt = DateTime.Now;
            result.models = _cached;
            result.source = "remote";
        }
        catch
        {
            result.models = ModelRegistry.Providers["welravia"].Models
                .Select(kv => new ModelDefinition { id = kv.Key, contextWindow = kv.Value.ContextWindow, maxTokens = kv.Value.MaxTokens })
                .ToList();
            result.source = "builtin";
        }
        return result;
    }
}
