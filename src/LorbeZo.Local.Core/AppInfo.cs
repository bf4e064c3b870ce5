using System.Reflection;

namespace LorbeZo.Local.Core;

/// <summary>The running program's version: the entry assembly's informational version without "+commit".</summary>
public static class AppInfo
{
    /// <summary>
    /// A version "X+hash" keeps only X. With no entry assembly or no attribute it is "0.0.0".
    /// </summary>
    public static string Version { get; } =
        Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";
}
