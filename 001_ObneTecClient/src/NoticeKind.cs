/*
 * Declares three notice severities, Info, Warning and Error, implicitly numbered 0 to 2.
 */
namespace ObneTec.Client;

public enum NoticeKind
{
    Info,
    Warning,
    Error,
}
