/*
 * Immutable records holding per-image download results, a batch summary, a decoded display image,
 * and prepared images with byte totals.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Windows.Media.Imaging;

#nullable enable

namespace ObneTec.Client.Services;

public sealed record BusinessImageDownload(int Index, string? FilePath, string? ErrorCode, string? Error)
{
    /// <summary>
    /// Success depends only on FilePath being non-null; the error fields play no part.
    /// </summary>
    public bool Succeeded => FilePath != null;
}

public sealed record BusinessImageDownloadBatch(IReadOnlyList<BusinessImageDownload> Items, bool Cancelled)
{
    /// <summary>
    /// An empty or cancelled batch never counts as fully successful.
    /// </summary>
    public bool AllSucceeded => !Cancelled && Items.Count > 0 && Items.All(i => i.Succeeded);
    public bool HasPartialFailure => Items.Any(i => !i.Succeeded);
}
public sealed record BusinessImageDisplay(byte[] Bytes, string Extension, BitmapSource Bitmap);
internal sealed record BusinessPreparedImages(IReadOnlyList<string> Images, long TotalBytes, long MaxBytes);
