namespace ObneTec.Client.Services;

/// <summary>A share's image set saved into a folder: the saved files, how many items came down and how many didn't.</summary>
public sealed record BusinessShareImages(string Path, int DownloadedCount, int FailedCount, IReadOnlyList<string> Files);

/// <summary>A share's video saved as a checked MP4, with the host it came from.</summary>
public sealed record BusinessShareVideo(string Path, long Size, string SourceHost);

public sealed partial class BusinessApi
{
    /// <summary>
    /// Saves the share's direct image links into <paramref name="outputDirectory"/>; a failed item is
    /// counted and the rest go on. Nothing saved at all is an error.
    /// </summary>
    public async Task<BusinessShareImages> DownloadBusinessImagesAsync(IEnumerable<string> images, string outputDirectory, CancellationToken cancellationToken = default)
    {
        var batch = await BusinessImages.DownloadAsync(images, outputDirectory, cancellationToken: cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var saved = batch.Items.Count(i => i.Succeeded);
        if (saved == 0)
            throw new InvalidOperationException("图集下载失败：" + string.Join("；", batch.Items.Select(i => i.Error).Where(e => !string.IsNullOrEmpty(e)).Distinct().Take(3)));
        return new BusinessShareImages(outputDirectory, saved, batch.Items.Count - saved, batch.Items.Where(i => i.Succeeded).Select(i => i.FilePath!).ToArray());
    }

    /// <summary>Saves the share's video through the checked MP4 download (https only, size and structure checked).</summary>
    public async Task<BusinessShareVideo> DownloadNativeShareVideoAsync(string url, string outputDirectory, CancellationToken cancellationToken = default)
    {
        var video = await NativeMediaFiles.DownloadVideoAsync(url, outputDirectory, "豆包去水印", null, cancellationToken).ConfigureAwait(false);
        return new BusinessShareVideo(video.FilePath, video.Bytes, new Uri(url).Host);
    }
}
