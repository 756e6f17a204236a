// Stand-in for Direct2D (SharpDX.Direct2D1), the Windows renderer that charts draw with.
// It paints nothing: the render target keeps each call, with its geometry, colour, opacity and width,
// so that the chart can show what was drawn.
using System;
using System.Collections.Generic;

namespace SharpDX.Direct2D1
{
    public enum AntialiasMode
    {
        PerPrimitive
    }

    public class Brush : IDisposable
    {
        public float Opacity { get; set; } = 1;
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(RenderTarget renderTarget, Color4 color)
        {
            Color = color;
        }

        public Color4 Color { get; }
    }

    public record FilledRectangle(RectangleF Rectangle, Color4 Color, float Opacity, Brush Brush);

    public record Line(Vector2 Start, Vector2 End, Color4 Color, float Opacity, float Width, Brush Brush);

    public class RenderTarget
    {
        public AntialiasMode AntialiasMode { get; set; }
        public List<FilledRectangle> Rectangles { get; } = new List<FilledRectangle>();
        public List<Line> Lines { get; } = new List<Line>();

        public void FillRectangle(RectangleF rect, Brush brush)
        {
            // Any brush but a SolidColorBrush throws InvalidCastException here, unlike Direct2D,
            // which fills with any brush.
            Rectangles.Add(new FilledRectangle(rect, ((SolidColorBrush)brush).Color, brush.Opacity, brush));
        }

        public void DrawLine(Vector2 point0, Vector2 point1, Brush brush, float strokeWidth)
        {
            Lines.Add(new Line(point0, point1, ((SolidColorBrush)brush).Color, brush.Opacity, strokeWidth, brush));
        }
    }
}
