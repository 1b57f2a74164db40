using System;
using System.Collections.Generic;
using System.Linq;

namespace ObneTec.Client.Services;

/// <summary>
/// 一项详情页替换的结果。
/// </summary>
/// <param name="InputIndex">输入图在清单中的序号（从 0 开始）。</param>
/// <param name="Input">原始输入图引用或路径。</param>
/// <param name="ImageIndex">该输入图上的结果序号（从 0 开始）。</param>
/// <param name="Status">结果状态：completed / copied 视为成功，其余为未成功。</param>
/// <param name="ErrorCode">失败或终态时的规范化错误码；成功时为空。</param>
/// <param name="Message">面向用户的摘要信息。</param>
/// <param name="RequestState">服务端确认的生成请求状态（若上传或生成已开始）。</param>
/// <param name="TaskId">与本结果关联的云端任务标识符。</param>
/// <param name="OriginalWidth">原图宽度（来自云端响应）。</param>
/// <param name="OriginalHeight">原图高度（来自云端响应）。</param>
/// <param name="RequestedSize">请求的输出尺寸。</param>
/// <param name="RandomDelivery">指示是否发生了整页随机交付。</param>
/// <param name="RightPixelsProtected">指示右侧原图被确认为未变化并保持原样。</param>
public sealed record NativeDetailReplaceItem(
    int InputIndex,
    string Input,
    int ImageIndex,
    string Status,
    string FilePath,
    string Source,
    string ErrorCode,
    string Message,
    BusinessRequestState? RequestState = null,
    string? TaskId = null,
    int OriginalWidth = 0,
    int OriginalHeight = 0,
    string RequestedSize = "",
    bool RandomDelivery = false,
    bool RightPixelsProtected = false)
{
    /// <summary>
    /// 指示该结果状态是否将其分类为成功（完成或复制）。
    /// </summary>
    public bool Succeeded => Status is "completed" or "copied";
}

/// <summary>
/// 详情页替换请求的总体结果。
/// </summary>
/// <param name="Files">成功保存到本地的交付路径列表。</param>
/// <param name="Items">每个输入项目和生成结果的明细。</param>
/// <param name="Cancelled">指示用户是否取消了批量处理。</param>
/// <param name="OutputDirectory">交付产出的本地文件夹路径。</param>
public sealed record NativeDetailReplaceResult(
    IReadOnlyList<string> Files,
    IReadOnlyList<NativeDetailReplaceItem> Items,
    bool Cancelled,
    string OutputDirectory)
{
    /// <summary>
    /// 没生出图（失败）的条数——供界面做「还需处理 N 张」提示（不含 swap_missed：swap_missed 只在结尾里单独一句话说明）。
    /// </summary>
    public int FailureCount => Items.Count(item => !item.Succeeded && item.ErrorCode != "swap_missed");

    /// <summary>
    /// 换瓶未果条数（模型只重画了页面、产品没换）。
    /// </summary>
    public int SwapMissedCount => Items.Count(item => item.ErrorCode == "swap_missed");

    /// <summary>
    /// 无包装时原样复制的条数（copied 是合法交付，不算失败）。
    /// </summary>
    public int CopiedCount => Items.Count(item => item.Status == "copied");

    /// <summary>
    /// 被整页重画、已还原原图的条数。
    /// </summary>
    public int RestoredCount => Items.Count(item => item.ErrorCode == "restored_original");

    /// <summary>
    /// 供界面展示的纯文本汇总。
    /// </summary>
    public string Text =>
        $"{(Cancelled ? "已停止" : "处理结束")}：交付 {Files.Count} 张"
        + (FailureCount == 0 ? "" : $"，另有 {FailureCount} 张未出图（明细见下）")
        + (SwapMissedCount == 0 ? "" : $"，另有 {SwapMissedCount} 张没能换瓶（模型只重画了页面、产品没换；" +
                                       "第一次已作废并自动重出，仍不行则保留为「需复核_」前缀交人工确认）")
        + (RestoredCount == 0 ? "" : $"，另有 {RestoredCount} 张被整页重画、已还原原图（这一页没换瓶，需单独重跑）")
        + (CopiedCount == 0 ? "" : $"，另有 {CopiedCount} 张判定「无包装」按原图复制（未换瓶）")
        + $"。保存位置：{OutputDirectory}\n"
        + "处理说明：有瓶的页换瓶出图，无瓶的页原样复制（详情页替换的既定口径）；出图失败自动重出，整批跑完自动把没出图的项补出，不用人工干预。出图后直接交付（成品是云端原图直出，页面文字/版式由提示词锁定，不做任何本地像素加工）；判定「无包装」原样复制、被整页重画已还原原图的页会在上面数字里点名，需要的话单独重跑那几页。"
        + (FailureCount + SwapMissedCount + RestoredCount == 0 ? "" : Environment.NewLine +
            string.Join(Environment.NewLine, Items
                .Where(item => !item.Succeeded || item.ErrorCode == "restored_original")
                .Select(item => $"第 {item.InputIndex + 1} 项（{item.Input}）/结果 {item.ImageIndex + 1}：{item.Message}" +
                                (item.TaskId is null ? "" : $"（任务 {item.TaskId}）"))));
}
