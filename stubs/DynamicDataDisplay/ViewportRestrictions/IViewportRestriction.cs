// Stand-in for DynamicDataDisplay's IViewportRestriction, which the views implement to bound a viewport.
using System;
using System.Windows;

namespace Microsoft.Research.DynamicDataDisplay.ViewportRestrictions
{
    /// <summary>
    /// A restriction of the visible rectangle of a viewport.
    /// </summary>
    public interface IViewportRestriction
    {
        Rect Apply(Rect oldVisible, Rect newVisible, Viewport2D viewport);

        event EventHandler Changed;
    }
}
