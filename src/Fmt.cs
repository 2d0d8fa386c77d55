/*
 * Formats prices with at most two decimals and a point as the separator, showing a dash for NaN,
 * and finds the most common strike step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cydeto.GexProTk;

internal static class Fmt
{
    /// <summary>Precio con los decimales justos y siempre con punto decimal.</summary>
    internal static string Precio(double v) => double.IsNaN(v) ? "—" : v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>El paso de los strikes, el que más se repite entre ellos. El perfil ajustado los trae en decenas y cientos
    /// según la distancia al spot.</summary>
    internal static double Paso(double[] k)
    {
        if (k == null || k.Length < 2) return 1;
        var cuenta = new Dictionary<long, int>();
        long mejor = 0;
        int mejorCuenta = 0;
        for (int i = 1; i < k.Length; i++)
        {
            // Differences are counted in hundredths to absorb floating-point noise; strikes 100,
            // 105, 110, 120 give 500, 500 and 1000, so the step is 5. Non-increasing steps are
            // skipped, a tie goes to the first difference to reach the top count, and if no
            // difference is positive the result is 1.
            var d = (long)Math.Round((k[i] - k[i - 1]) * 100);
            if (d <= 0) continue;
            cuenta.TryGetValue(d, out var c);
            cuenta[d] = ++c;
            if (c > mejorCuenta) { mejorCuenta = c; mejor = d; }
        }
        return mejor <= 0 ? 1 : mejor / 100.0;
    }
}
