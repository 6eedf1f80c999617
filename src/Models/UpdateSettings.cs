/*
 * Holds one preference, checking for updates at startup, on by default.
 */
namespace JALLETO.App.Models;

public class UpdateSettings
{
    public bool CheckOnStartup { get; set; } = true;
}
