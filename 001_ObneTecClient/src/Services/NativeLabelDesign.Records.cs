/*
 * Declares the records that carry a label-design request's inputs, extracted material, bottle
 * traits and per-image jobs, plus a holder of one-slot semaphores picked by mode.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.Win32;
using QRCoder;

namespace ObneTec.Client.Services;

public sealed partial class NativeLabelDesign
{
    /// <summary>
    /// Logo defaults to an empty string, so callers that omit it get an empty string rather than
    /// null.
    /// </summary>
    private sealed record Inputs(string Mode, string OldPath, string NewBottle, string[] StyleReferences, string Brand, string Product, string Selling, string[] Capacities, int[] BottleCounts, string Version, int CandidateCount, string Style, int ReferencePercent, string Output, string Selected, string Action, bool MimicColor, string TextureReference, string SelectedCapacity, string Logo = "")
    {
        /// <summary>The image the material is read from: the old bottle or label, else the new bottle.</summary>
        internal string Image => OldPath.Length > 0 ? OldPath : NewBottle;
    }
    private sealed record Material(string Product, string Text);
    private sealed record BottleTraits(bool Spray, bool Jug);
    private sealed partial record Job(string Stage, string Item, string Prompt, string[] References, string Stem, string Capacity, string Ratio = "1024x1024", string? CanvasReference = null, int Count = 1, bool Transparent = false, string? Logo = null, string? LogoBoxFrom = null, string Product = "");
    private sealed class ModeLocks
    {
        /// <summary>
        /// Each semaphore starts with one free slot and allows at most one, so each lock has at
        /// most one holder at a time.
        /// </summary>
        internal readonly SemaphoreSlim Ai = new(1, 1), Upload = new(1, 1), Texture = new(1, 1);
        /// <summary>
        /// Texture and upload modes get their own locks; any other mode string falls through to Ai,
        /// so For("x") returns Ai.
        /// </summary>
        internal SemaphoreSlim For(string mode) => mode == TextureMode ? Texture : mode == UploadMode ? Upload : Ai;
    }
}
