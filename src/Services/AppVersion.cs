/*
 * Computes the version once in the static constructor, using the informational version, then the
 * three-part assembly version, then "0.0.0".
 */
using System.Reflection;

namespace JALLETO.App.Services;

public static class AppVersion
{
    public static string Current { get; }

    static AppVersion()
    {
        var info = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        Current = info ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
