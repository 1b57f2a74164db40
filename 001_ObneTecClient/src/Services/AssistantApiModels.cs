namespace ObneTec.Client.Services;

/// <summary>
/// AI图片助手的对话消息：文字，或“文字 + 图片”。
/// 带图时 Content 是按 OpenAI vision 规范拼好的多模态结构，复用现有 <c>/proxy/api/chat</c>。
/// </summary>
public sealed record BusinessChatMessage(string Role, object Content)
{
    public static BusinessChatMessage Text(string role, string text)
        => new(role, text);

    public static async Task<BusinessChatMessage> VisionAsync(string text, IEnumerable<string> images, CancellationToken cancellationToken = default)
    {
        // The text part goes first and images follow in the order given, matching the vision
        // content-array layout.
        var parts = new List<object> { new { type = "text", text } };
        foreach (var path in images)
        {
            // Checked before each image, so cancelling stops encoding between images and not only
            // inside one.
            cancellationToken.ThrowIfCancellationRequested();
            var url = await BusinessImages.EncodeVisionAsync(path, cancellationToken).ConfigureAwait(false);
            parts.Add(new { type = "image_url", image_url = new { url } });
        }
        // Always sent with the user role, since image parts belong on the user's turn.
        return new BusinessChatMessage("user", parts);
    }

    /// <summary>
    /// 模型探测专用：按目标模型的能力上限编码一轮对照。打分/连续性的真实请求
    /// 不走这里，仍沿用客户端 <c>580</c> 的既有行为。
    /// </summary>
    public static async Task<BusinessChatMessage> VisionProbeAsync(string text, IEnumerable<string> images, int probeMaxSide, CancellationToken cancellationToken = default)
    {
        var parts = new List<object> { new { type = "text", text } };
        foreach (var path in images)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var url = await BusinessImages.EncodeProbeAsync(path, probeMaxSide, cancellationToken).ConfigureAwait(false);
            parts.Add(new { type = "image_url", image_url = new { url } });
        }
        return new BusinessChatMessage("user", parts);
    }
}

/// <summary>一次对话调用的结果：模型回复 + 自动选中的底座。</summary>
public sealed record BusinessChatResult(string Content, string ModelUsed, int ModelId);
