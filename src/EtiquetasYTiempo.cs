/*
 * Stacks price labels on the right edge without overlap, with a leader line to any label moved off
 * its true y, and maps a UTC instant to an x inside its bar. Etiquetas collects entries through
 * Add and places them all in one Pintar call; Tiempo resolves the New York zone once and
 * binary-searches ascending bar times.
 */
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Cydeto.GexProTk;

/// <summary>Carriles de etiquetas del eje derecho: colocación vertical sin solapes.</summary>
internal sealed class Etiquetas
{
    private readonly List<(int y, string t, Color c)> _l = new();
    public void Add(int y, string t, Color c) => _l.Add((y, t, c));
    public void Pintar(RenderContext g, RenderFont f, int xDer, int top, int bottom)
    {
        if (_l.Count == 0) return;
        int h = g.MeasureString("Hg", f).Height + 2;
        var e = _l.Where(e => e.y >= top - h && e.y <= bottom + h).OrderBy(e => e.y).ToList();
        int n = e.Count; if (n == 0) return;
        var ys = new int[n];
        // Each label takes its own y or one row below the previous, starting half a row under top;
        // with h=14, top=0 and ys 3,5 this gives 7,21.
        for (int i = 0; i < n; i++) ys[i] = Math.Max(e[i].y, i > 0 ? ys[i - 1] + h : top + h / 2);
        int s = ys[n - 1] - (bottom - h / 2);
        // Overflow past bottom lifts the last label, and any resulting overlap is pushed up to
        // earlier labels until a wide enough gap absorbs it.
        for (int j = n - 1; j >= 0 && s > 0; j--) { ys[j] -= s; s = j > 0 && ys[j] - ys[j - 1] < h ? h - (ys[j] - ys[j - 1]) : 0; }
        for (int i = 0; i < n; i++)
        {
            var (y, t, c) = e[i];
            var sz = g.MeasureString(t, f);
            int x = xDer - sz.Width - 6;
            // A leader line is drawn only when the label moved more than 2 pixels.
            if (Math.Abs(ys[i] - y) > 2) g.DrawLine(new RenderPen(Color.FromArgb(150, c.R, c.G, c.B), 1f), xDer + 1, ys[i], xDer + 6, y);
            g.FillRectangle(Color.FromArgb(215, GexProTk.Fondo), new Rectangle(x - 4, ys[i] - h / 2, sz.Width + 8, h), 5);
            g.DrawString(t, f, c, x, ys[i] - sz.Height / 2);
        }
    }
}

/// <summary>Zona horaria New York e interpolación temporal-fraccional para anclar eventos en mitad de barra.</summary>
internal static class Tiempo
{
    public static readonly TimeZoneInfo Ny = BuscarNy();
    private static TimeZoneInfo BuscarNy()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); } catch { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
    }
    /// <summary>Binario sobre los tiempos ASC de barra + el instante cae entre los bordes → x interpolado.</summary>
    internal static int XPorTiempo(Indicator ind, Func<int, DateTime> tiempo, DateTime utc)
    {
        int n = ind.CurrentBar;
        // Halving the minimum keeps callers' offset arithmetic from overflowing.
        if (n <= 0) return int.MinValue >> 1;
        int lo = 0, hi = n - 1, bar = -1;
        while (lo <= hi) { int m = (lo + hi) / 2; if (tiempo(m) <= utc) { bar = m; lo = m + 1; } else hi = m - 1; }
        if (bar < 0) return ind.ChartInfo.GetXByBar(0, true) - 100000;
        var t0 = tiempo(bar); int x0 = ind.ChartInfo.GetXByBar(bar, true), x1 = ind.ChartInfo.GetXByBar(bar + 1, true);
        // The last bar's end is estimated from the previous bar's length, or one minute with a
        // single bar.
        DateTime t1 = bar + 1 < n ? tiempo(bar + 1) : (bar > 0 ? t0 + (t0 - tiempo(bar - 1)) : t0.AddMinutes(1));
        double dur = (t1 - t0).TotalSeconds;
        // With a 60 s bar, an instant 15 s in, x0=100 and x1=120, this returns 105.
        double frac = dur > 0 ? Math.Max(0, Math.Min(1, (utc - t0).TotalSeconds / dur)) : 0;
        return x0 + (int)Math.Round((x1 - x0) * frac);
    }
}
