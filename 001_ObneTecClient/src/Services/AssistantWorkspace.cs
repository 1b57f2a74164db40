using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ObneTec.Client.Services;

/// <summary>
/// AI图片助手的版本管理：每张图一份沙箱工作区，只读-副本模式。
/// 每次新版本都是工作区内的一个新文件；原图和候选版本永远只读。
/// </summary>
public sealed record AssistantVersion(int No, string Path, string Note, DateTime At)
{
    /// <summary>
    /// Formats the number with the invariant culture so the label reads the same under every UI
    /// locale, e.g. "v3 · note".
    /// </summary>
    public string Label => $"v{No.ToString(CultureInfo.InvariantCulture)} · {Note}";
}

/// <summary>
/// Versions are only ever appended; moving back or jumping only moves the current index, so no
/// version file is deleted.
/// </summary>
public sealed class AssistantWorkspace
{
    public string Root { get; }
    private readonly List<AssistantVersion> _versions = new();
    /// <summary>
    /// -1 means no version yet; Current is null until the first image is added.
    /// </summary>
    private int _current = -1;

    private AssistantWorkspace(string root)
    {
        Root = root;
    }

    public IReadOnlyList<AssistantVersion> Versions => _versions;
    public AssistantVersion? Current => _current >= 0 && _current < _versions.Count ? _versions[_current] : null;
    public string? CurrentPath => Current?.Path;

    /// <summary>开启一个新工作区——每次“上传图片”都新建。</summary>
    public static AssistantWorkspace Create()
    {
        // The folder is named by local time to the second, so two workspaces created in the same
        // second share one folder.
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AI工具箱", "assistant", DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(root);
        return new AssistantWorkspace(root);
    }

    public static AssistantWorkspace CreateAt(string root)
    {
        Directory.CreateDirectory(root);
        return new AssistantWorkspace(root);
    }

    /// <summary>把图片复制进工作区（或当前版本，永远不动原图）。</summary>
    public AssistantVersion AddImage(string sourcePath, string note)
    {
        // A blank or missing source adds nothing and returns Current, which is still null on an
        // empty workspace despite the null-forgiving operator.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            return Current!;

        // Numbers come from the list count, so after a rollback a new version still gets the next
        // number and overwrites no file.
        var no = _versions.Count + 1;
        var ext = Path.GetExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
        // With no = 7 and ".jpg" the copy is named "v007.jpg"; three digits keep names sorted up
        // to 999.
        var dest = Path.Combine(Root, $"v{no:000}{ext}");
        // Copying a file onto itself would throw, so a source already at the destination path is
        // registered as it is.
        if (!string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            File.Copy(sourcePath, dest, true);

        var version = new AssistantVersion(no, dest, note, DateTime.Now);
        _versions.Add(version);
        _current = _versions.Count - 1;
        Save();
        return version;
    }

    /// <summary>生图输出落为新版本：把临时文件搬进工作区（无原图可动）。</summary>
    public AssistantVersion? AdoptTempFile(string tempPath, string note)
    {
        if (!File.Exists(tempPath)) return Current;
        var no = _versions.Count + 1;
        var dest = Path.Combine(Root, $"v{no:000}.png");
        // Move rather than copy, so the temp file is consumed; any existing file with that name is
        // replaced.
        File.Move(tempPath, dest, true);
        var version = new AssistantVersion(no, dest, note, DateTime.Now);
        _versions.Add(version);
        _current = _versions.Count - 1;
        Save();
        return version;
    }

    /// <summary>回退到上一版：版本索引回退，文件不删除。</summary>
    public AssistantVersion? Rollback()
    {
        // Index 0 is the first version, so rollback stops there and returns null rather than
        // wrapping.
        if (_current <= 0) return null;
        _current--;
        Save();
        return Current;
    }

    /// <summary>跳转到指定版本（不删除任何文件）。</summary>
    public AssistantVersion? JumpTo(int no)
    {
        // Looks up by version number, not list position; an unknown number leaves the current
        // version unchanged.
        var idx = _versions.FindIndex(v => v.No == no);
        if (idx < 0) return null;
        _current = idx;
        Save();
        return Current;
    }

    private void Save()
    {
        try
        {
            // Only file names are stored, so the workspace folder can be moved; current is 0 when
            // there is none.
            var data = new
            {
                current = Current?.No ?? 0,
                versions = _versions.Select(v => new
                {
                    no = v.No,
                    file = Path.GetFileName(v.Path),
                    note = v.Note,
                    at = v.At.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                }).ToArray()
            };
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            // Writing to a temp file and then moving it over keeps a crash from leaving a
            // half-written versions.json.
            var tmp = Path.Combine(Root, "versions.json.tmp");
            File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
            File.Move(tmp, Path.Combine(Root, "versions.json"), true);
        }
        catch { /* 旁证文件损坏不影响实际版本文件 */ }
    }
}
