/*
 * Records carrying a native text branch's outcome: per-item failures, per-item results, and a
 * batch result that turns its lists into counts, a success flag and Chinese display text. Failures
 * print through their ToString, so FailureText gives one formatted line per failure, while
 * auxiliary failures stay apart and only add a hint line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObneTec.Client.Services;

/// <summary>
/// 原生文字分支单步返回的失败信息。
/// </summary>
public sealed record NativeLabelFailure(
    /// <summary>来源阶段</summary>
    string Stage,
    /// <summary>品项</summary>
    string Item,
    /// <summary>后端分类码</summary>
    string Code,
    /// <summary>后端消息原文</summary>
    string Message,
    /// <summary>后端返回状态（可选）</summary>
    BusinessRequestState? RequestState = null,
    /// <summary>任务编号（可选）</summary>
    string? TaskId = null)
{
    /// <summary>是否禁止自动重试（恒为 true）</summary>
    public bool NoAutoRetry => true;

    /// <summary>
    /// The task suffix is added only when TaskId is non-null.
    /// </summary>
    public override string ToString()
        => $"[{Stage}] {Item} [{Code}]：{Message}{(TaskId is null ? "" : $"（任务 {TaskId}）")}";
}

/// <summary>
/// 原生文字分支品项级结果。
/// </summary>
public sealed record NativeLabelItem(
    /// <summary>来源阶段</summary>
    string Stage,
    /// <summary>品项</summary>
    string Item,
    /// <summary>结果状态</summary>
    string Status,
    /// <summary>产出文件路径（可选）</summary>
    string? FilePath = null,
    /// <summary>来源（可选）</summary>
    string? Source = null,
    /// <summary>失败信息（可选）</summary>
    NativeLabelFailure? Failure = null);

public sealed record NativeLabelResult(
    IReadOnlyList<string> Files,
    IReadOnlyList<string> TextFiles,
    IReadOnlyList<NativeLabelFailure> Failures,
    IReadOnlyList<string> ReviewFiles,
    string Stage,
    bool Cancelled,
    string OutputDirectory,
    string Differences,
    IReadOnlyList<NativeLabelItem> Items,
    IReadOnlyList<NativeLabelFailure>? Auxiliary = null)
{
    /// <summary>
    /// Chinese-named aliases that return the same lists as Failures and ReviewFiles.
    /// </summary>
    public IReadOnlyList<NativeLabelFailure> 失败 => Failures;
    public IReadOnlyList<string> 待审 => ReviewFiles;

    public int FailureCount => Failures.Count;
    public string FailureText => string.Join(Environment.NewLine, Failures);
    public string ReviewText => string.Join(Environment.NewLine, ReviewFiles);
    /// <summary>素材分析失败另列，不并入品项 Failures。</summary>
    public IReadOnlyList<NativeLabelFailure> AuxiliaryFailures => Auxiliary ?? Array.Empty<NativeLabelFailure>();
    /// <summary>
    /// Empty when there are no auxiliary failures, so Text can skip it by length; otherwise only
    /// messages are joined with "；", without stage or code.
    /// </summary>
    public string AuxiliaryText => AuxiliaryFailures.Count == 0
        ? ""
        : $"提示：{string.Join("；", AuxiliaryFailures.Select(f => f.Message))}（素材分析未取到，不影响已出稿，已出稿照常可选）";
    /// <summary>
    /// Requires no cancellation, no failures, no review files and at least one file; e.g. 3 files
    /// plus 1 review file gives false.
    /// </summary>
    public bool Succeeded => !Cancelled && Failures.Count == 0 && ReviewFiles.Count == 0 && Files.Count > 0;
    /// <summary>
    /// Failure and review counts appear only when nonzero; e.g. 2 files, 1 text file, 1 review file
    /// gives "…：可交付 2，平面标签 1，未出图 1。".
    /// </summary>
    public string Summary => $"{Stage}：可交付 {Files.Count}，平面标签 {TextFiles.Count}{(Failures.Count == 0 ? "" : $"，未产出 {Failures.Count}")}{(ReviewFiles.Count == 0 ? "" : $"，未出图 {ReviewFiles.Count}")}。";
    /// <summary>
    /// Each optional section goes on its own line only when non-empty.
    /// </summary>
    public string Text => Summary + Environment.NewLine + "保存位置：" + OutputDirectory + (FailureText.Length == 0 ? "" : Environment.NewLine + FailureText) + (AuxiliaryText.Length == 0 ? "" : Environment.NewLine + AuxiliaryText) + (ReviewFiles.Count == 0 ? "" : Environment.NewLine + "未出图文件（不自动算交付）：" + ReviewText);
}
