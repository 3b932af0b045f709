using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenClawJsonViewer
{
    // The parts of openclaw.json that the editor reads and writes. Every other key of the user's
    // file is kept in ExtensionData and written back unchanged; a value cleared to null is left out.
    public class OpenClawConfig
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ModelsConfig models { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public AgentsConfig agents { get; set; }
        [JsonExtensionData] public Dictionary<string, JsonElement> ExtensionData { get; set; }
    }

    public class ModelsConfig
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string mode { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<string, ProviderConfig> providers { get; set; }
        [JsonExtensionData] public Dictionary<string, JsonElement> ExtensionData { get; set; }
    }

    public class ProviderConfig
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string baseUrl { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string apiKey { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string api { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<ModelDefinition> models { get; set; }
        [JsonExtensionData] public Dictionary<string, JsonElement> ExtensionData { get; set; }
    }

    public class ModelDefinition
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string id { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string name { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int contextWindow { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int maxTokens { get; set; }
        public bool reasoning { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string apiKey { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string api { get; set; }
        [JsonExtensionData] public Dictionary<string, JsonElement> ExtensionData { get; set; }
    }

    public class AgentsConfig
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public AgentDefaults defaults { get; set; }
        [JsonExtensionData] public Dictionary<string, JsonElement> ExtensionData { get; set; }
    }

    public class AgentDefaults
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<string, ModelAlias> models { get; set; }
        [JsonExtensionData] public Dictionary<string, JsonElement> ExtensionData { get; set; }
    }

    public class ModelAlias
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string alias { get; set; }
        [JsonExtensionData] public Dictionary<string, JsonElement> ExtensionData { get; set; }
    }
}
