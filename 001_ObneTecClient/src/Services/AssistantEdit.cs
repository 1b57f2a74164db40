namespace ObneTec.Client.Services;

public enum AssistantEditKind
{
    Chat,
    // Plain chat is no edit; IsEdit compares against this name.
    None = Chat,
    Text,
    Copy,
    Image,
}

public enum BusinessChannel
{
    Primary = 0,
    Relay = 1,
}

/// <summary>
/// NotSent is zero, so an unset state reads as never sent.
/// </summary>
public enum BusinessRequestState
{
    NotSent,
    Rejected,
    OutcomeUnknown,
}

/// <summary>
/// Numbers are explicit, so reordering members keeps each value.
/// </summary>
public enum NativeTaskSemantics
{
    None = 0,
    Text = 1,
    Image = 2,
    Video = 3,
    Candidates = 4,
}
