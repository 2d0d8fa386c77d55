/*
 * The stand-in service for the whole collection: its data written here, started on a free 127.0.0.1
 * port, and TALNEVAN_API pointing at it before TalnevanFeed is first touched. Each test has its own
 * channel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

namespace Cydeto.GexProTk.Tests;

/// <summary>
/// Tests marked with the "GexPro" collection share a single Servicio instance, so the server starts
/// once for all of them.
/// </summary>
[CollectionDefinition("GexPro")]
public class ColeccionGexPro : ICollectionFixture<Servicio>
{
}

public sealed class Servicio : IDisposable
{
    public const string Clave = "gamma2026";
    public readonly string Url;
    /// <summary>Las muestras de historia de hoy (T y T+1 min) y la de ayer (T − 1 día), en UTC.</summary>
    public readonly DateTime T;
    private readonly Process _proceso;

    public Servicio()
    {
        var inicio = DateTime.UtcNow;
        var t = inicio.AddMinutes(-10);
        // Drops sub-minute ticks, so 14:23:47.5 becomes 14:23:00, ten minutes or more before
        // start.
        T = new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
        DateTime Ny(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(utc, Tiempo.Ny).Date;
        // If T and T+1 min fall on different New York dates, T moves back two minutes so both
        // samples land on one date.
        if (Ny(T) != Ny(T.AddMinutes(1)))
            T = T.AddMinutes(-2);

        var snapshots = new JsonArray();
        void Instantanea(string ticker, string expiry, DateTime utc, JsonObject d)
        {
            // Timestamps are seconds relative to start, so past samples are negative: T is about
            // −600 to −780, yesterday about −86,400 lower.
            d["timestamp"] = (utc - inicio).TotalSeconds;
            snapshots.Add(new JsonObject { ["ticker"] = ticker, ["expiry"] = expiry, ["data"] = d });
        }
        Instantanea("NQ_NDX", "one", inicio.AddSeconds(-30), new() { ["spot"] = 21012.5, ["zero_gamma"] = 20990, ["major_positive"] = 21100, ["major_negative"] = 20900 });
        // Zero gamma stays at 6010 yesterday and at T, then jumps to 6300 one minute later.
        foreach (var (utc, zero) in new[] { (T.AddDays(-1), 6010), (T, 6010), (T.AddMinutes(1), 6300) })
            Instantanea("ES_SPX", "zero", utc, new() { ["zero_gamma"] = zero, ["dominant_1"] = 6000, ["dominant_2"] = 6020 });
        var netos = new[] { 0.5, -0.8, 1.2, -2, 0.3, 1.5, -1, 4, 0.9, -0.4, 0.2 };
        // Eleven rows with strikes 20950 to 21050 in steps of 10; i=3 gives [20980, −2e6, [−1.8e6,
        // −1.6e6, −1e6]].
        var perfil = new JsonArray(netos.Select((n, i) => (JsonNode)new JsonArray(20950 + 10 * i, n * 1e6, new JsonArray(n * 0.9e6, n * 0.8e6, n * 0.5e6))).ToArray());
        Instantanea("NQ_NDX", "full", inicio.AddSeconds(-30), new() { ["spot"] = 21003, ["major_positive"] = 21020, ["major_negative"] = 20980, ["dominant_1"] = 21020, ["dominant_2"] = 20980, ["gex_profile"] = perfil });
        Instantanea("ES_SPX", "one", inicio.AddSeconds(-60), new() { ["spot"] = 6000, ["zero_gamma"] = 5995, ["major_positive"] = 6025, ["major_negative"] = 5975 });
        // parciales cada 2 s durante 20 min: sólo spot y zero gamma
        for (var k = 1; k <= 600; k++)
            Instantanea("ES_SPX", "one", inicio.AddSeconds(2 * k), new() { ["spot"] = 6000 + k * 0.25, ["zero_gamma"] = 5995 + k % 4 });
        // Full ES_SPX snapshot carries only spot and zero gamma, unlike the full NQ_NDX one with
        // its profile.
        Instantanea("ES_SPX", "full", inicio.AddSeconds(-30), new() { ["spot"] = 5990.25, ["zero_gamma"] = 5980 });
        Instantanea("NQ_NDX", "zero", inicio.AddSeconds(-30), new() { ["spot"] = 21020.75, ["zero_gamma"] = 21000 });
        var datos = new JsonObject
        {
            ["users"] = new JsonArray(
                new JsonObject { ["email"] = "ana@ejemplo.com", ["password"] = Clave },
                new JsonObject { ["email"] = "eva@ejemplo.com", ["password"] = Clave },
                new JsonObject { ["email"] = "luis@ejemplo.com", ["password"] = Clave, ["active"] = false }),
            ["snapshots"] = snapshots,
        };
        var archivo = Path.GetTempFileName();
        File.WriteAllText(archivo, datos.ToJsonString());

        // Binding port 0 lets the OS pick a free loopback port, which is released at once so the
        // server can take it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Environment.SetEnvironmentVariable("TALNEVAN_API", Url);
        // Runs FeedServer.dll from the test output folder with the data file path and the chosen
        // URL.
        _proceso = Process.Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "FeedServer.dll"), archivo, "--urls", Url });
        using var http = new HttpClient();
        // Polls every 100 ms; any HTTP response ends the wait, while connection errors are
        // swallowed only during the first 30 s, after which the exception escapes and the fixture
        // fails to build.
        for (var reloj = Stopwatch.StartNew(); ; Thread.Sleep(100))
            try
            {
                http.GetAsync(Url).Wait();
                break;
            }
            catch when (reloj.Elapsed < TimeSpan.FromSeconds(30)) { }
    }

    /// <summary>
    /// Kills the whole process tree, not just the dotnet host.
    /// </summary>
    public void Dispose() => _proceso.Kill(true);
}
