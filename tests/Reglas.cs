/*
 * The rules the drawing rests on: the source settings, price formatting and strike step, label
 * stacking and the time-to-x mapping.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;
using Xunit;

namespace Cydeto.GexProTk.Tests;

[Collection("GexPro")]
public class Reglas
{
    [Fact]
    public void LosAjustesDeFuenteSeNormalizan()
    {
        using var ind = new GexProTk();
        // A symbol is trimmed, upper-cased and given a leading slash. One it does not accept, such
        // as /CL, or null falls back to /ES.
        ind.Simbolo = " mnq";
        Assert.Equal("/MNQ", ind.Simbolo);
        ind.Simbolo = "/CL";
        Assert.Equal("/ES", ind.Simbolo);
        ind.Simbolo = null;
        Assert.Equal("/ES", ind.Simbolo);
        // Expiry is trimmed and lower-cased, and an unknown value or null falls back to zero.
        ind.Expiry = " Full ";
        Assert.Equal("full", ind.Expiry);
        ind.Expiry = "two";
        Assert.Equal("zero", ind.Expiry);
        ind.Expiry = null;
        Assert.Equal("zero", ind.Expiry);
        // HistDias is clamped to the range 1 to 7.
        ind.HistDias = 0;
        Assert.Equal(1, ind.HistDias);
        ind.HistDias = 9;
        Assert.Equal(7, ind.HistDias);
    }

    [Fact]
    public void FmtEscribePreciosConPuntoYHallaElPasoMasRepetido()
    {
        var antes = CultureInfo.CurrentCulture;
        // es-ES writes decimals with a comma, so this shows that Precio writes a point whatever
        // the current culture. The finally restores the culture so later tests don't run under it.
        CultureInfo.CurrentCulture = new CultureInfo("es-ES");
        try
        {
            Assert.Equal("1234.57", Fmt.Precio(1234.567));
            Assert.Equal("6000", Fmt.Precio(6000));
            Assert.Equal("—", Fmt.Precio(double.NaN));
        }
        finally { CultureInfo.CurrentCulture = antes; }

        // The differences are 5, 5 and 10, so 5 is the most frequent step.
        Assert.Equal(5, Fmt.Paso(new[] { 100.0, 105, 110, 120 }));
        // empate: gana la primera diferencia que llega a la cuenta mayor
        Assert.Equal(5, Fmt.Paso(new[] { 0.0, 5, 15, 20, 30 }));
        // A descending pair, a single value and null all give 1.
        Assert.Equal(1, Fmt.Paso(new[] { 110.0, 105 }));
        Assert.Equal(1, Fmt.Paso(new[] { 100.0 }));
        Assert.Equal(1, Fmt.Paso(null));
    }

    [Fact]
    public void LasEtiquetasNoSeSolapanNiSalenDelMargenYSoloLasMovidasLlevanGuia()
    {
        var g = new RenderContext();
        var et = new Etiquetas();
        // Z at 700 lies beyond bottom plus one row, 614, and is dropped.
        foreach (var (y, t) in new[] { (5, "A"), (6, "B"), (300, "C"), (598, "D"), (599, "E"), (700, "Z") })
            et.Add(y, t, Color.Red);
        // con 8 pt la fila mide 14 px
        et.Pintar(g, new RenderFont("Arial", 8f), 1000, 0, 600);

        var textos = Grafico.Textos(g.Lineas).ToList();
        Assert.Equal(new[] { "A", "B", "C", "D", "E" }, textos.Select(t => t.Texto));
        // Text is drawn half its 12 px height above the row's centre, so adding 6 recovers the
        // centre.
        var centros = textos.Select(t => t.Y + 6).ToArray();
        // Stacking gives A 7 and B 21, and C keeps 300. E would be at 612, spilling 19 px past
        // 593, so E moves to 593 and pushes D up to 579.
        Assert.Equal(new[] { 7, 21, 300, 579, 593 }, centros);
        // Each 14 px box starts 7 px above its centre, so A's box starts at 0 and E's ends at 600.
        foreach (var (n, _) in Grafico.Llamadas(g.Lineas, "FillRectangle"))
            Assert.True(n[1] >= 0 && n[1] + n[3] <= 600);
        // A se movió 2 px y C nada: sin guía
        var guias = Grafico.Llamadas(g.Lineas, "DrawLine").Select(l => (l.N[1], l.N[3]));
        // Each guide runs from the label's new y to its true y: B from 21 to 6, D from 579 to 598
        // and E from 593 to 599.
        Assert.Equal(new[] { (21, 6), (579, 598), (593, 599) }, guias);
    }

    [Fact]
    public void XPorTiempoInterpolaDentroDeLaBarra()
    {
        using var ind = new GexProTk();
        var t0 = new DateTime(2026, 12, 16, 15, 0, 0, DateTimeKind.Utc);
        DateTime Vela(int i) => ind.GetCandle(i).Time;
        // With no candles the result is half of int.MinValue.
        Assert.Equal(int.MinValue >> 1, Tiempo.XPorTiempo(ind, Vela, t0));

        // 10 barras de 20 px que acaban en x = 300: la 0 empieza en 100 y la 1 en 120
        foreach (var i in Enumerable.Range(0, 10))
            ind.AgregarVela(t0.AddMinutes(i));
        // Bar b starts at x = 300 − (10 − b) × 20.
        ind.FijarGrafico(new Rectangle(0, 0, 300, 600), 0, 100, 20);
        Assert.Equal(105, Tiempo.XPorTiempo(ind, Vela, t0.AddSeconds(15)));
        // Before the first bar, the result is bar 0's x, 100, minus 100000.
        Assert.Equal(100 - 100000, Tiempo.XPorTiempo(ind, Vela, t0.AddSeconds(-1)));
        // la última barra dura lo que la anterior
        Assert.Equal(290, Tiempo.XPorTiempo(ind, Vela, t0.AddMinutes(9.5)));
        // Bar 9 runs from x 280 to 300 and lasts 60 s like bar 8, so 9.5 minutes gives 290 above.
        // At 30 minutes the instant lies past the bar's end, the fraction clamps to 1 and x is
        // 300.
        Assert.Equal(300, Tiempo.XPorTiempo(ind, Vela, t0.AddMinutes(30)));
    }
}
