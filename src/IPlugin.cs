/*
 * Contract for plugins: each exposes a name and is initialized with the main form.
 */
namespace OpenClawJsonViewer
{
    public interface IPlugin
    {
        string Name { get; }
        void Initialize(MainForm host);
    }
}
