using System.Reflection;

namespace OpenClawJsonViewer;

public static class PluginLoader
{
    /// <summary>
    /// Creates every public, non-abstract IPlugin in the DLLs of the Plugins folder beside the exe
    /// and hands it the main window. A DLL that fails to load is skipped.
    /// </summary>
    public static void LoadPlugins(MainForm host)
    {
        string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
        if (!Directory.Exists(dir)) return;
        foreach (string dll in Directory.GetFiles(dir, "*.dll"))
        {
            try
            {
                foreach (Type type in Assembly.LoadFrom(dll).GetExportedTypes())
                {
                    if (type.IsAbstract || !typeof(IPlugin).IsAssignableFrom(type)) continue;
                    ((IPlugin)Activator.CreateInstance(type)).Initialize(host);
                }
            }
            catch { }
        }
    }
}
