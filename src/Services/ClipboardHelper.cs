namespace JALLETO.App.Services;

public static class ClipboardHelper
{
    public static bool SetText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // Clipboard.SetText throws COMException (0x800401D0 - CLIPBRD_E_CANT_OPEN) when another
        // process is holding the clipboard. Retry for a short window.
        const int maxAttempts = 10;
        // Up to 10 attempts 50 ms apart, blocking the calling thread for about half a second at
        // worst; other exception types return false at once.
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetText(text!);
                return true;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                System.Threading.Thread.Sleep(50);
            }
            catch
            {
                return false;
            }
        }
        return false;
    }
}
