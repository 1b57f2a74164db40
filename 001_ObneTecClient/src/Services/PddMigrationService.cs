/*
 * Defines the result and batch records, a bindable source item, and a static loader that fetches
 * item thumbnails and full-size images over HTTP. Thumbnails are fetched with at most four running
 * at once, decoded at 80 px wide, frozen and cached by URL, then assigned to the item on the UI
 * dispatcher so the list refreshes. Full-size images use a separate cache, and LoadFullManyAsync
 * returns an array that lines up with the input URLs. Both caches share the Gate lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneTec.Client.Services
{
    /// <summary>步骤/汇总类操作的统一结果。</summary>
    public sealed record PddStepResult(bool Ok, string Summary, IReadOnlyList<string> Lines);

    /// <summary>汇总源的一批条目，End 表示已到末尾。</summary>
    public sealed record PddSourceBatch(IReadOnlyList<PddSourceItem> Items, bool End);

    /// <summary>汇总源的一条，带 UI 选中位。</summary>
    public sealed class PddSourceItem : INotifyPropertyChanged
    {
        /// <summary>
        /// An empty mainImage means LoadAsync has no thumbnail to fetch for this item.
        /// </summary>
        public PddSourceItem(string gid, string title, string copied, string created, string mainImage = "")
        { Gid = gid; Title = title; Copied = copied; Created = created; MainImage = mainImage; }

        public string Gid { get; }
        public string Title { get; }
        public string Copied { get; }
        public string Created { get; }
        /// <summary>列表缩略图 URL，供 ThumbLoader 异步拉取。</summary>
        public string MainImage { get; }

        /// <summary>异步加载完成后回填，INotifyPropertyChanged 让列表在真图到达时刷新。</summary>
        private ImageSource _mainImageSource;
        public ImageSource MainImageSource { get => _mainImageSource; internal set { if (ReferenceEquals(_mainImageSource, value)) return; _mainImageSource = value; Raise(); } }

        bool _selected;
        /// <summary>是否本轮搬家目标。</summary>
        public bool Selected { get => _selected; set { if (_selected == value) return; _selected = value; Raise(); } }

        bool _collected;
        /// <summary>
        /// Collected and Migrated also raise StatusText, because that text is computed from both
        /// flags.
        /// </summary>
        public bool Collected { get => _collected; set { if (_collected == value) return; _collected = value; Raise(); Raise(nameof(StatusText)); } }

        bool _migrated;
        public bool Migrated { get => _migrated; set { if (_migrated == value) return; _migrated = value; Raise(); Raise(nameof(StatusText)); } }

        /// <summary>
        /// Migrated is checked first, so an item that is both collected and migrated shows the
        /// migrated text.
        /// </summary>
        public string StatusText => _migrated ? "已搬家" : _collected ? "已采集·待搬" : "未采集";

        public event PropertyChangedEventHandler PropertyChanged;
        void Raise([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>缩略图与原尺寸图加载器。</summary>
    public static class ThumbLoader
    {
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
        /// <summary>
        /// Keys are exact URL strings compared ordinally, and every read or write happens under
        /// Gate because Dictionary is not thread-safe.
        /// </summary>
        static readonly Dictionary<string, ImageSource> Cache = new(StringComparer.Ordinal);
        /// <summary>原尺寸图缓存。</summary>
        static readonly Dictionary<string, BitmapSource> FullCache = new(StringComparer.Ordinal);
        static readonly object Gate = new();

        /// <summary>并发 4 拉缩略图，解码冻结后回填 UI 线程。</summary>
        public static async Task LoadAsync(IEnumerable<PddSourceItem> items, CancellationToken ct = default)
        {
            // Items that already have an image or have no URL are skipped, and ToList takes a
            // snapshot before the concurrent work starts.
            var todo = items.Where(i => i.MainImageSource is null && i.MainImage.Length > 0).ToList();
            if (todo.Count == 0) return;
            using var limit = new SemaphoreSlim(4);
            await Task.WhenAll(todo.Select(async it =>
            {
                // If cancelled while waiting, the item is dropped without calling Release, because
                // no slot was taken.
                try { await limit.WaitAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                try
                {
                    // This is checked again after getting a slot, because the item may have been
                    // filled while it waited.
                    if (it.MainImageSource is not null) return;
                    ImageSource img;
                    lock (Gate) Cache.TryGetValue(it.MainImage, out img);
                    if (img is null)
                    {
                        // Network or HTTP errors fall through to the catch below, and the item
                        // keeps its placeholder.
                        var bytes = await Http.GetByteArrayAsync(it.MainImage, ct).ConfigureAwait(false);
                        img = Decode(bytes);
                        // A failed decode is not cached, so a later call tries that URL again.
                        if (img is not null) lock (Gate) Cache[it.MainImage] = img;
                    }
                    if (img is not null) Apply(it, img);
                }
                catch (Exception) { /* 单张失败保留占位 */ }
                finally { limit.Release(); }
            })).ConfigureAwait(false);
        }

        static void Apply(PddSourceItem item, ImageSource img)
        {
            var dp = System.Windows.Application.Current?.Dispatcher;
            // The setter raises PropertyChanged, so it is marshalled to the UI thread from pool
            // threads. With no running Application, the value is assigned directly.
            if (dp is not null && !dp.CheckAccess()) dp.BeginInvoke(() => item.MainImageSource = img);
            else item.MainImageSource = img;
        }

        /// <summary>解码为原尺寸 BitmapSource；Freeze 后跨线程安全。</summary>
        public static async Task<BitmapSource> LoadFullAsync(string url, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            // A cache hit returns the same frozen instance without any network call.
            lock (Gate) if (FullCache.TryGetValue(url, out var cached)) return cached;
            try
            {
                var bytes = await Http.GetByteArrayAsync(url, ct).ConfigureAwait(false);
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed
                // later. Freeze then lets the image be shared across threads.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = new System.IO.MemoryStream(bytes);
                img.EndInit();
                img.Freeze();
                lock (Gate) FullCache[url] = img;
                return img;
            }
            catch (Exception) { return null; }
        }

        /// <summary>并发批量预拉原尺寸图（默认 6）。</summary>
        public static async Task<BitmapSource[]> LoadFullManyAsync(
            IReadOnlyList<string> urls, CancellationToken ct = default, int maxParallel = 6)
        {
            // Slot i holds the image for urls[i]. For example, three URLs where the second fails
            // give [img, null, img].
            var result = new BitmapSource[urls.Count];
            if (urls.Count == 0) return result;
            using var limit = new SemaphoreSlim(maxParallel);
            await Task.WhenAll(Enumerable.Range(0, urls.Count).Select(async i =>
            {
                try
                {
                    // Cancellation during this wait jumps to the catch below before a slot is
                    // held, so Release is not called.
                    await limit.WaitAsync(ct).ConfigureAwait(false);
                    try { result[i] = await LoadFullAsync(urls[i], ct).ConfigureAwait(false); }
                    finally { limit.Release(); }
                }
                catch (OperationCanceledException) { /* 取消时跳过 */ }
                catch (Exception) { /* 单张失败保留空 */ }
            })).ConfigureAwait(false);
            return result;
        }

        static ImageSource Decode(byte[] bytes)
        {
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                // Only the width is set, so the aspect ratio is kept while the decoded bitmap
                // stays small in memory.
                img.DecodePixelWidth = 80;
                img.StreamSource = new System.IO.MemoryStream(bytes);
                img.EndInit();
                img.Freeze();
                return img;
            }
            catch (Exception) { return null; }
        }
    }
}
