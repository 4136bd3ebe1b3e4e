// Stands in for nopCommerce's plugin descriptor: one plugin's plugin.json, its loaded assembly and
// whether it is installed.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nop.Web;

public class PluginDescriptor
{
    public string SystemName { get; set; }
    public string FriendlyName { get; set; }
    public string Version { get; set; }
    public string FileName { get; set; }

    [JsonIgnore]
    public Assembly Assembly { get; set; }

    [JsonIgnore]
    public Type PluginType { get; set; }

    [JsonIgnore]
    public bool Installed { get; set; }

    /// <summary>Reads each Plugins/*/plugin.json and loads the assembly that it names.</summary>
    public static List<PluginDescriptor> LoadAll(string pluginsDirectory)
    {
        var plugins = new List<PluginDescriptor>();
        if (!Directory.Exists(pluginsDirectory))
            return plugins;
        foreach (var file in Directory.GetFiles(pluginsDirectory, "plugin.json", SearchOption.AllDirectories))
        {
            var plugin = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file));
            var path = Path.Combine(Path.GetDirectoryName(file), plugin.FileName);
            plugin.Assembly = LoadAssembly(path);
            plugin.PluginType = plugin.Assembly.GetTypes().First(t => typeof(Nop.Services.Plugins.IPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            plugins.Add(plugin);
        }
        return plugins;
    }

    /// <summary>New instances of the plugin's classes that implement T (startups, route providers).</summary>
    public IEnumerable<T> Create<T>() => Assembly.GetTypes()
        .Where(t => typeof(T).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
        .Select(t => (T)Activator.CreateInstance(t));

    // A process that already references the plugin (the tests) keeps its own copy of it.
    private static Assembly LoadAssembly(string path)
    {
        try { return Assembly.Load(AssemblyName.GetAssemblyName(path)); }
        catch (FileNotFoundException) { return Assembly.LoadFrom(path); }
    }
}
