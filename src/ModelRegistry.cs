/*
 * Holds a built-in table of model providers and answers lookups against it. Each provider has a
 * base address, an API type string and a map from model id to context-window and output-token
 * limits. Every lookup goes through the static Providers dictionary, keyed first by provider id
 * and then by model id, using the default case-sensitive string comparison at both levels.
 * Validate checks a pair of limits without using the table, while CompareWithOfficial looks the
 * model up and reports each limit that differs from it. Both report through out parameters as
 * user-facing text, with numbers formatted by N0, so callers show the messages rather than branch
 * on codes.
 */
using System.Text.Json;
using System.Net.Http;

namespace OpenClawJsonViewer;

public static class ModelRegistry
{
    /// <summary>
    /// readonly fixes only the field's reference: the dictionary and its nested Models maps stay
    /// mutable, and every method below reads this same instance, so an entry added or changed at
    /// run time is seen by all later lookups. Each outer key repeats the provider's Id, but lookups
    /// use the key, not Id. The [key] = value initializer form assigns through the indexer, so a
    /// model id repeated within one provider would silently keep the last value instead of throwing
    /// as Add would.
    /// </summary>
    public static readonly Dictionary<string, ProviderMeta> Providers = new()
    {
        ["openai"] = new()
        {
            Id = "openai", BaseUrl = "https://api.openai.com/v1", ApiType = "openai-completions",
            Models = new()
            {
                ["gpt-4o"] = new() { ContextWindow = 128000, MaxTokens = 16384 },
                ["gpt-4o-mini"] = new() { ContextWindow = 128000, MaxTokens = 16384 },
                ["gpt-4-turbo"] = new() { ContextWindow = 128000, MaxTokens = 4096 },
                ["gpt-4"] = new() { ContextWindow = 8192, MaxTokens = 4096 },
                ["gpt-4-32k"] = new() { ContextWindow = 32768, MaxTokens = 4096 },
                ["gpt-3.5-turbo"] = new() { ContextWindow = 16385, MaxTokens = 4096 },
                ["gpt-3.5-turbo-16k"] = new() { ContextWindow = 16385, MaxTokens = 4096 },
                ["o1"] = new() { ContextWindow = 200000, MaxTokens = 100000, Reasoning = true },
                ["o1-mini"] = new() { ContextWindow = 128000, MaxTokens = 65536, Reasoning = true },
                ["o1-preview"] = new() { ContextWindow = 128000, MaxTokens = 32768, Reasoning = true },
                ["o3-mini"] = new() { ContextWindow = 200000, MaxTokens = 100000, Reasoning = true },
            }
        },
        ["anthropic"] = new()
        {
            Id = "anthropic", BaseUrl = "https://api.anthropic.com/v1", ApiType = "anthropic",
            Models = new()
            {
                ["claude-sonnet-4-20250514"] = new() { ContextWindow = 200000, MaxTokens = 16384 },
                ["claude-3-5-sonnet-20241022"] = new() { ContextWindow = 200000, MaxTokens = 8192 },
                ["claude-3-5-haiku-20241022"] = new() { ContextWindow = 200000, MaxTokens = 8192 },
                ["claude-3-opus-20240229"] = new() { ContextWindow = 200000, MaxTokens = 4096 },
                ["claude-3-sonnet-20240229"] = new() { ContextWindow = 200000, MaxTokens = 4096 },
                ["claude-3-haiku-20240307"] = new() { ContextWindow = 200000, MaxTokens = 4096 },
            }
        },
        ["google"] = new()
        {
            Id = "google", BaseUrl = "https://generativelanguage.googleapis.com/v1beta", ApiType = "google-gemini",
            Models = new()
            {
                ["gemini-2.0-flash"] = new() { ContextWindow = 1048576, MaxTokens = 8192 },
                ["gemini-1.5-pro"] = new() { ContextWindow = 2097152, MaxTokens = 8192 },
                ["gemini-1.5-flash"] = new() { ContextWindow = 1048576, MaxTokens = 8192 },
                ["gemini-pro"] = new() { ContextWindow = 32760, MaxTokens = 2048 },
                ["gemini-pro-vision"] = new() { ContextWindow = 16384, MaxTokens = 2048 },
            }
        },
        ["grok"] = new()
        {
            Id = "grok", BaseUrl = "https://api.x.ai/v1", ApiType = "openai-completions",
            Models = new()
            {
                ["grok-2-1212"] = new() { ContextWindow = 131072, MaxTokens = 8192 },
                ["grok-2-vision-1212"] = new() { ContextWindow = 32768, MaxTokens = 8192 },
                ["grok-beta"] = new() { ContextWindow = 131072, MaxTokens = 8192 },
            }
        },
        ["zhipu"] = new()
        {
            Id = "zhipu", BaseUrl = "https://open.bigmodel.cn/api/paas/v4", ApiType = "openai-completions",
            Models = new()
            {
                ["glm-4-plus"] = new() { ContextWindow = 128000, MaxTokens = 4096 },
                ["glm-4-0520"] = new() { ContextWindow = 128000, MaxTokens = 4096 },
                ["glm-4"] = new() { ContextWindow = 128000, MaxTokens = 4096 },
                ["glm-4-air"] = new() { ContextWindow = 128000, MaxTokens = 4096 },
                ["glm-4-airx"] = new() { ContextWindow = 8192, MaxTokens = 4096 },
                ["glm-4-long"] = new() { ContextWindow = 1048576, MaxTokens = 4096 },
                ["glm-4-flash"] = new() { ContextWindow = 128000, MaxTokens = 4096 },
                ["glm-4v"] = new() { ContextWindow = 8192, MaxTokens = 4096 },
                ["glm-4v-plus"] = new() { ContextWindow = 8192, MaxTokens = 4096 },
                ["glm-z1-air"] = new() { ContextWindow = 131072, MaxTokens = 8192, Reasoning = true },
                ["glm-z1-airx"] = new() { ContextWindow = 8192, MaxTokens = 8192, Reasoning = true },
                ["glm-z1-flash"] = new() { ContextWindow = 131072, MaxTokens = 8192, Reasoning = true },
            }
        },
        ["alibaba"] = new()
        {
            Id = "alibaba", BaseUrl = "https://dashscope.aliyuncs.com/compatible-mode/v1", ApiType = "openai-completions",
            Models = new()
            {
                ["qwen-turbo"] = new() { ContextWindow = 131072, MaxTokens = 8192 },
                ["qwen-plus"] = new() { ContextWindow = 131072, MaxTokens = 8192 },
                ["qwen-max"] = new() { ContextWindow = 32768, MaxTokens = 8192 },
                ["qwen-max-longcontext"] = new() { ContextWindow = 1048576, MaxTokens = 8192 },
                ["qwen-long"] = new() { ContextWindow = 1048576, MaxTokens = 8192 },
                ["qwen-vl-plus"] = new() { ContextWindow = 32768, MaxTokens = 8192 },
                ["qwen-vl-max"] = new() { ContextWindow = 32768, MaxTokens = 8192 },
                ["qwen2.5-72b-instruct"] = new() { ContextWindow = 131072, MaxTokens = 8192 },
                ["qwen2.5-32b-instruct"] = new() { ContextWindow = 131072, MaxTokens = 8192 },
                ["qwen2.5-14b-instruct"] = new() { ContextWindow = 131072, MaxTokens = 8192 },
                ["qwen2.5-7b-instruct"] = new() { ContextWindow = 131072, MaxTokens = 8192 },
                ["qwen3-235b-a22b"] = new() { ContextWindow = 131072, MaxTokens = 8192 },
            }
        },
        ["welravia"] = new()
        {
            Id = "welravia", BaseUrl = "https://api.modelgateway.example/v1", ApiType = "openai-completions",
            Models = new()
            {
                ["deepseek-chat"] = new() { ContextWindow = 128000, MaxTokens = 8192 },
                ["deepseek-reasoner"] = new() { ContextWindow = 64000, MaxTokens = 8192, Reasoning = true },
                ["minimax-m2.7"] = new() { ContextWindow = 128000, MaxTokens = 8192 },
                ["minimax-speech-2.8"] = new() { ContextWindow = 32768, MaxTokens = 8192 },
                ["glm-5"] = new() { ContextWindow = 128000, MaxTokens = 8192 },
                ["qwen3.5-flash"] = new() { ContextWindow = 131072, MaxTokens = 8192 },
                ["qwen3.5-plus"] = new() { ContextWindow = 131072, MaxTokens = 8192 },
                ["kimi-k2.5"] = new() { ContextWindow = 200000, MaxTokens = 8192 },
                ["mimo-v2-flash"] = new() { ContextWindow = 128000, MaxTokens = 8192 },
                ["mimo-v2-omni"] = new() { ContextWindow = 128000, MaxTokens = 8192 },
                ["mimo-v2-pro"] = new() { ContextWindow = 128000, MaxTokens = 8192 },
                ["seed-2.0-lite"] = new() { ContextWindow = 32768, MaxTokens = 8192 },
                ["seed-2.0-pro"] = new() { ContextWindow = 65536, MaxTokens = 8192 },
                ["seedream-5.0-lite"] = new() { ContextWindow = 32768, MaxTokens = 8192 },
                ["kling-v3-motion-ctrl"] = new() { ContextWindow = 8192, MaxTokens = 4096 },
                ["gpt-5.4"] = new() { ContextWindow = 128000, MaxTokens = 8192 },
                ["gpt-5.4-pro"] = new() { ContextWindow = 128000, MaxTokens = 8192, Reasoning = true },
                ["gpt-5.3-codex"] = new() { ContextWindow = 128000, MaxTokens = 8192 },
                ["gemini-3.1-flash"] = new() { ContextWindow = 1048576, MaxTokens = 8192 },
                ["gemini-3.1-pro"] = new() { ContextWindow = 2097152, MaxTokens = 8192 },
                ["ernie-3.5-8k"] = new() { ContextWindow = 8192, MaxTokens = 4096 },
                ["nano-banana"] = new() { ContextWindow = 32768, MaxTokens = 4096 },
                ["nano-banana-2"] = new() { ContextWindow = 32768, MaxTokens = 4096 },
                ["claude-code"] = new() { ContextWindow = 200000, MaxTokens = 8192 },
                ["claude-opus-4.6"] = new() { ContextWindow = 200000, MaxTokens = 8192 },
                ["claude-sonnet-4.6"] = new() { ContextWindow = 200000, MaxTokens = 8192 },
                ["claude-haiku-4.5"] = new() { ContextWindow = 200000, MaxTokens = 8192 },
                ["grok-imagine-image"] = new() { ContextWindow = 32768, MaxTokens = 4096 },
            }
        },
        ["deepseek"] = new()
        {
            Id = "deepseek", BaseUrl = "https://api.deepseek.com/v1", ApiType = "openai-completions",
            Models = new()
            {
                ["deepseek-chat"] = new() { ContextWindow = 64000, MaxTokens = 8192 },
                ["deepseek-coder"] = new() { ContextWindow = 64000, MaxTokens = 8192 },
                ["deepseek-reasoner"] = new() { ContextWindow = 64000, MaxTokens = 8192, Reasoning = true },
            }
        },
        ["moonshot"] = new()
        {
            Id = "moonshot", BaseUrl = "https://api.moonshot.cn/v1", ApiType = "openai-completions",
            Models = new()
            {
                ["moonshot-v1-8k"] = new() { ContextWindow = 8192, MaxTokens = 4096 },
                ["moonshot-v1-32k"] = new() { ContextWindow = 32768, MaxTokens = 4096 },
                ["moonshot-v1-128k"] = new() { ContextWindow = 131072, MaxTokens = 4096 },
            }
        },
        ["baidu"] = new()
        {
            Id = "baidu", BaseUrl = "https://qianfan.baidubce.com/v2", ApiType = "openai-completions",
            Models = new()
            {
                ["ernie-4.0-8k"] = new() { ContextWindow = 8192, MaxTokens = 2048 },
                ["ernie-4.0"] = new() { ContextWindow = 8192, MaxTokens = 2048 },
                ["ernie-3.5-8k"] = new() { ContextWindow = 8192, MaxTokens = 2048 },
                ["ernie-3.5"] = new() { ContextWindow = 8192, MaxTokens = 2048 },
                ["ernie-speed-8k"] = new() { ContextWindow = 8192, MaxTokens = 2048 },
                ["ernie-speed"] = new() { ContextWindow = 8192, MaxTokens = 2048 },
                ["ernie-lite-8k"] = new() { ContextWindow = 8192, MaxTokens = 2048 },
                ["ernie-lite"] = new() { ContextWindow = 8192, MaxTokens = 2048 },
                ["ernie-tiny-8k"] = new() { ContextWindow = 8192, MaxTokens = 2048 },
            }
        },
        ["hunyuan"] = new()
        {
            Id = "hunyuan", BaseUrl = "https://api.hunyuan.cloud.tencent.com/v1", ApiType = "openai-completions",
            Models = new()
            {
                ["hunyuan-lite"] = new() { ContextWindow = 256000, MaxTokens = 4096 },
                ["hunyuan-standard"] = new() { ContextWindow = 32768, MaxTokens = 4096 },
                ["hunyuan-pro"] = new() { ContextWindow = 32768, MaxTokens = 4096 },
                ["hunyuan-turbo"] = new() { ContextWindow = 32768, MaxTokens = 4096 },
                ["hunyuan-vision"] = new() { ContextWindow = 8192, MaxTokens = 4096 },
            }
        },
        ["doubao"] = new()
        {
            Id = "doubao", BaseUrl = "https://ark.cn-beijing.volces.com/api/v3", ApiType = "openai-completions",
            Models = new()
            {
                ["doubao-pro-32k"] = new() { ContextWindow = 32768, MaxTokens = 4096 },
                ["doubao-pro-128k"] = new() { ContextWindow = 131072, MaxTokens = 4096 },
                ["doubao-lite-32k"] = new() { ContextWindow = 32768, MaxTokens = 4096 },
                ["doubao-lite-128k"] = new() { ContextWindow = 131072, MaxTokens = 4096 },
            }
        },
        ["groq"] = new()
        {
            Id = "groq", BaseUrl = "https://api.groq.com/openai/v1", ApiType = "openai-completions",
            Models = new()
            {
                ["llama-3.3-70b-versatile"] = new() { ContextWindow = 128000, MaxTokens = 8192 },
                ["llama-3.1-8b-instant"] = new() { ContextWindow = 128000, MaxTokens = 8192 },
                ["mixtral-8x7b-32768"] = new() { ContextWindow = 32768, MaxTokens = 4096 },
            }
        },
        ["mistral"] = new()
        {
            Id = "mistral", BaseUrl = "https://api.mistral.ai/v1", ApiType = "openai-completions",
            Models = new()
            {
                ["mistral-large-latest"] = new() { ContextWindow = 128000, MaxTokens = 8192 },
                ["mistral-medium-latest"] = new() { ContextWindow = 32768, MaxTokens = 8192 },
                ["mistral-small-latest"] = new() { ContextWindow = 32768, MaxTokens = 8192 },
                ["codestral-latest"] = new() { ContextWindow = 32768, MaxTokens = 8192 },
            }
        },
        ["perplexity"] = new()
        {
            Id = "perplexity", BaseUrl = "https://api.perplexity.ai", ApiType = "openai-completions",
            Models = new()
            {
                ["llama-3.1-sonar-small-128k-online"] = new() { ContextWindow = 127072, MaxTokens = 2048 },
                ["llama-3.1-sonar-large-128k-online"] = new() { ContextWindow = 127072, MaxTokens = 2048 },
            }
        },
        ["ollama"] = new()
        {
            Id = "ollama", BaseUrl = "http://localhost:11434", ApiType = "openai-completions",
            Models = new()
            {
                ["deepseek-r1:32b"] = new() { ContextWindow = 32768, MaxTokens = 8192, Reasoning = true },
                ["deepseek-r1:7b"] = new() { ContextWindow = 32768, MaxTokens = 8192, Reasoning = true },
                ["llama3.1:8b"] = new() { ContextWindow = 128000, MaxTokens = 8192 },
                ["llama3.2:3b"] = new() { ContextWindow = 128000, MaxTokens = 8192 },
                ["qwen2.5:7b"] = new() { ContextWindow = 32768, MaxTokens = 8192 },
            }
        },
        ["cerebras"] = new()
        {
            Id = "cerebras", BaseUrl = "https://api.cerebras.ai/v1", ApiType = "openai-completions",
            Models = new()
            {
                ["llama-3.3-70b"] = new() { ContextWindow = 8192, MaxTokens = 8192 },
                ["llama-3.1-8b"] = new() { ContextWindow = 8192, MaxTokens = 8192 },
            }
        },
    };

    /// <summary>
    /// Model ids are only unique within one provider. "deepseek-chat" appears under both "welravia"
    /// (128000 context) and "deepseek" (64000 context), so the provider must be given to get the
    /// right limits.
    /// </summary>
    public static ModelMeta? GetModelMeta(string providerId, string modelId)
    {
        // Both levels must match: an unknown provider stops before the model lookup, and a known
        // provider with an unknown model also falls through. For example, ("deepseek",
        // "deepseek-chat") yields ContextWindow 64000, while ("deepseek", "gpt-4o") yields null
        // even though gpt-4o is listed under another provider.
        if (Providers.TryGetValue(providerId, out var provider) && provider.Models.TryGetValue(modelId, out var meta))
            return meta;
        // Null covers both kinds of miss, so callers can't tell a missing provider from a missing
        // model here; HasProvider separates the two.
        return null;
    }

    /// <summary>
    /// Returns one provider's model ids as a fresh array, so a caller sorting or editing the result
    /// leaves the registry untouched.
    /// </summary>
    public static string[] GetModelIds(string providerId)
    {
        if (Providers.TryGetValue(providerId, out var provider))
        {
            // Sized from Count so CopyTo fills it exactly; the "cerebras" entry, for instance,
            // gives a two-element array.
            var ids = new string[provider.Models.Count];
            // Keys come out in the dictionary's enumeration order, which Dictionary does not
            // promise to keep stable, so callers that need a fixed order must sort.
            provider.Models.Keys.CopyTo(ids, 0);
            return ids;
        }
        // An unknown provider yields an empty array rather than null, so callers can loop or bind
        // without a null check.
        return Array.Empty<string>();
    }

    /// <summary>
    /// Case-sensitive like every lookup here: "OpenAI" returns false although "openai" exists.
    /// </summary>
    public static bool HasProvider(string providerId) => Providers.ContainsKey(providerId);

    /// <summary>
    /// GetValueOrDefault returns the default value for ProviderMeta when the id is absent, where
    /// the indexer would throw KeyNotFoundException.
    /// </summary>
    public static ProviderMeta? GetProviderMeta(string providerId) => Providers.GetValueOrDefault(providerId);

    /// <summary>
    /// Checks a user-entered pair of limits without consulting the registry, so it applies to
    /// models missing from the table too. Every check runs independently and none returns early, so
    /// one bad input can add several messages.
    /// </summary>
    public static void Validate(int contextWindow, int maxTokens, out List<string> errors, out List<string> warnings)
    {
        errors = new List<string>();
        warnings = new List<string>();
        // Zero is rejected along with negatives; the same holds for maxTokens on the next line.
        if (contextWindow <= 0) errors.Add("上下文窗口必须大于 0");
        if (maxTokens <= 0) errors.Add("输出上限必须大于 0");
        // Runs even when either value is non-positive: contextWindow 0 with maxTokens 4096 adds
        // both the zero-context error and this one, while contextWindow -5 with maxTokens -10
        // skips it because -10 is not greater than -5. Equal values pass, so maxTokens 8192 with
        // contextWindow 8192, as in the "cerebras" entries, is accepted.
        if (maxTokens > contextWindow) errors.Add($"输出上限 ({maxTokens:N0}) 不能超过上下文窗口 ({contextWindow:N0})");
        // Warnings only ask the user to confirm a value and are added alongside any errors; the
        // bound is strict, so exactly 10,000,000 gives no warning.
        if (contextWindow > 10000000) warnings.Add($"上下文窗口值异常大 ({contextWindow:N0})，请确认");
        // The output bound is ten times lower than the context bound: maxTokens 2,000,000 with
        // contextWindow 1,000,000 yields both the exceeds-context error and this warning.
        if (maxTokens > 1000000) warnings.Add($"输出上限值异常大 ({maxTokens:N0})，请确认");
    }

    /// <summary>
    /// For each limit that differs from the table, reports a message holding the table value and
    /// the current value; a null out value means either a match or no table entry to compare
    /// against.
    /// </summary>
    public static void CompareWithOfficial(string providerId, string modelId, int contextWindow, int maxTokens, out string? contextDiff, out string? maxTokensDiff)
    {
        // Both outs start null so each early return leaves them assigned and meaning "no
        // difference".
        contextDiff = null;
        maxTokensDiff = null;
        var meta = GetModelMeta(providerId, modelId);
        // Unknown provider or model means nothing to compare against, so models missing from the
        // table never get a difference message.
        if (meta == null) return;
        // Each limit is compared on its own, so one message can be set while the other stays null.
        // For ("deepseek", "deepseek-chat") with 128000 and 8192, only contextDiff is set, showing
        // 64000 against 128000 with group separators from the current culture.
        if (contextWindow != meta.ContextWindow)
            contextDiff = $"上下文官方: {meta.ContextWindow:N0}，当前: {contextWindow:N0}";
        // Only exact equality counts as a match: a value above or below the table both produce a
        // message, and the message text does not say which direction it differs in.
        if (maxTokens != meta.MaxTokens)
            maxTokensDiff = $"最大Token官方: {meta.MaxTokens:N0}，当前: {maxTokens:N0}";
    }
}
