namespace OpenClawJsonViewer;

/// <summary>A provider's entry in ModelRegistry: its endpoint, API type and known models.</summary>
public class ProviderMeta
{
    public string Id { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string ApiType { get; set; } = "";
    public Dictionary<string, ModelMeta> Models { get; set; } = new();
}

/// <summary>The official limits of one model in ModelRegistry.</summary>
public class ModelMeta
{
    public int ContextWindow { get; set; }
    public int MaxTokens { get; set; }
    public bool Reasoning { get; set; }
}
