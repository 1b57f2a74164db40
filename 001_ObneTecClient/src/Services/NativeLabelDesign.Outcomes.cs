/*
 * Gathers per-job outcomes into a NativeLabelResult, checks finished label pictures for QC
 * problems, and races several material lanes for the first usable body text. Each job yields an
 * Outcome, which Accumulator.Add sorts into deliverable files, labels, review items and failures;
 * Result then snapshots everything once the run ends. MaterialSession owns the running lanes and
 * their deadline source. FirstBodyAsync should be awaited first to get text early, and DrainAsync
 * afterwards, so that every lane is awaited and its operational failures are recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace ObneTec.Client.Services
{
    public sealed partial class NativeLabelDesign
    {
        private sealed partial record Job
        {
        }
        /// <summary>
        /// Path is null when the job produced no output file; RawPath is a separate evidence file,
        /// recorded on its own only when it differs from Path; Review diverts both paths to the
        /// review list.
        /// </summary>
        private sealed record Outcome(Job Job, string Path, NativeLabelFailure Failure, bool Review = false, string Source = null, string RawPath = null);
        private sealed class Accumulator
        {
            internal readonly List<string> Files = new List<string>(), Labels = new List<string>(), Reviews = new List<string>();
            internal readonly List<NativeLabelFailure> Failures = new List<NativeLabelFailure>();
            internal readonly List<NativeLabelFailure> Auxiliary = new List<NativeLabelFailure>();
            internal readonly List<NativeLabelItem> Items = new List<NativeLabelItem>();
            internal string Stage, Output;
            public Accumulator(string stage, string output) { Stage = stage; Output = output; }
            /// <summary>
            /// The status is chosen in the order review, then failed, then completed. For example,
            /// a non-review outcome with Path "a.png", no Failure, deliverable true and label false
            /// adds "a.png" to Files only, and one "completed" item. A failed outcome that still
            /// has a Path is listed in Files and Labels too, when the flags allow it.
            /// </summary>
            internal void Add(Outcome outcome, bool deliverable, bool label)
            {
                // Skipping a RawPath equal to Path keeps the same file from being listed twice,
                // once as raw evidence and once as the job's result.
                if (outcome.RawPath != null && outcome.RawPath != outcome.Path)
                {
                    if (outcome.Review) Reviews.Add(outcome.RawPath);
                    Items.Add(new NativeLabelItem(outcome.Job.Stage, outcome.Job.Item, "raw_evidence", outcome.RawPath, outcome.Source, null));
                }
                if (outcome.Path != null)
                {
                    // A path that needs review never reaches Files or Labels, whatever deliverable
                    // and label say.
                    if (outcome.Review) Reviews.Add(outcome.Path);
                    else
                    {
                        if (deliverable) Files.Add(outcome.Path);
                        if (label) Labels.Add(outcome.Path);
                    }
                }
                if (outcome.Failure != null) Failures.Add(outcome.Failure);
                Items.Add(new NativeLabelItem(outcome.Job.Stage, outcome.Job.Item, outcome.Review ? "review_required" : (outcome.Failure != null ? "failed" : "completed"), outcome.Path, outcome.Source, outcome.Failure));
            }
            internal NativeLabelResult Result(CancellationToken ct)
            {
                // The arrays are snapshots of the lists at this moment, and the cancelled flag is
                // read from the token now, not when the run started.
                return new NativeLabelResult(Files.ToArray(), Labels.ToArray(), Failures.ToArray(), Reviews.ToArray(), Stage, ct.IsCancellationRequested, Output, MigrationDifferences, Items.ToArray(), Auxiliary.ToArray());
            }
        }
        /// <summary>
        /// Report calls the callback directly on the reporting thread, instead of posting it to a
        /// captured context as Progress&lt;T&gt; does.
        /// </summary>
        private sealed class InlineProgress : IProgress<string>
        {
            private Action<string> callback;
            public InlineProgress(Action<string> callback) { this.callback = callback; }
            public void Report(string value) { callback(value); }
        }
        /// <summary>The structured QC verdict for one finished output PNG.</summary>
        /// <param name="Name">Label text read off the picture.</param>
        /// <param name="Same">Whether the label reads as different from the product's own.</param>
        /// <param name="Bottles">Bottle count observed in the picture.</param>
        /// <param name="Fit">How the labels sit on the bottle; "异常" when they do not fit.</param>
        private sealed record OutputCheck(string Name, string Same, int Bottles, string Fit)
        {
            /// <summary>Why the picture fails QC, or none when it is acceptable.</summary>
            public IReadOnlyList<string> Problems(string product, int expected, bool compareLabel)
            {
                var bad = new List<string>();
                // Only the distinct brand should be named on the label.  An unreadable
                // transcription of the brand is not a product mismatch and must not
                // fail a good label.
                var label = NormalizeForCompare(Name);
                var brand = NormalizeForCompare(product);
                // Containment is tested both ways, so a label that reads longer or shorter than
                // the product name still passes as long as one normalized form contains the other.
                if (label.Length > 0 && brand.Length > 0 && !Unreadable(label)
                    && !label.Contains(brand, StringComparison.Ordinal)
                    && !brand.Contains(label, StringComparison.Ordinal))
                    bad.Add($"标签品名读作「{Name.Trim()}」，与本次品名「{product.Trim()}」不一致");
                // The bottle count is ignored for single-bottle requests and when no count was
                // read (0); for example, expected 3 and Bottles 2 add a problem, while expected 1
                // and Bottles 2 do not.
                if (expected > 1 && Bottles > 0 && Bottles != expected)
                    bad.Add($"图中瓶数为 {Bottles}，本次要求 {expected}");
                if (Fit.Contains("异常")) bad.Add("标签贴附明显歪斜／越出贴标区／只贴一半");
                return bad;
            }
            /// <summary>
            /// A verdict counts as "labels differ" only when it reports that — and does
            /// not also say there is no difference.  Replies such as 没有不同 and 无明显不同
            /// describe a label that matches, which a bare contains-check reads backwards.
            /// </summary>
            public bool LabelLooksDifferent()
            {
                return Same.Contains("不同")
                    && !Same.Contains("没有不同") && !Same.Contains("无明显不同")
                    && !Same.Contains("不算不同") && !Same.Contains("不属于不同");
            }
        }
        /// <summary>
        /// Lane names the source for failure records; a lane reports either a Value or an Error.
        /// </summary>
        private sealed record MaterialOutcome(string Lane, Material Value, Exception Error);
        private sealed class MaterialSession : IDisposable
        {
            private Inputs input;
            private CancellationTokenSource deadline;
            private Task<MaterialOutcome>[] lanes;
            private readonly System.Diagnostics.Stopwatch clock;
            /// <summary>
            /// The clock starts here, so the 100-second budget in FirstBodyAsync counts from when
            /// the lanes were handed over, not from when waiting begins.
            /// </summary>
            public MaterialSession(Inputs input, CancellationTokenSource deadline, Task<MaterialOutcome>[] lanes)
            {
                this.input = input; this.deadline = deadline; this.lanes = lanes;
                clock = System.Diagnostics.Stopwatch.StartNew();
            }
            internal async Task<Material> FirstBodyAsync(CancellationToken ct)
            {
                var pending = lanes.ToList();
                using var grace = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The delay holds whatever is left of the budget: with 30 s gone it waits 70 s.
                // Once the budget is spent, Math.Max gives 0, so the loop looks once at the lanes
                // already finished and then stops.
                var end = Task.Delay(TimeSpan.FromSeconds(Math.Max(0, 100 - clock.Elapsed.TotalSeconds)), grace.Token);
                // The finally block cancels the linked source so that the pending delay timer is
                // released whichever way the method exits.
                try
                {
                    while (pending.Count > 0)
                    {
                        // The delay is part of the wait set, so waiting ends when the budget runs
                        // out even if no lane has finished.
                        await Task.WhenAny(pending.Cast<Task>().Append(end)).ConfigureAwait(false);
                        ct.ThrowIfCancellationRequested();
                        var ready = pending.Where(task => task.IsCompleted).ToArray();
                        var outcomes = await Task.WhenAll(ready).ConfigureAwait(false);
                        // A non-operational error stops the race at once; operational errors are
                        // left here and recorded later by DrainAsync.
                        var operational = outcomes.Select(o => o.Error).Where(e => e != null && !Operational(e)).Select(e => e).ToArray();
                        if (operational.Length > 0) throw new AggregateException(operational);
                        // A null Value makes the comparison false, so only a lane with non-empty
                        // text is accepted; among the finished lanes, the first in lane order
                        // wins.
                        var accepted = outcomes.FirstOrDefault(o => o.Value?.Text.Length > 0);
                        if (accepted?.Value != null) return accepted.Value;
                        foreach (var task in ready) pending.Remove(task);
                        // Lanes still running past the budget are not cancelled here; DrainAsync
                        // awaits them later.
                        if (end.IsCompleted) break;
                    }
                    // If no lane produced text, the result is the product with empty body text.
                    return new Material(input.Product, "");
                }
                finally { grace.Cancel(); }
            }
            internal async Task DrainAsync(Accumulator result, Action<string> log)
            {
                // This awaits every lane, including those still running when FirstBodyAsync
                // returned. Operational errors are recorded as auxiliary failures before any
                // non-operational ones are thrown together.
                var outcomes = await Task.WhenAll(lanes).ConfigureAwait(false);
                var operational = new List<Exception>();
                foreach (var outcome in outcomes.Where(o => o.Error != null))
                {
                    if (!Operational(outcome.Error)) { operational.Add(outcome.Error); continue; }
                    var failure = Failure("Materials", outcome.Lane, outcome.Error);
                    result.Auxiliary.Add(failure);
                    result.Items.Add(new NativeLabelItem("Materials", outcome.Lane, "failed", null, null, failure));
                    log(failure.ToString());
                }
                if (operational.Count > 0) throw new AggregateException(operational);
            }
            /// <summary>
            /// Dispose releases only the deadline source; it neither cancels that source nor waits
            /// for the lanes.
            /// </summary>
            public void Dispose() { deadline.Dispose(); }
        }
        private sealed partial record LabelGeometry(string Shape, string Aspect, string WidthPercent, string HeightPercent, string Vertical, string Orientation, string Outline, bool Unreliable = false, string LabelBox = "", string BottleBox = "", bool NoOldLabel = false)
        {
            /// <summary>
            /// The match is ordinal, so a keyword anywhere in Shape counts, even inside a longer
            /// description.
            /// </summary>
            private bool IsShaped => Shape.Contains("异形", StringComparison.Ordinal) || Shape.Contains("不规则", StringComparison.Ordinal)
                || Shape.Contains("曲线", StringComparison.Ordinal) || Shape.Contains("模切", StringComparison.Ordinal)
                || Shape.Contains("椭圆", StringComparison.Ordinal) || Shape.Contains("弧形", StringComparison.Ordinal);
        }
    }
}
