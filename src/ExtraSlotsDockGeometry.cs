/*
 * Computes where an extra equipment panel sits beside the inventory panel, and times the stages of
 * opening the inventory. The geometry helpers return snap offsets, joined checks, combined and
 * bridge rects, and a column of fixed-height slots that skips obstacles. InventoryUiTimingState
 * keeps a stack of open timing frames, and each End charges the elapsed time to the parent so that
 * self time excludes nested stages. InventoryUiPreparation resets that state in BeginOpen, wraps
 * stages in Measure using-blocks and queues ready stages. It logs queued stages once at end of
 * frame, and EndOpen logs a final report.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    // This shared layout keeps the extra player panel attached without nesting it in the base window
    internal static class ExtraSlotsDockGeometry
    {
        internal const float GapReduction = 10f;
        internal const float Gap = 30f;
        internal const float MaximumGap = 246f;
        internal const float JoinedTolerance = 2f;
        internal const float Padding = 10f;
        internal const float MirrorHeight = 52f;
        internal const float MirrorSpacing = 8f;

        /// <summary>
        /// Shrinks a previous gap by 10 and keeps it within 30 to 246. For example, 60 gives 50 and
        /// 35 gives 30; NaN or infinity falls back to Gap.
        /// </summary>
        internal static float NarrowGap(float previous)
        {
            if (float.IsNaN(previous) || float.IsInfinity(previous)) return Gap;
            return Mathf.Clamp(previous - GapReduction, Gap, MaximumGap);
        }

        /// <summary>
        /// Adds 12 to the text width, rounds up, subtracts 10 and clamps. For example, 100.3
        /// becomes ceil(112.3) = 113, minus 10 gives 103.
        /// </summary>
        internal static float RequiredGap(float textWidth)
        {
            return Mathf.Clamp(Mathf.Ceil(textWidth + 12f) - GapReduction, Gap, MaximumGap);
        }

        // Snap the equipment panel beside the vanilla inventory panel with the given gap
        internal static bool TrySnap(Rect inventory, Rect equipment, out Vector2 delta, float gapWidth = Gap)
        {
            return TrySnapRange(inventory, equipment, out delta, gapWidth, false);
        }

        internal static bool TryKeepJoined(Rect inventory, Rect equipment, out Vector2 delta, float gapWidth = Gap)
        {
            return TrySnapRange(inventory, equipment, out delta, gapWidth, true);
        }

        /// <summary>
        /// With joined false, accepts panels nearly touching, within gapWidth of zero gap. With
        /// joined true, accepts gaps within half of gapWidth of gapWidth itself. Either way the
        /// delta moves equipment so its xMin lands at inventory.xMax + gapWidth and its yMax
        /// matches. For example, xMax 400, xMin 420 and gapWidth 30 unjoined gives |20| ≤ 30, so
        /// delta.x = 10.
        /// </summary>
        private static bool TrySnapRange(Rect inventory, Rect equipment, out Vector2 delta, float gapWidth, bool joined)
        {
            delta = Vector2.zero;
            float gap = equipment.xMin - inventory.xMax;
            float tolerance = joined ? gapWidth * 0.5f : gapWidth;
            float target = joined ? gapWidth : 0f;
            // Empty rects or a non-finite or non-positive gap return false with a zero delta.
            if (inventory.width <= 0f || inventory.height <= 0f
                || equipment.width <= 0f || equipment.height <= 0f || gapWidth <= 0f || float.IsNaN(gapWidth) || float.IsInfinity(gapWidth)
                || Mathf.Abs(gap - target) > tolerance || Mathf.Abs(equipment.yMax - inventory.yMax) > tolerance)
                return false;
            delta = new Vector2(inventory.xMax + gapWidth - equipment.xMin, inventory.yMax - equipment.yMax);
            return true;
        }

        // Check whether a rect already uses the narrow gap
        internal static bool IsJoined(Rect inventory, Rect equipment, float gapWidth = Gap)
        {
            // Uses the fixed 2-unit tolerance, not the half-gap tolerance of TryKeepJoined.
            return Mathf.Abs(equipment.xMin - inventory.xMax - gapWidth) <= JoinedTolerance
                && Mathf.Abs(equipment.yMax - inventory.yMax) <= JoinedTolerance;
        }

        /// <summary>
        /// Spans from the inventory's left edge to the equipment's right edge, with the inventory's
        /// vertical extent only.
        /// </summary>
        internal static Rect Combined(Rect inventory, Rect equipment)
        {
            return Rect.MinMaxRect(
                inventory.xMin,
                inventory.yMin,
                equipment.xMax,
                inventory.yMax);
        }

        internal static bool AllowsSideFlag(
            Rect joined,
            Rect flag,
            float overlap)
        {
            if (joined.width <= 0f || joined.height <= 0f || flag.width <= 0f
                || flag.height <= 0f)
                return false;
            // Caps overlap at half the flag's smaller side minus 1, and never below zero. For a
            // 20×30 flag the cap is 9.
            overlap = Mathf.Clamp(
                overlap,
                0f,
                Mathf.Max(0f, Mathf.Min(flag.width, flag.height) * 0.5f - 1f));
            const float slack = 0.5f;
            // The flag must remain on the outside of the joined panel.
            return flag.center.x > joined.xMax
                && flag.xMin >= joined.xMax - overlap - slack
                && flag.xMin <= joined.xMax + slack
                && flag.yMin >= joined.yMin - slack
                && flag.yMax <= joined.yMax + slack;
        }

        /// <summary>
        /// The strip between the two panels, inset vertically by Padding on both ends.
        /// </summary>
        internal static Rect Bridge(Rect inventory, Rect equipment)
        {
            return Rect.MinMaxRect(
                inventory.xMax,
                inventory.yMin + Padding,
                equipment.xMin,
                inventory.yMax - Padding);
        }

        internal static Rect Separate(Rect inventory, Rect equipment, bool extended)
        {
            // Keeps equipment.yMax and sets the height to the inventory height, plus Gap unless
            // extended. For example, inventory height 500 unextended gives 530.
            equipment.yMin = equipment.yMax - inventory.height - (extended ? 0f : Gap);
            return equipment;
        }

        /// <summary>
        /// Places MirrorHeight slots from lane.yMax downward, stepping by height plus
        /// MirrorSpacing. For example, a 0–200 lane with no obstacles yields slots at 148, 88 and
        /// 28, then stops at cursor 20.
        /// </summary>
        internal static void BridgeSlots(Rect lane, List<Rect> obstacles, List<Rect> result)
        {
            result.Clear();
            float cursor = lane.yMax;
            while (cursor - MirrorHeight >= lane.yMin)
            {
                Rect candidate = new Rect(
                    lane.xMin,
                    cursor - MirrorHeight,
                    lane.width,
                    MirrorHeight);
                float limit = cursor;
                foreach (Rect obstacle in obstacles)
                    if (StatModuleDockLayout.Intersects(
                        candidate,
                        obstacle,
                        StatModuleDockStyle.Separation))
                        limit = Mathf.Min(
                            limit,
                            obstacle.yMin - StatModuleDockStyle.Separation);
                // On a hit, the cursor jumps below the lowest intersecting obstacle minus
                // separation and retries there, so no slot is added for the blocked position.
                if (limit < cursor)
                {
                    cursor = limit;
                    continue;
                }
                result.Add(candidate);
                cursor -= MirrorHeight + MirrorSpacing;
            }
        }
    }
    /// <summary>
    /// A stack of timing frames whose Ticket stores the stack depth, the epoch and a serial number.
    /// </summary>
    internal sealed class InventoryUiTimingState
    {
        private readonly List<Frame> _frames = new List<Frame>();
        private readonly Dictionary<string, Metric> _metrics = new Dictionary<string, Metric>();
        /// <summary>
        /// The epoch rises on each Reset, which invalidates older tickets. The serial is never
        /// reset, so it separates tickets that reuse the same depth.
        /// </summary>
        private int _epoch, _serial;
        internal int Epoch { get { return _epoch; } }
        internal IReadOnlyDictionary<string, Metric> Metrics { get { return _metrics; } }
        internal void Reset()
        {
            _epoch++;_frames.Clear();_metrics.Clear();
        }
        internal Ticket Begin(string stage, long timestamp)
        {
            var ticket=new Ticket(_epoch,_frames.Count,++_serial);_frames.Add(new Frame{Stage=stage,Started=timestamp,Serial=ticket.Serial});
            return ticket;
        }
        internal bool End(Ticket ticket, long timestamp)
        {
            // Only the innermost open frame of the current epoch can be ended. Stale or
            // out-of-order tickets return false and leave the stack untouched.
            if(ticket.Epoch!=_epoch||ticket.Depth!=_frames.Count-1||ticket.Depth<0||_frames[ticket.Depth].Serial!=ticket.Serial)return false;
            var frame=_frames[ticket.Depth];_frames.RemoveAt(ticket.Depth);var elapsed=Math.Max(0L,timestamp-frame.Started);
            // Frame is a struct, so the updated parent is written back into the list.
            if(_frames.Count>0){var parentIndex=_frames.Count-1;var parent=_frames[parentIndex];parent.Children+=elapsed;_frames[parentIndex]=parent;}
            Metric metric;if(!_metrics.TryGetValue(frame.Stage,out metric))_metrics.Add(frame.Stage,metric=new Metric());
            // For example, a 10-tick stage holding a 4-tick child records work 10 and self 6. A
            // negative elapsed time or self time is clamped to zero.
            metric.WorkTicks+=elapsed;metric.SelfTicks+=Math.Max(0L,elapsed-frame.Children);metric.PeakTicks=Math.Max(metric.PeakTicks,elapsed);metric.Calls++;
            return true;
        }
        internal readonly struct Ticket{internal readonly int Epoch,Depth,Serial;internal Ticket(int epoch,int depth,int serial){Epoch=epoch;Depth=depth;Serial=serial;}}
        private struct Frame{internal string Stage;internal long Started,Children;internal int Serial;}
        /// <summary>
        /// A class, so updates through the dictionary lookup persist.
        /// </summary>
        internal sealed class Metric{internal long WorkTicks,SelfTicks,PeakTicks;internal int Calls;}
    }
    internal static class InventoryUiPreparation
    {
        private static readonly InventoryUiTimingState Timing=new InventoryUiTimingState();
        private static readonly HashSet<string> Reports=new HashSet<string>();
        private static readonly List<string> PendingReports=new List<string>();
        /// <summary>
        /// A _layoutFrame of -1 makes the next PrepareLayout rebuild regardless of the frame.
        /// </summary>
        private static int _layoutFrame=-1,_layoutRoot,_sequence,_layoutPasses,_created,_reused;
        private static bool _timing;
        private static long _openedAt;
        private static InventoryUiTimingState.Ticket _showTicket;
        private static InventoryGui _reportOwner;
        private static Coroutine _reportRoutine;
        internal static void BeginOpen()
        {
            // Reset bumps the epoch, so a report coroutine that escaped StopReporter still bails
            // out. The owner is kept only while timing.
            StopReporter();Timing.Reset();Reports.Clear();PendingReports.Clear();_layoutFrame=-1;_timing=ModConfig.LogInventoryOpenTiming?.Value??false;_reportOwner=_timing?InventoryGui.instance:null;
            // Report elapsedMs is measured from _openedAt, which the show ticket also starts at.
            if(!_timing)return;_sequence++;_created=_reused=_layoutPasses=0;_openedAt=System.Diagnostics.Stopwatch.GetTimestamp();_showTicket=Timing.Begin("ShowUntilVipPostfix",_openedAt);
        }
        internal static void EndShow(){if(_timing)Timing.End(_showTicket,System.Diagnostics.Stopwatch.GetTimestamp());}
        internal static Measurement Measure(string stage)=>new Measurement(stage);
        internal static void EndOpen(){StopReporter();PendingReports.Clear();if(_timing)LogReport("InventoryClosed",System.Diagnostics.Stopwatch.GetTimestamp());_timing=false;_reportOwner=null;}
        /// <summary>
        /// A zero root never rebuilds; otherwise a rebuild runs once per frame per root.
        /// </summary>
        internal static bool NeedsLayout(int previousFrame,int frame,int previousRoot,int root)=>root!=0&&(previousFrame!=frame||previousRoot!=root);
        internal static void PrepareLayout(RectTransform window)
        {
            // Falls back to the given window when root/Player is not found.
            if(window==null)return;var gui=InventoryGui.instance;var root=gui!=null?gui.transform.Find("root/Player") as RectTransform:null;if(root==null)root=window;
            var frame=Time.frameCount;var rootId=root.GetInstanceID();if(!NeedsLayout(_layoutFrame,frame,_layoutRoot,rootId))return;
            using(Measure("CanvasLayout")){Canvas.ForceUpdateCanvases();LayoutRebuilder.ForceRebuildLayoutImmediate(root);Canvas.ForceUpdateCanvases();}
            _layoutFrame=frame;_layoutRoot=rootId;if(_timing)_layoutPasses++;
        }
        internal static void Presentation(bool reused){if(!_timing)return;if(reused)_reused++;else _created++;}
        internal static void ReportReady(string stage)
        {
            // Each stage name is reported once per open.
            if(!_timing||!Reports.Add(stage))return;
            PendingReports.Add(stage);
            // At most one coroutine runs at a time, so stages ready in the same frame merge into
            // one report. The owner must be active to start it.
            if(_reportRoutine==null&&_reportOwner!=null&&_reportOwner.isActiveAndEnabled)_reportRoutine=_reportOwner.StartCoroutine(ReportAfterFrame(Timing.Epoch));
        }
        private static System.Collections.IEnumerator ReportAfterFrame(int epoch)
        {
            yield return new WaitForEndOfFrame();
            _reportRoutine=null;
            // Drops the report if timing stopped or another open reset the epoch.
            if(!_timing||Timing.Epoch!=epoch)yield break;
            PendingReports.Sort(StringComparer.Ordinal);var timestamp=System.Diagnostics.Stopwatch.GetTimestamp();
            if(PendingReports.Count>0)LogReport(string.Join("+",PendingReports),timestamp);
            PendingReports.Clear();
        }
        private static void StopReporter(){if(_reportRoutine!=null&&_reportOwner!=null)_reportOwner.StopCoroutine(_reportRoutine);_reportRoutine=null;}
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds with two decimals. For example, 25,000 ticks at
        /// a frequency of 10,000,000 gives "2.50".
        /// </summary>
        private static string Milliseconds(long ticks)=>(ticks*1000.0/System.Diagnostics.Stopwatch.Frequency).ToString("F2",System.Globalization.CultureInfo.InvariantCulture);
        private static void LogReport(string stage,long timestamp)
        {
            var work=new List<string>();var self=new List<string>();var peak=new List<string>();var calls=new List<string>();
            var names=new List<string>(Timing.Metrics.Keys);names.Sort(StringComparer.Ordinal);
            // Lists every stage's cumulative metrics since the last Reset, in ordinal name order.
            foreach(var name in names){var metric=Timing.Metrics[name];work.Add(name+"="+Milliseconds(metric.WorkTicks));self.Add(name+"="+Milliseconds(metric.SelfTicks));peak.Add(name+"="+Milliseconds(metric.PeakTicks));calls.Add(name+"="+metric.Calls);}
            Plugin.Log?.LogInfo("[VIT UI] open="+_sequence+" stage="+stage+" elapsedMs="+Milliseconds(timestamp-_openedAt)+" workMs={"+string.Join(", ",work)+"} layoutPasses="+_layoutPasses+" compactCreated="+_created+" compactReused="+_reused+" selfMs={"+string.Join(", ",self)+"} peakMs={"+string.Join(", ",peak)+"} calls={"+string.Join(", ",calls)+"} frame="+Time.frameCount);
        }
        internal readonly struct Measurement:IDisposable{
            private readonly bool _active;private readonly InventoryUiTimingState.Ticket _ticket;
            /// <summary>
            /// Captures _timing at creation and uses a default ticket when inactive.
            /// </summary>
            internal Measurement(string stage){_active=_timing;_ticket=_active?Timing.Begin(stage,System.Diagnostics.Stopwatch.GetTimestamp()):default(InventoryUiTimingState.Ticket);}
            /// <summary>
            /// Skips End if timing was turned off since creation, so measurements spanning EndOpen
            /// are not recorded.
            /// </summary>
            public void Dispose(){if(_active&&_timing)Timing.End(_ticket,System.Diagnostics.Stopwatch.GetTimestamp());}
        }
    }
}
