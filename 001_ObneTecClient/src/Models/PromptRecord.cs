using System;

namespace ObneTec.Client.Models
{
    /// <summary>一条历史生图提示词。</summary>
    public sealed record PromptRecord(
        DateTimeOffset CompletedAt,
        string Product,
        string Platform,
        int Seconds,
        string Text);
}
