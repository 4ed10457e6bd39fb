/*
 * Loads launcher plugins and hands their handlers to the CommandResolver. Every public, concrete
 * IActionHandler class with a parameterless constructor in a DLL of the plugin folder is created
 * and registered, and every JSON skill file of the skills folder becomes a JsonSkillHandler. Both
 * folders sit beside the settings file unless the caller names the plugin folder. Each DLL loads
 * into its own collectible context that shares the host's SDK, so Reload can drop and reload them.
 */
using System.Reflection;
using System.Runtime.Loader;
using TortaRio.Handlers;
using TortaRio.Services;

namespace TortaRio.Core;

public class PluginHost
{
    private readonly CommandResolver _resolver;
    private readonly string _pluginDir;
    private readonly string _skillDir;
    private readonly List<AssemblyLoadContext> _contexts = new();

    public PluginHost(SettingsService settings, CommandResolver resolver, string? pluginDir = null)
    {
        _resolver = resolver;
        var appData = Path.GetDirectoryName(SettingsService.SettingsPath)!;
        _pluginDir = pluginDir ?? Path.Combine(appData, "plugins");
        _skillDir = Path.Combine(appData, "skills");
    }

    public void LoadAll()
    {
        if (Directory.Exists(_pluginDir))
            foreach (var dll in Directory.GetFiles(_pluginDir, "*.dll"))
            {
                if (Path.GetFileNameWithoutExtension(dll) == SdkName) continue;
                try
                {
                    var context = new PluginContext(dll);
                    _contexts.Add(context);
                    var asm = context.LoadFromAssemblyPath(Path.GetFullPath(dll));
                    foreach (var type in asm.GetExportedTypes().Where(t =>
                                 t is { IsClass: true, IsAbstract: false } &&
                                 typeof(IActionHandler).IsAssignableFrom(t) &&
                                 t.GetConstructor(Type.EmptyTypes) != null))
                        _resolver.RegisterHandler((IActionHandler)Activator.CreateInstance(type)!);
                }
                catch (Exception ex) { LogService.Error($"플러그인 로드 실패: {dll} - {ex.Message}"); }
            }

        if (Directory.Exists(_skillDir))
            foreach (var json in Directory.GetFiles(_skillDir, "*.json"))
            {
                try { if (JsonSkillLoader.Load(json) is { } skill) _resolver.RegisterHandler(skill); }
                catch (Exception ex) { LogService.Error($"JSON 스킬 로드 실패: {json} - {ex.Message}"); }
            }
    }

    /// <summary>Unloads every plugin context and loads the folders again; a reloaded prefix replaces the old handler.</summary>
    public void Reload()
    {
        foreach (var c in _contexts) c.Unload();
        _contexts.Clear();
        LoadAll();
    }

    private static readonly string SdkName = typeof(IActionHandler).Assembly.GetName().Name!;

    private sealed class PluginContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver _deps;

        public PluginContext(string path) : base(isCollectible: true) => _deps = new AssemblyDependencyResolver(path);

        // The SDK always comes from the host, so plugin handlers implement the host's IActionHandler.
        protected override Assembly? Load(AssemblyName name) =>
            name.Name == SdkName || _deps.ResolveAssemblyToPath(name) is not { } path ? null : LoadFromAssemblyPath(path);
    }
}
