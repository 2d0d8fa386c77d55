/*
 * Does ATAS's part for GexProTk and nothing more: creates the indicator, applies each Name=Value
 * argument to the public property of that name as the settings panel does, builds a chart of
 * one-minute candles for the last two hours on a 1200×600 region (running OnCalculate over the bars),
 * then renders a frame every 2 s and prints what was drawn.
 *
 *   TALNEVAN_API=http://127.0.0.1:5080 dotnet run --project example -- Email=… Password=… Simbolo=/ES Expiry=zero [--precios LOW:HIGH] [--rondas N]
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using Cydeto.GexProTk;

var ind = new GexProTk();
// el rango de precios por defecto cabe en los datos de stubs/FeedServer/sample.json
decimal bajo = 5940, alto = 6060;
var rondas = 5;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--precios" && i + 1 < args.Length)
    {
        var p = args[++i].Split(':');
        bajo = decimal.Parse(p[0], CultureInfo.InvariantCulture);
        alto = decimal.Parse(p[1], CultureInfo.InvariantCulture);
    }
    else if (args[i] == "--rondas" && i + 1 < args.Length)
        rondas = int.Parse(args[++i]);
    else if (args[i].Split('=', 2) is [var nombre, var valor] && typeof(GexProTk).GetProperty(nombre) is { CanWrite: true } ajuste)
        ajuste.SetValue(ind, ajuste.PropertyType == typeof(Color) ? ColorTranslator.FromHtml(valor) : Convert.ChangeType(valor, ajuste.PropertyType, CultureInfo.InvariantCulture));
    else
        Console.WriteLine("ningún ajuste se llama así: " + args[i]);
}

var ahora = DateTime.UtcNow;
var ultima = new DateTime(ahora.Ticks - ahora.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
for (var i = 119; i >= 0; i--)
    ind.AgregarVela(ultima.AddMinutes(-i));
ind.FijarGrafico(new Rectangle(0, 0, 1200, 600), bajo, alto, 10);

for (var r = 1; r <= rondas; r++)
{
    Thread.Sleep(2000);
    Console.WriteLine($"--- ronda {r} ---");
    foreach (var l in ind.Renderizar())
        Console.WriteLine(l);
}
ind.Dispose();
