/*
 * Stand-in for ATAS's ATAS.Indicators assembly, which no registry serves: ATAS is the host program
 * and is not rebuilt here. It holds only what GexProTk calls, plus the host's side that the example
 * and the tests drive: candles with their times (each added bar runs OnCalculate), a chart (a region
 * in pixels, visible prices mapped linearly to y, a fixed bar width with the last bar at the right),
 * one rendered frame handed back as the recorded lines, and dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using OFT.Rendering;
using OFT.Rendering.Context;

namespace ATAS.Indicators;

[Flags]
public enum DrawingLayouts
{
    None = 0,
    Historical = 1,
    LatestBar = 2,
    Final = 4,
}

public enum VisualMode
{
    Line,
    Hide,
}

public class ValueDataSeries
{
    public bool IsHidden { get; set; }
    public VisualMode VisualType { get; set; }
}

public class IndicatorCandle
{
    public DateTime Time { get; set; }
}

/// <summary>El gráfico que fija el anfitrión: precios visibles lineales en y, barras de ancho fijo con la última a la derecha.</summary>
public class ChartInfo
{
    private readonly Indicator _ind;
    private readonly Rectangle _region;
    private readonly decimal _bajo;
    private readonly decimal _alto;
    private readonly int _anchoBarra;

    internal ChartInfo(Indicator ind, Rectangle region, decimal bajo, decimal alto, int anchoBarra)
    {
        _ind = ind;
        _region = region;
        _bajo = bajo;
        _alto = alto;
        _anchoBarra = anchoBarra;
    }

    public int GetYByPrice(decimal price, bool isStartOfBar) => _region.Top + (int)Math.Round((_alto - price) / (_alto - _bajo) * _region.Height);

    // La barra n (la siguiente a la última) empieza en el borde derecho.
    public int GetXByBar(int bar, bool isStartOfBar) => _region.Right - (_ind.CurrentBar - bar) * _anchoBarra;
}

public abstract class Indicator : IDisposable
{
    private readonly List<IndicatorCandle> _velas = new();

    protected Indicator(bool useCandles)
    {
    }

    public List<ValueDataSeries> DataSeries { get; } = new() { new ValueDataSeries() };
    public bool DenyToChangePanel { get; set; }
    public bool EnableCustomDrawing { get; set; }
    public bool DrawAbovePrice { get; set; }
    public int CurrentBar => _velas.Count;
    public ChartInfo ChartInfo { get; private set; }
    public ChartContainer Container { get; private set; }

    public IndicatorCandle GetCandle(int bar) => _velas[bar];

    protected void SubscribeToDrawingEvents(DrawingLayouts layouts)
    {
    }

    // No hay ventana que repintar: el anfitrión pinta cuando llama a Renderizar.
    public void RedrawChart()
    {
    }

    protected abstract void OnCalculate(int bar, decimal value);

    protected virtual void OnRender(RenderContext context, DrawingLayouts layout)
    {
    }

    protected virtual void OnDispose()
    {
    }

    // ----- lado del anfitrión -----

    public void AgregarVela(DateTime utc)
    {
        _velas.Add(new IndicatorCandle { Time = utc });
        OnCalculate(_velas.Count - 1, 0m);
    }

    public void FijarGrafico(Rectangle region, decimal bajo, decimal alto, int anchoBarra)
    {
        Container = new ChartContainer { Region = region };
        ChartInfo = new ChartInfo(this, region, bajo, alto, anchoBarra);
    }

    public List<string> Renderizar()
    {
        var g = new RenderContext();
        if (EnableCustomDrawing)
            OnRender(g, DrawingLayouts.Final);
        return g.Lineas;
    }

    public void Dispose() => OnDispose();
}
