/*
 * Defines an async step signature taking inputs, the API, a shared result accumulator, optional
 * log and progress callbacks, and cancellation.
 */
using ObneTec.Client.Models;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

namespace ObneTec.Client.Services;

public sealed partial class NativeLabelDesign
{
    private delegate Task Pipeline(Inputs input, BusinessApi api, Accumulator result, Action<string>? log, Action<double>? progress, CancellationToken ct);
}
