/*
 * Gives the OxyPlot view a render context whose clip keeps only the plot area's left edge, letting
 * drawing spill past its other edges.
 */
using Microsoft.UI.Xaml.Controls;
using OxyPlot;

namespace GlobalProtectAutonomousDEMSelfServe.Views;

public sealed class ChartPlotView : PlotView
{
    protected override IRenderContext CreateRenderContext()
    {
        return new ChartRenderContext(Canvas);
    }
}

public sealed class ChartRenderContext : CanvasRenderContext
{

    private const double LargeSize = 10000;

    public ChartRenderContext(Canvas canvas) : base(canvas)
    {
    }

    protected override void SetClip(OxyRect clippingRectangle)
    {
        // Only the left edge survives: a clip of (50, 40, 300, 200) becomes (50, -5.5, 10000,
        // 10000).
        base.SetClip(new OxyRect(clippingRectangle.Left, -5.5, LargeSize,
            LargeSize));
    }
}
