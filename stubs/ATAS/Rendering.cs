/*
 * Stand-in for ATAS's OFT.Rendering assembly, which no registry serves: the renderer is not rebuilt
 * here. RenderContext draws nothing; it records each call as one readable line (the call, its text,
 * its coordinates, its colour as #AARRGGBB) and measures text from the font size and the text's length.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using OFT.Rendering.Tools;

namespace OFT.Rendering
{
    public class ChartContainer
    {
        public Rectangle Region { get; set; }
    }
}

namespace OFT.Rendering.Tools
{
    public class RenderFont
    {
        public RenderFont(string name, float size, FontStyle style = FontStyle.Regular)
        {
            Name = name;
            Size = size;
            Style = style;
        }

        public string Name { get; }
        public float Size { get; }
        public FontStyle Style { get; }

        public override string ToString() => FormattableString.Invariant($"{Name} {Size} {Style}");
    }

    public class RenderPen
    {
        public RenderPen(Color color, float width)
        {
            Color = color;
            Width = width;
        }

        public Color Color { get; }
        public float Width { get; }
        public DashStyle DashStyle { get; set; }
        public float[] DashPattern { get; set; }

        public override string ToString() => FormattableString.Invariant($"#{Color.ToArgb():X8} {Width} {DashStyle}") + (DashPattern == null ? "" : " " + string.Join(",", DashPattern));
    }
}

namespace OFT.Rendering.Context
{
    public class RenderContext
    {
        public List<string> Lineas { get; } = new();

        /// <summary>
        /// Unlike the real renderer, which measures the font's glyphs, this gives 0.6 × size per
        /// character for width and 1.5 × size for height, both rounded up: 8 pt yields a height of
        /// 12 and a width of 10 px for "Hg".
        /// </summary>
        public Size MeasureString(string text, RenderFont font) => new((int)Math.Ceiling(text.Length * font.Size * 0.6f), (int)Math.Ceiling(font.Size * 1.5f));

        public void DrawString(string text, RenderFont font, Color color, int x, int y) => Lineas.Add($"DrawString \"{text}\" {x},{y} {Color(color)} {font}");

        public void DrawLine(RenderPen pen, int x1, int y1, int x2, int y2) => Lineas.Add($"DrawLine {x1},{y1} {x2},{y2} {pen}");

        public void FillRectangle(Color color, Rectangle r) => Lineas.Add($"FillRectangle {Rect(r)} {Color(color)}");

        public void FillRectangle(Color color, Rectangle r, int radius) => Lineas.Add($"FillRectangle {Rect(r)} {Color(color)} radio {radius}");

        public void DrawRectangle(RenderPen pen, Rectangle r) => Lineas.Add($"DrawRectangle {Rect(r)} {pen}");

        public void FillEllipse(Color color, Rectangle r) => Lineas.Add($"FillEllipse {Rect(r)} {Color(color)}");

        private static string Color(Color c) => $"#{c.ToArgb():X8}";

        private static string Rect(Rectangle r) => $"{r.X},{r.Y} {r.Width}x{r.Height}";
    }
}
