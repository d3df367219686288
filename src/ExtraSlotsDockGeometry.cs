using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    internal static class ExtraSlotsDockGeometry
    {
        internal const float GapReduction = 10f, Gap=30f, MaximumGap=246f, JoinedTolerance=2f, Padding=10f, MirrorHeight=52f, MirrorSpacing=8f;
        /// <summary>
        /// NaN or infinite input falls back to Gap. Otherwise each call narrows by 10 within
        /// 30..246, so 100 becomes 90 and 35 becomes 30.
        /// </summary>
        internal static float NarrowGap(float previous)=>float.IsNaN(previous)||float.IsInfinity(previous)?Gap:Mathf.Clamp(previous-GapReduction,Gap,MaximumGap);
        /// <summary>
        /// Adds 12 of padding before narrowing. A width of 50.3 gives ceil(62.3) - 10 = 53.
        /// </summary>
        internal static float RequiredGap(float textWidth)=>Mathf.Clamp(Mathf.Ceil(textWidth+12f)-GapReduction,Gap,MaximumGap);
        internal static bool TrySnap(Rect inventory, Rect equipment,out Vector2 delta,float gapWidth=30f)=>TrySnapRange(inventory,equipment,out delta,gapWidth,false);
        internal static bool TryKeepJoined(Rect inventory, Rect equipment, out Vector2 delta, float gapWidth=30f)=>TrySnapRange(inventory,equipment,out delta,gapWidth,true);
        static bool TrySnapRange(Rect inventory, Rect equipment, out Vector2 delta, float gapWidth, bool joined)
        {
            // Snapping accepts an edge gap of 0 plus or minus gapWidth. Keeping joined expects a
            // gap of gapWidth plus or minus half of it. With inventory.xMax 500, equipment.xMin
            // 520 and gapWidth 30, a snap gives delta.x = 10.
            delta=Vector2.zero; var gap=equipment.xMin-inventory.xMax; var tolerance=joined?gapWidth*0.5f:gapWidth; var expected=joined?gapWidth:0f;
            if(inventory.width<=0f||inventory.height<=0f||equipment.width<=0f||equipment.height<=0f||gapWidth<=0f||float.IsNaN(gapWidth)||float.IsInfinity(gapWidth)||Mathf.Abs(gap-expected)>tolerance||Mathf.Abs(equipment.yMax-inventory.yMax)>tolerance)return false;
            delta=new Vector2(inventory.xMax+gapWidth-equipment.xMin,inventory.yMax-equipment.yMax);return true;
        }
        internal static bool IsJoined(Rect inventory,Rect equipment, float gapWidth=30f)=>Mathf.Abs(equipment.xMin-inventory.xMax-gapWidth)<=JoinedTolerance&&Mathf.Abs(equipment.yMax-inventory.yMax)<=JoinedTolerance;
        internal static Rect Combined(Rect inventory,Rect equipment)=>Rect.MinMaxRect(inventory.xMin,inventory.yMin,equipment.xMax,inventory.yMax);
        internal static bool AllowsSideFlag(Rect joined,Rect flag,float overlap)
        {
            if(joined.width<=0f||joined.height<=0f||flag.width<=0f||flag.height<=0f)return false;
            // Overlap is capped at half the flag's smaller side minus 1, so a 20x40 flag allows at
            // most 9.
            overlap=Mathf.Clamp(overlap,0f,Mathf.Max(0f,Mathf.Min(flag.width,flag.height)*0.5f-1f));const float tolerance=0.5f,verticalTolerance=0.5f;
            return flag.center.x>joined.xMax&&flag.xMin>=joined.xMax-overlap-tolerance&&flag.xMin<=joined.xMax+tolerance&&flag.yMin>=joined.yMin-verticalTolerance&&flag.yMax<=joined.yMax+verticalTolerance;
        }
        internal static Rect Bridge(Rect inventory,Rect equipment)=>Rect.MinMaxRect(inventory.xMax,inventory.yMin+Padding,equipment.xMin,inventory.yMax-Padding);
        internal static Rect Separate(Rect inventory,Rect equipment,bool extended)
        {
            // Keeps yMax and sets the height to the inventory height, plus Gap unless extended. A
            // 400 inventory gives a 430 panel.
            equipment.yMin=equipment.yMax-inventory.height-(extended?0f:Gap);return equipment;
        }
        internal static void BridgeSlots(Rect lane, System.Collections.Generic.List<Rect> obstacles, System.Collections.Generic.List<Rect> result)
        {
            result.Clear(); var top=lane.yMax;
            // Fills the lane top-down with 52-high slots 8 apart. A lane from 100 to 300 with no
            // obstacles yields slots at 248, 188 and 128. An obstacle within a 3 px margin lowers
            // the top to 3 px below the obstacle and retries.
            while(top-MirrorHeight>=lane.yMin)
            {
                var bounds=new Rect(lane.xMin,top-MirrorHeight,lane.width,MirrorHeight);var limited=top;
                foreach(var obstacle in obstacles)if(StatModuleDockLayout.Intersects(bounds,obstacle,MirrorSpacing*0.375f))limited=Mathf.Min(limited,obstacle.yMin-(MirrorSpacing*0.375f));
                if(limited<top){top=limited;continue;}result.Add(bounds);top-=MirrorHeight+MirrorSpacing;
            }
        }
    }
    internal sealed class InventoryUiTimingState
    {
        private readonly List<Frame> _frames = new List<Frame>();
        private readonly Dictionary<string, Metric> _metrics = new Dictionary<string, Metric>();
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
            // Only the innermost open frame can end. The serial rejects a ticket whose frame
            // already ended and whose depth has been reused. The epoch rejects tickets from before
            // Reset. Serials from Begin start at 1, so a default ticket matches no frame.
            if(ticket.Epoch!=_epoch||ticket.Depth!=_frames.Count-1||ticket.Depth<0||_frames[ticket.Depth].Serial!=ticket.Serial)return false;
            var frame=_frames[ticket.Depth];_frames.RemoveAt(ticket.Depth);var elapsed=Math.Max(0L,timestamp-frame.Started);
            // The parent's child time is later subtracted, so SelfTicks excludes nested stages.
            if(_frames.Count>0){var parentIndex=_frames.Count-1;var parent=_frames[parentIndex];parent.Children+=elapsed;_frames[parentIndex]=parent;}
            Metric metric;if(!_metrics.TryGetValue(frame.Stage,out metric))_metrics.Add(frame.Stage,metric=new Metric());
            metric.WorkTicks+=elapsed;metric.SelfTicks+=Math.Max(0L,elapsed-frame.Children);metric.PeakTicks=Math.Max(metric.PeakTicks,elapsed);metric.Calls++;
            return true;
        }
        internal readonly struct Ticket{internal readonly int Epoch,Depth,Serial;internal Ticket(int epoch,int depth,int serial){Epoch=epoch;Depth=depth;Serial=serial;}}
        private struct Frame{internal string Stage;internal long Started,Children;internal int Serial;}
        internal sealed class Metric{internal long WorkTicks,SelfTicks,PeakTicks;internal int Calls;}
    }
    internal static class InventoryUiPreparation
    {
        private static readonly InventoryUiTimingState Timing=new InventoryUiTimingState();
        private static readonly HashSet<string> Reports=new HashSet<string>();
        private static readonly List<string> PendingReports=new List<string>();
        private static int _layoutFrame=-1,_layoutRoot,_sequence,_layoutPasses,_created,_reused;
        private static bool _timing;
        private static long _openedAt;
        private static InventoryUiTimingState.Ticket _showTicket;
        private static InventoryGui _reportOwner;
        private static Coroutine _reportRoutine;
        internal static void BeginOpen()
        {
            // Resetting the epoch makes tickets and report coroutines from an earlier open stale.
            // The owner is kept only while timing.
            StopReporter();Timing.Reset();Reports.Clear();PendingReports.Clear();_layoutFrame=-1;_timing=ModConfig.LogInventoryOpenTiming?.Value??false;_reportOwner=_timing?InventoryGui.instance:null;
            if(!_timing)return;_sequence++;_created=_reused=_layoutPasses=0;_openedAt=System.Diagnostics.Stopwatch.GetTimestamp();_showTicket=Timing.Begin("ShowUntilVipPostfix",_openedAt);
        }
        internal static void EndShow(){if(_timing)Timing.End(_showTicket,System.Diagnostics.Stopwatch.GetTimestamp());}
        internal static Measurement Measure(string stage)=>new Measurement(stage);
        internal static void EndOpen(){StopReporter();PendingReports.Clear();if(_timing)LogReport("InventoryClosed",System.Diagnostics.Stopwatch.GetTimestamp());_timing=false;_reportOwner=null;}
        /// <summary>
        /// A root id of 0 never triggers a rebuild. Otherwise layout runs at most once per frame
        /// per root.
        /// </summary>
        internal static bool NeedsLayout(int previousFrame,int frame,int previousRoot,int root)=>root!=0&&(previousFrame!=frame||previousRoot!=root);
        internal static void PrepareLayout(RectTransform window)
        {
            if(window==null)return;var gui=InventoryGui.instance;var root=gui!=null?gui.transform.Find("root/Player") as RectTransform:null;if(root==null)root=window;
            var frame=Time.frameCount;var rootId=root.GetInstanceID();if(!NeedsLayout(_layoutFrame,frame,_layoutRoot,rootId))return;
            // The first canvas update takes in pending changes before the rebuild. The second
            // applies the rebuilt sizes, so positions read afterwards are current.
            using(Measure("CanvasLayout")){Canvas.ForceUpdateCanvases();LayoutRebuilder.ForceRebuildLayoutImmediate(root);Canvas.ForceUpdateCanvases();}
            _layoutFrame=frame;_layoutRoot=rootId;if(_timing)_layoutPasses++;
        }
        internal static void Presentation(bool reused){if(!_timing)return;if(reused)_reused++;else _created++;}
        internal static void ReportReady(string stage)
        {
            if(!_timing||!Reports.Add(stage))return;
            PendingReports.Add(stage);
            // A coroutine cannot run on an inactive owner. In that case the stage stays pending
            // until a later call.
            if(_reportRoutine==null&&_reportOwner!=null&&_reportOwner.isActiveAndEnabled)_reportRoutine=_reportOwner.StartCoroutine(ReportAfterFrame(Timing.Epoch));
        }
        private static System.Collections.IEnumerator ReportAfterFrame(int epoch)
        {
            yield return new WaitForEndOfFrame();
            // Cleared before the checks so the next ReportReady can start a new routine even when
            // this one exits early.
            _reportRoutine=null;
            // The inventory was closed or reopened while waiting, so this batch is dropped.
            if(!_timing||Timing.Epoch!=epoch)yield break;
            PendingReports.Sort(StringComparer.Ordinal);var timestamp=System.Diagnostics.Stopwatch.GetTimestamp();
            if(PendingReports.Count>0)LogReport(string.Join("+",PendingReports),timestamp);
            PendingReports.Clear();
        }
        private static void StopReporter(){if(_reportRoutine!=null&&_reportOwner!=null)_reportOwner.StopCoroutine(_reportRoutine);_reportRoutine=null;}
        /// <summary>
        /// With a frequency of 10,000,000, 25,000 ticks gives "2.50". The invariant culture keeps
        /// '.' as the decimal separator.
        /// </summary>
        private static string Milliseconds(long ticks)=>(ticks*1000.0/System.Diagnostics.Stopwatch.Frequency).ToString("F2",System.Globalization.CultureInfo.InvariantCulture);
        private static void LogReport(string stage,long timestamp)
        {
            var work=new List<string>();var self=new List<string>();var peak=new List<string>();var calls=new List<string>();
            // Sorted once so all four lists give the stages in the same order.
            var names=new List<string>(Timing.Metrics.Keys);names.Sort(StringComparer.Ordinal);
            foreach(var name in names){var metric=Timing.Metrics[name];work.Add(name+"="+Milliseconds(metric.WorkTicks));self.Add(name+"="+Milliseconds(metric.SelfTicks));peak.Add(name+"="+Milliseconds(metric.PeakTicks));calls.Add(name+"="+metric.Calls);}
            Plugin.Log?.LogInfo("[VIT UI] open="+_sequence+" stage="+stage+" elapsedMs="+Milliseconds(timestamp-_openedAt)+" workMs={"+string.Join(", ",work)+"} layoutPasses="+_layoutPasses+" compactCreated="+_created+" compactReused="+_reused+" selfMs={"+string.Join(", ",self)+"} peakMs={"+string.Join(", ",peak)+"} calls={"+string.Join(", ",calls)+"} frame="+Time.frameCount);
        }
        internal readonly struct Measurement:IDisposable{
            private readonly bool _active;private readonly InventoryUiTimingState.Ticket _ticket;
            /// <summary>
            /// Timing state is captured at creation, and Dispose also needs timing still on. A
            /// measurement that outlives EndOpen records nothing.
            /// </summary>
            internal Measurement(string stage){_active=_timing;_ticket=_active?Timing.Begin(stage,System.Diagnostics.Stopwatch.GetTimestamp()):default(InventoryUiTimingState.Ticket);}
            public void Dispose(){if(_active&&_timing)Timing.End(_ticket,System.Diagnostics.Stopwatch.GetTimestamp());}
        }
    }
    internal static class SpriteLoader
    {
        internal static Sprite Load(string fileName)
        {
            string resourceName = "VanillaInventoryPlus.Resources." + fileName;
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Plugin.Log.LogError("Icon resource not found: " + resourceName);
                    return null;
                }
                byte[] data;
                using (var br = new System.IO.BinaryReader(stream))
                    data = br.ReadBytes((int)stream.Length);
                // LoadImage resizes this 2x2 texture to the image. On failure the texture is
                // destroyed and callers get null.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = fileName };
                bool loaded = UnityEngine.ImageConversion.LoadImage(texture, data, false);
                if (!loaded)
                {
                    Plugin.Log.LogError("Failed to load icon: " + fileName);
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = fileName;
                return sprite;
            }
        }
    }
    internal static class ToolbarDockTargets
    {
        internal const float SurfaceAlpha=0f;
        internal static bool VisibleSide(Rect screenRect,Vector2 screenSize)
        {
            var overlap=Mathf.Min(screenRect.xMax,screenSize.x)-Mathf.Max(screenRect.xMin,0f);
            // Needs to be fully inside vertically, but only half the width on screen. A 100-wide
            // rect at xMin -40 overlaps 60 and passes.
            return screenRect.width>0f&&screenRect.height>0f&&screenRect.yMin>=0f&&screenRect.yMax<=screenSize.y&&overlap>=screenRect.width*0.5f;
        }
        internal static bool IsReachable(Rect bounds,RectTransform window,Camera camera,bool vertical)
        {
            if(!vertical)return StatModuleDockLayout.OnScreen(bounds,window,camera);
            var a=RectTransformUtility.WorldToScreenPoint(camera,window.TransformPoint((Vector3)bounds.min));
            var b=RectTransformUtility.WorldToScreenPoint(camera,window.TransformPoint((Vector3)bounds.max));
            return VisibleSide(Rect.MinMaxRect(a.x,a.y,b.x,b.y),new Vector2(Screen.width,Screen.height));
        }
        internal static Rect VisibleBounds(Rect bounds,RectTransform window,Camera camera)
        {
            var a=RectTransformUtility.WorldToScreenPoint(camera,window.TransformPoint((Vector3)bounds.min));
            var b=RectTransformUtility.WorldToScreenPoint(camera,window.TransformPoint((Vector3)bounds.max));
            Vector2 localA,localB;
            // If either clamped corner cannot map back to window space, the unclamped bounds are
            // returned.
            if(!RectTransformUtility.ScreenPointToLocalPointInRectangle(window,new Vector2(Mathf.Clamp(a.x,0f,Screen.width),Mathf.Clamp(a.y,0f,Screen.height)),camera,out localA)||!RectTransformUtility.ScreenPointToLocalPointInRectangle(window,new Vector2(Mathf.Clamp(b.x,0f,Screen.width),Mathf.Clamp(b.y,0f,Screen.height)),camera,out localB))return bounds;
            return Rect.MinMaxRect(localA.x,localA.y,localB.x,localB.y);
        }
        internal static int Pick(List<ToolbarDockTarget> targets,Vector2 pointer,Vector2 step)
        {
            if(!WindowDockGrid.ValidStep(step))return -1;
            var best=-1;var bestDistance=float.PositiveInfinity;
            for(var i=0;i<targets.Count;i++)
            {
                if(!targets[i].Available)continue;
                var bounds=targets[i].Bounds;var nearest=pointer-new Vector2(Mathf.Clamp(pointer.x,bounds.xMin,bounds.xMax),Mathf.Clamp(pointer.y,bounds.yMin,bounds.yMax));
                // Distance from the pointer to the nearest point of the target, scaled so 1 is
                // half a grid step on each axis. With step (40,40), a pointer 15 px left of the
                // bounds scores 0.5625 and counts; at 25 px it scores 1.5625 and is skipped.
                var normalized=nearest.x*nearest.x/(step.x*step.x*0.25f)+nearest.y*nearest.y/(step.y*step.y*0.25f);
                // The small centre-distance term breaks ties when the pointer is inside several
                // targets, which all score 0. Being 100 px from a centre adds only 0.01.
                if(normalized>1f)continue;normalized+=(bounds.center-pointer).sqrMagnitude*0.000001f;if(normalized>=bestDistance)continue;
                bestDistance=normalized;best=i;
            }
            return best;
        }
    }
    internal struct ToolbarRectSnapshot
    {
        private Vector2 _min,_max,_pivot,_size;
        private Vector3 _position;
        internal ToolbarRectSnapshot(RectTransform rect)
        {_min=rect.anchorMin;_max=rect.anchorMax;_pivot=rect.pivot;_size=rect.sizeDelta;_position=rect.localPosition;}
        internal void Restore(RectTransform rect)
        {rect.anchorMin=_min;rect.anchorMax=_max;rect.pivot=_pivot;rect.sizeDelta=_size;rect.localPosition=_position;}
    }
}
