/*
 * Provides a viewport restriction that pins the plot's visible X span, Y span or both to fixed
 * ranges. DisplayRange carries a start and end. Apply overwrites the matching part of the
 * requested rectangle and leaves any axis whose range is null as requested. The Changed event
 * stores its handlers with a lock-free compare-and-swap loop.
 */
using System;
using System.Collections.Generic;

using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;
using Microsoft.Research.DynamicDataDisplay.Charts;
using System.Windows;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    /// <summary>
    /// Start and End are data coordinates; End must not be below Start, because their difference
    /// becomes a Rect width or height, and Rect throws on a negative size.
    /// </summary>
    public class DisplayRange
    {
        public DisplayRange(double start, double end)
        {
            Start = start;
            End = end;
        }

        public double Start { get; set; }
        public double End { get; set; }
    }

    public class ViewportAxesRangeRestriction : IViewportRestriction
    {
        public DisplayRange XRange = null;
        public DisplayRange YRange = null;

        /// <summary>
        /// Example: with XRange (-30, 10), X becomes -30 and Width 40 whatever the user panned or
        /// zoomed to; oldVisible and viewport are not consulted.
        /// </summary>
        public Rect Apply(Rect oldVisible, Rect newVisible, Viewport2D viewport)
        {
            if (XRange != null)
            {
                newVisible.X = XRange.Start;
                newVisible.Width = XRange.End - XRange.Start;
            }

            if (YRange != null)
            {
                newVisible.Y = YRange.Start;
                newVisible.Height = YRange.End - YRange.Start;
            }

            return newVisible;
        }

        private EventHandler cm = null;
        public event EventHandler Changed
        {
            add
            {
                EventHandler old;
                EventHandler final;
                // Reads the current delegate, builds the combined one and swaps it in only if no
                // other thread replaced cm meanwhile; otherwise it retries with the newer value.
                do
                {
                    old = cm;
                    final = (EventHandler)Delegate.Combine(old, value);
                }
                while ((object)old != (object)System.Threading.Interlocked.CompareExchange(ref cm, final, old));
            }
            remove
            {
                EventHandler old;
                EventHandler final;
                // Same retry loop as add, using Delegate.Remove instead of Combine.
                do
                {
                    old = cm;
                    final = (EventHandler)Delegate.Remove(old, value);
                }
                while ((object)old != (object)System.Threading.Interlocked.CompareExchange(ref cm, final, old));
            }
        }
    }
}
