/*
 * Records that describe the outcome of a fake-image run: per-image failures, per-image items, and
 * one result that aggregates them. The result's computed properties turn its lists into a success
 * flag and a status summary, and each failure prints through its own ToString.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace ObneTec.Client.Services;

public sealed record NativeFakeImageFailure(int Index, string Stage, string Code, string Message,
    BusinessRequestState? RequestState = null, string? TaskId = null)
{
    public bool NoAutoRetry => true;
    /// <summary>
    /// Shows the index one-based, so Index 0 prints as image 1; the request state and task id are
    /// appended only when they are present.
    /// </summary>
    public override string ToString() => $"第 {Index + 1} 张 / {Stage} [{Code}]：{Message}" +
        (RequestState is { } state ? $"（{state}）" : "") + (TaskId is null ? "" : "（任务 " + TaskId + "）");
}

public sealed record NativeFakeImageItem(int Index, int Attempt, string Status, string? FilePath = null,
    string? Source = null, NativeFakeImageFailure? Failure = null);

public sealed record NativeFakeImageResult(IReadOnlyList<string> Files, IReadOnlyList<NativeFakeImageFailure> Failures,
    IReadOnlyList<string> ReviewFiles, IReadOnlyList<NativeFakeImageItem> Items,
    IReadOnlyList<NativeFakeImageItem> Attempts, IReadOnlyList<string> Notes, string Mode, int RequestedCount,
    string OutputDirectory, bool Cancelled)
{
    /// <summary>
    /// All three conditions must hold: for example, 3 files out of 4 requested gives false even
    /// when there are no failures and no cancellation.
    /// </summary>
    public bool Succeeded => !Cancelled && Files.Count == RequestedCount && Failures.Count == 0;
    /// <summary>
    /// The failure, review-file and notes sections are each added only when their list is
    /// non-empty, with entries joined by newlines.
    /// </summary>
    public string Text => $"{Mode}：{(Cancelled ? "已停止" : "处理结束")}，已交付 {Files.Count}/{RequestedCount} 张" +
        $"{(Failures.Count == 0 ? "" : $"，另有 {Failures.Count} 张未出图（明细见下）")}，未交付文件 {ReviewFiles.Count} 张。{Environment.NewLine}" +
        $"保存位置：{OutputDirectory}{(Failures.Count == 0 ? "" : Environment.NewLine + string.Join(Environment.NewLine, Failures))}" +
        $"{(ReviewFiles.Count == 0 ? "" : Environment.NewLine + "未交付文件：" + string.Join(Environment.NewLine, ReviewFiles))}" +
        $"{(Notes.Count == 0 ? "" : Environment.NewLine + string.Join(Environment.NewLine, Notes))}";
    /// <summary>
    /// A fixed text that reads none of the record's fields.
    /// </summary>
    public string Differences => "仅新增服务，不修改页面或执行器接线；四种主出图模板必须来自云端模板，空白/关闭拦截，不回退本地短提示。多行参考图按旧运行逻辑只取第一张；pain忽略参考。o2o/hitcopy固定一张，按旧五档最近宽高比请求，不保证原始像素尺寸。variant/pain逐张独立调研后立即出图（旧版先调研整批），保留五秒逐张间隔，以保留已完成的部分结果。不保留旧run_job对任意异常再出图一次；云端返回的第一张一律直接交付（2026-10-09 用户「出图不再核对，直出图」）。出图后不再做同款视觉核对，也不再加规格OCR等收费调用。未知调研/视觉/出图请求立即保留请求状态及任务ID并停止后续批次，不跨通道或直连回退、不自动晚到收割。保留旧类目调研兜底并明确标注建议/未验证，调研模板为空时按旧默认回退。素材快照在ExecuteAsync开始时读取，不能恢复旧UI上传时已丢失的文件；WPF取色缩略与PIL不保证像素一致。BusinessImages原生alpha压缩和下载验证；WebP能力依赖系统解码器且无原生WebP编码器，超预算明确失败、不丢透明度。";
}
