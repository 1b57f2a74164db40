using System.Globalization;

namespace ObneTec.Client.Services;

/// <summary>Text for media shown in previews and results.</summary>
public static class NativePreviewMedia
{
    /// <summary>A byte count as B / KB / MB / GB, one decimal above bytes.</summary>
    public static string ToFileSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double value = bytes;
        var unit = 0;
        for (; value >= 1024 && unit < units.Length - 1; unit++) value /= 1024;
        return unit == 0 ? $"{bytes} B" : value.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[unit];
    }
}
