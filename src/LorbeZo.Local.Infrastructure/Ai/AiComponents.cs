/*
 * Builds the launch paths for the local model server. A caller override wins first, then a
 * detected engine folder, and last a fixed path under engines/missing that need not exist. The
 * model path is the override or the default model file under models.
 */
namespace LorbeZo.Local.Infrastructure.Ai;

public static class AiComponents
{
    public const string DefaultModelFile = "Qwen3.5-4B-Q5_K_M.gguf";

    public static LlamaServerOptions DefaultOptions(DataPaths paths, string? engineOverride = null, string? modelOverride = null)
    {
        string executable = engineOverride ?? FindEngine(paths) ?? Path.Combine(paths.ComponentsRoot, "engines", "missing", "llama-server.exe");
        string model = modelOverride ?? Path.Combine(paths.ComponentsRoot, "models", DefaultModelFile);
        return new LlamaServerOptions { ExecutablePath = executable, ModelPath = model };
    }

    // Wersja silnika jest w nazwie katalogu; wybierany jest katalog najwyższy
    // leksykograficznie, który zawiera plik wykonywalny.
    private static string? FindEngine(DataPaths paths)
    {
        string engines = Path.Combine(paths.ComponentsRoot, "engines");
        if (!Directory.Exists(engines)) return null;
        // Returns null when there is no engines folder. With folders ending in -b2 and -b1, the
        // -b2 folder is tried first, and a folder that lacks llama-server.exe is passed over.
        return Directory.EnumerateDirectories(engines, "llama-server-cpu-x64-*")
            .OrderDescending(StringComparer.Ordinal)
            .Select(dir => Path.Combine(dir, "llama-server.exe"))
            .FirstOrDefault(File.Exists);
    }
}
