/*
 * Builds the fixed Chinese instruction texts sent to the image and language models for the
 * assistant's actions. These are a constrained local image edit, a full page rebuild from a
 * reference image, three-line copy candidates, and text location returning JSON. Instructions are
 * null-safe and trimmed before they are inserted. The system messages are constants, and the
 * request builders only splice the user's instruction or target into a fixed template.
 */
namespace ObneTec.Client.Services;

/// <summary>
/// 仓库智能助手说话的全部提示词。和 AiPromptLibrary（跨境详情页那套）是两回事：
/// 这里只管「助手怎么跟用户说话」。改提示词只改这个文件。
/// </summary>
public static class AssistantPrompts
{
    /// <summary>
    /// 改图时发给图像模型的指令。已有文字内容不许动，这条能管住一大半「模型顺手改字」的问题。
    /// </summary>
    public static string BuildImagePrompt(string instruction)
        => "这张图是**已经排好版的成品**。你不是重新设计它，只做一处局部替换。\n"
         + "这次要改的是：" + (instruction ?? "").Trim() + "\n\n"
         + "【必须保留】产品本体的形状、比例、瓶盖/泵头/提手、标签文字与配色一个都不许改；图上已有的文案内容、字体、位置、颜色一个都不许改；版面结构（分区位置、区块边界、留白比例）保持不变；产品的位置、大小、角度保持不变。\n"
         + "【只改】你被要求改的那一处（背景颜色/背景材质/某个元素/光影）。\n"
         + "【禁止】不许把背景换成另一个场景（要改颜色就只改颜色，不要顺带换成厨房/浴室/桌面实景）；不许新增价格、折扣、二维码、水印、联系方式；不许加人物；不许出现错字与变形。\n"
         + "如果你觉得照做会破坏产品或版面，就少改一点，也不要重画产品和文字。";

    /// <summary>
    /// 「按参考图重做这一页」：产品和文案都不一样，只借参考图的版式语言。
    /// 规则：版式照搬、产品按真实包装、文案按新产品改、配色跟产品走，绝不多余文字。
    /// </summary>
    public static string BuildRebuildPrompt(string instruction)
        => "你要按用户给的参考图**重做这一页**（不是只改一处局部），但版式语言必须沿用参考图。\n"
         + "用户的要求：" + (instruction ?? "").Trim() + "\n\n"
         + "【版式与比例】分区结构、区块顺序与留白节奏照参考图；画面比例、输出尺寸与参考图一致，不许拉长压扁。\n"
         + "【产品】画面里出现的本品包装，替换为用户指定的新产品（以额外提供的产品参考图为准）：外形轮廓、瓶盖/泵头/提手、标签版式与配色按产品参考图如实呈现；**严禁拉伸、压扁、歪斜、变形**，不许把产品画成别的品类。\n"
         + "【文案】按新产品改写：与新产品不匹配的卖点、容量、成分一律改掉，没把握的具体参数不要编；字要清楚、贴在原版式对应的位置，字号层级与参考图一致。\n"
         + "【配色】主色跟随新产品包装的固有色，整体调性与参考图统一，不要出现脏色与荧光色。\n"
         + "【场景】可以在参考图基础上变化，但不要换到与品类无关的场景；不许照抄参考图里的其它品牌标识。\n"
         + "【禁止】不许新增价格、折扣、二维码、水印、联系方式、人物；不许出现错字、糊字、文字被裁切、画面边缘出现白边或黑边。\n"
         + "如果某项要求与产品参考图冲突，以产品参考图为准，宁可少改也不要画错产品。";

    /// <summary>
    /// The system message for copy requests, paired with BuildCopyRequest.
    /// </summary>
    public const string CopySystem = "你是电商详情页/主图文案编辑。只输出文案候选，不描述画面、不解释思路。用简体中文，口语、具体、能直接印在图上。";

    /// <summary>
    /// Fixes the output to three lines numbered 1. to 3. The hasImage flag picks the last sentence:
    /// read the original copy from the attached picture, or write fresh copy without asking for
    /// material.
    /// </summary>
    public static string BuildCopyRequest(string instruction, bool hasImage = false)
        => "请按这个要求处理文案：" + (instruction ?? "").Trim() + "\n"
         + "只输出 3 条候选，每条一行、以「1. 2. 3.」开头；不要解释、不要加小标题；不要写价格、认证、检测数据，也不要写没有依据的承诺（安全/无毒/环保/无残留/彻底等）。"
         + (hasImage ? "\n原文就是随消息发来的那张图上印着的文案，直接读图改写；读不出来就明说读不出，不要自己编一段原文。" : "\n我没给原文时，直接按这个需求写出可用的文案，不要反问我要素材。");

    /// <summary>
    /// The system message for BuildLocateQuestion, which also asks for a single line of JSON.
    /// </summary>
    public const string LocateSystem = "你是图像文字定位工具，只输出 JSON。";

    /// <summary>让模型定位图里那一块文字，返回归一化 bbox + 字面内容 + 颜色</summary>
    public static string BuildLocateQuestion(string? target)
    {
        // A null or blank target falls back to describing the largest, most visible line of text.
        var t = string.IsNullOrWhiteSpace(target) ? "标题（画面里最大最显眼的那行文字）" : target;
        // The template fixes the field names found, text, bbox, color and reason. The bbox uses
        // 0–1 coordinates as x, y, width and height from the top-left corner. found is false for
        // vertical, curved, stylised or missing text.
        return "看这张图，找出「" + t + "」这一块文字。只输出一行 JSON，不要解释、不要 Markdown：\n"
             + "{\"found\":true,\"text\":\"这块文字的实际内容\",\"bbox\":[x,y,w,h],\"color\":\"#RRGGBB\",\"reason\":\"\"}\n"
             + "规则：\n"
             + "- bbox 用 0~1 归一化坐标，x,y 是左上角，w,h 是宽高；框必须**紧贴文字的像素边界**（宁可小一点点，不要盖住背景）；\n"
             + "- 如果目标文字跨两行或多行，bbox 要框住**整块**（把每一行都包进去），不要只框其中一行；\n"
             + "- text 照抄图上真实印着的字（多行就用空格分开，按行序）；\n"
             + "- color 是这些字的实际颜色（十六进制）；\n"
             + "- 如果这块文字是竖排、弧形、艺术变形、描边镂空，或者图上根本没有，found 给 false 并在 reason 里说明（如「竖排」）。";
    }
}
