namespace OpenClawJsonViewer
{
    // The tag of a model node in the tree.
    public class ModelInfo
    {
        public string providerId { get; set; }
        public string modelId { get; set; }
        public string fullName { get; set; }
        public string displayName { get; set; }
        public int contextWindow { get; set; }
        public string apiKey { get; set; }
    }
}
