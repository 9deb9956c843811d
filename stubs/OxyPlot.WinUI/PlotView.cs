// Compile-only stand-in for the H.OxyPlot.WinUI package (not served here), used when the
// self-serve window (part 005) is compiled off Windows; on Windows the project takes the real
// package. It has the members the window's code calls; nothing of it runs here.
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace OxyPlot
{
    /// <summary>A control that shows a plot model on a canvas.</summary>
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null));

        public PlotModel? Model
        {
            get => (PlotModel?)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public IPlotController? Controller { get; set; }

        protected Canvas Canvas { get; } = new Canvas();

        protected virtual IRenderContext CreateRenderContext() => new CanvasRenderContext(Canvas);
    }

    /// <summary>Renders on a canvas.</summary>
    public class CanvasRenderContext : ClippingRenderContext
    {
        public CanvasRenderContext(Canvas canvas) => Canvas = canvas;

        protected Canvas Canvas { get; }

        public override void DrawEllipse(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode) =>
            throw new PlatformNotSupportedException();

        public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode,
                                      double[] dashArray, LineJoin lineJoin) =>
            throw new PlatformNotSupportedException();

        public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness,
                                         EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin) =>
            throw new PlatformNotSupportedException();

        public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight,
                                      double rotation, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment, OxySize? maxSize) =>
            throw new PlatformNotSupportedException();

        public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight) =>
            throw new PlatformNotSupportedException();

        protected override void SetClip(OxyRect clippingRectangle) => throw new PlatformNotSupportedException();

        protected override void ResetClip() => throw new PlatformNotSupportedException();
    }
}
