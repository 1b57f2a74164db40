/*
 * Declares immutable options for a native white-background pass, with init-only properties and
 * defaults, and an optional rectangular region given by two corner coordinate pairs.
 */
namespace ObneTec.Client.Services;

public sealed record NativeWhiteBackgroundRegion(double X0, double Y0, double X1, double Y1);

public sealed record NativeWhiteBackgroundOptions
{
    public string? ModelPath { get; init; }
    public double Feather { get; init; } = 1.0;
    public bool Crop { get; init; } = true;
    public bool AutoProduct { get; init; } = true;
    public bool Refine { get; init; } = true;
    public bool Decontaminate { get; init; } = true;
    public bool LargestComponentOnly { get; init; }
    /// <summary>
    /// Null unless set, since no default is given; with-expressions can derive changed copies
    /// without mutating an existing instance.
    /// </summary>
    public NativeWhiteBackgroundRegion? Region { get; init; }
    public int CropPad { get; init; } = 8;
    public double CropMinGain { get; init; } = 0.06;
    public string Suffix { get; init; } = "_透明";
}
