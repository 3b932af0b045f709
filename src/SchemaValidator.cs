/*
 * Checks that the root is an object with a models object containing providers; on failure returns
 * false with a message naming the missing node.
 */
using System.Text.Json;
namespace OpenClawJsonViewer;
public static class SchemaValidator
{
    public static bool Validate(JsonDocument doc, out string error)
    {
        error = "";
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("models",out var m)) { error="缺少 models 节点"; return false; }
        if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("providers",out _)) { error="缺少 providers 节点"; return false; }
        return true;
    }
}
