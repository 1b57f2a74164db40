/*
 * Holds per-reference outcomes of a detail-design run and rolls them into a summary. An item
 * succeeds only when its Status is exactly "completed". The result derives its failure count and
 * unknown-outcome flag from the items, then builds a multi-line report: a header with delivered
 * file count and save location, then one line per failed item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HandyControl.Controls;
using WpfInputs = System.Windows.Input;

namespace ObneTec.Client.Services;

public sealed record NativeDetailDesignItem(
    int InputIndex,
    string Reference,
    string Status,
    string FilePath,
    string Message,
    BusinessRequestState? RequestState = null,
    string? TaskId = null)
{
    /// <summary>
    /// The comparison is ordinal, so "Completed" or any other status counts as a failure.
    /// </summary>
    public bool Succeeded => string.Equals(Status, "completed", StringComparison.Ordinal);
}

public sealed record NativeDetailDesignResult(
    IReadOnlyList<string> Files,
    IReadOnlyList<NativeDetailDesignItem> Items,
    bool Cancelled,
    string OutputDirectory)
{
    public int FailureCount => Items.Count(item => !item.Succeeded);

    /// <summary>
    /// Set when any item's request state is OutcomeUnknown, whatever its Status.
    /// </summary>
    public bool OutcomeUnknown => Items.Any(item => item.RequestState == BusinessRequestState.OutcomeUnknown);

    public string Text
    {
        get
        {
            var lines = new List<string>
            {
                $"{(Cancelled ? "已停止" : "设计结束")}：交付 {Files.Count} 张{(FailureCount == 0 ? "" : $"，{FailureCount} 张未出图（明细见下）")}。保存位置：{OutputDirectory}",
                "口径：按参考页版式与卖点角度逐张重画；品牌按「填了就换成你的、没填就去掉」处理；容量统一按「容量」表述；整页配色取本单产品包装色；成品由云端直出，本地不做像素加工。",
            };
            if (FailureCount > 0)
                lines.AddRange(Items.Where(item => !item.Succeeded)
                    .Select(item => $"第 {item.InputIndex + 1} 张（{Path.GetFileName(item.Reference)}）：{item.Message}{(item.TaskId == null ? "" : "（任务 " + item.TaskId + "）")}"));
            return string.Join(Environment.NewLine, lines);
        }
    }
}
