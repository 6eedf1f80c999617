using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace JALLETO.App.Services;

/// <summary>The hardware ID and human-readable device name that the licensing calls send.</summary>
public static class DeviceIdentity
{
    /// <summary>A stable hash of the machine and the user (not the OS version, which updates change), so the same device always reports the same ID.</summary>
    public static string DeviceId { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        $"{Environment.MachineName}|{Environment.UserName}")))[..32];

    public static string DeviceLabel => $"{Environment.MachineName} ({Environment.UserName})";

    public static string OsVersion => RuntimeInformation.OSDescription;

#if WINDOWS
    public static double ScreenWidth => System.Windows.SystemParameters.PrimaryScreenWidth;

    public static double ScreenHeight => System.Windows.SystemParameters.PrimaryScreenHeight;
#else
    public static double ScreenWidth => 0;

    public static double ScreenHeight => 0;
#endif
}
