/*
 * Immutable description of an assistant request: its edit kind, the instruction, and optional
 * target, replacement text, color and font-size hint, plus a batch flag and derived labels.
 */
namespace ObneTec.Client.Services
{
    public sealed record AssistantIntent(
        AssistantEditKind Kind,
        string Instruction,
        string Target = "",
        string NewText = "",
        string Color = "",
        string FontSizeHint = "")
    {
        /// <summary>改图、改图上文字或改文案，而非普通对话。</summary>
        public bool IsEdit => Kind != AssistantEditKind.None;

        public bool IsBatchJob { get; init; }

        /// <summary>
        /// None and any unlisted kind fall back to the chat label.
        /// </summary>
        public string KindLabel => Kind switch
        {
            AssistantEditKind.Text => "改图上文字",
            AssistantEditKind.Copy => "改文案",
            AssistantEditKind.Image => "改图",
            _ => "对话"
        };
    }
}
