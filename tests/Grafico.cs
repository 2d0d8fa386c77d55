/*
 * What the tests share: a chart as ATAS gives it to the indicator, frames polled with a bound, and
 * the recorded lines read back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ATAS.Indicators;
using Xunit;

namespace Cydeto.GexProTk.Tests;

internal static class Grafico
{
    public static readonly Rectangle Region = new(0, 0, 1200, 600);

    /// <summary>Velas de un minuto de las dos últimas horas (o las dadas), región 1200×600 y 10 px por barra.</summary>
    public static T Abrir<T>(T ind, decimal bajo, decimal alto, IEnumerable<DateTime> velas = null) where T : Indicator
    {
        var ahora = DateTime.UtcNow;
        var hasta = new DateTime(ahora.Ticks - ahora.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
        foreach (var t in velas ?? Enumerable.Range(0, 120).Select(i => hasta.AddMinutes(i - 119)))
            ind.AgregarVela(t);
        ind.FijarGrafico(Region, bajo, alto, 10);
        return ind;
    }

    /// <summary>Pinta cada 100 ms hasta que un cuadro cumpla la condición, 20 s como mucho.</summary>
    public static List<string> Esperar(Indicator ind, Func<List<string>, bool> cumple)
    {
        var reloj = Stopwatch.StartNew();
        while (true)
        {
            var cuadro = ind.Renderizar();
            if (cumple(cuadro))
                return cuadro;
            if (reloj.Elapsed > TimeSpan.FromSeconds(20))
                Assert.Fail("ningún cuadro cumplió la condición; el último:\n" + string.Join("\n", cuadro));
            Thread.Sleep(100);
        }
    }

    /// <summary>La cabecera "símbolo vencimiento  ·  spot …  ·  hora ET", o null.</summary>
    public static string Cabecera(List<string> cuadro) => Textos(cuadro).Select(t => t.Texto).FirstOrDefault(t => t.Contains("  ·  spot "));

    public static IEnumerable<(string Texto, int X, int Y, string Color)> Textos(List<string> cuadro) =>
        from l in cuadro
        let m = Regex.Match(l, "^DrawString \"(.*)\" (-?\\d+),(-?\\d+) (#\\w{8})")
        where m.Success
        select (m.Groups[1].Value, int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), m.Groups[4].Value);

    /// <summary>Las llamadas de un tipo, con sus números en orden (x, y, ancho, alto…) y su primer color.</summary>
    public static IEnumerable<(int[] N, string Color)> Llamadas(List<string> cuadro, string llamada) =>
        from l in cuadro
        where l.StartsWith(llamada + " ")
        select (Regex.Matches(l.Split('#')[0], "-?\\d+").Select(m => int.Parse(m.Value)).ToArray(), Regex.Match(l, "#\\w{8}").Value);
}
