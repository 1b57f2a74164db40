using System.Runtime.InteropServices;
using System.Windows;

namespace ObneTec.Client;

/// <summary>Puts text on the clipboard; another program holding it open is retried a few times.</summary>
public static class ClipboardWriter
{
    public static bool Write(string text)
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(text ?? "", true);
                return true;
            }
            catch (COMException)
            {
                Thread.Sleep(60);
            }
            catch (Exception ex)
            {
                Services.AppLog.Exception("ClipboardWriter", ex);
                return false;
            }
        }
        return false;
    }
}
