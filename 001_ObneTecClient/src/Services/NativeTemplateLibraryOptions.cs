/*
 * Optional overrides for template locations and the key source; blank values fall back to
 * defaults, and a provider beats the key file.
 */
namespace ObneTec.Client.Services;

public sealed record NativeTemplateLibraryOptions
{
    public string? RootDirectory { get; init; }
    public string? TemplatesPackPath { get; init; }
    public string? StylePackPath { get; init; }
    public string? PlainTemplateJsonPath { get; init; }
    public string? PlainStyleDirectory { get; init; }
    public Func<byte[]>? ProtectedKeyProvider { get; init; }
    public string? ProtectedKeyFilePath { get; init; }
}
