/*
 * GexProTk as the stand-in host drives it, with TalnevanFeed as the indicator joins it and the
 * stand-in service behind it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;
using Xunit;

namespace Cydeto.GexProTk.Tests;

/// <summary>
/// Reglas is in the same xUnit collection, so none of these tests run in parallel with each other.
/// That matters because TalnevanFeed keeps its channels in static state, which the last test
/// inspects.
/// </summary>
[Collection("GexPro")]
public class Indicador(Servicio servicio)
{
    private const string Ana = "ana@ejemplo.com";
    private const string Cian = "#FF3FC1B8";
    private const string Rojo = "#FFE04040";

    /// <summary>
    /// Reads the spot token from the header, such as 5990.25, or gives null while no header has
    /// been drawn, so callers can wait for the spot to appear or to change.
    /// </summary>
    private static string Spot(List<string> c) => Grafico.Cabecera(c) is { } h ? Regex.Match(h, "spot (\\S+)").Groups[1].Value : null;

    [Fact]
    public void AlAgregarloOcultaSuSerieYAvisaArribaADerechaQueFaltanLasCredenciales()
    {
        // The series is hidden right after construction, before any candle or chart exists.
        using var ind = new GexProTk { Email = "", Password = "" };
        Assert.True(ind.DataSeries[0].IsHidden);
        Assert.Equal(VisualMode.Hide, ind.DataSeries[0].VisualType);

        Grafico.Abrir(ind, 5900, 6100);
        const string aviso = "GEX Pro: pon tu correo y tu contraseña de GEX Pro en los ajustes del indicador";
        var cuadro = Grafico.Esperar(ind, c => Grafico.Textos(c).Any(t => t.Texto == aviso));
        // Single also proves the notice is the only text in that frame: no header or level labels
        // are drawn without credentials.
        var texto = Grafico.Textos(cuadro).Single();
        // Text is measured the way the recording context measures it, so the expected x puts the
        // notice's right end 8 px inside the 1200 px region, drawn from y 24.
        var ancho = new RenderContext().MeasureString(aviso, new RenderFont("Arial", 8.5f)).Width;
        Assert.Equal((1200 - 8 - ancho, 24), (texto.X, texto.Y));
    }

    [Fact]
    public void ConCorreoYClaveDibujaLosNivelesEnVivoConSusEtiquetasYLaCabecera()
    {
        // Lowercase /mnq with Expiry one is expected to show as /MNQ 1DTE in the header.
        using var ind = Grafico.Abrir(new GexProTk { Email = Ana, Password = Servicio.Clave, Simbolo = "/mnq", Expiry = "one" }, 20800, 21200);
        var cuadro = Grafico.Esperar(ind, c => Grafico.Cabecera(c) != null);
        Assert.Matches("^/MNQ 1DTE  ·  spot 21012.5  ·  \\d\\d:\\d\\d:\\d\\d ET$", Grafico.Cabecera(cuadro));
        var lineas = Grafico.Llamadas(cuadro, "DrawLine").ToList();
        foreach (var (precio, color, etiqueta) in new[] { (21100m, Cian, "Major + 21100"), (20900m, Rojo, "Major − 20900"), (20990m, "#FFF2C94C", "Zero γ 20990") })
        {
            // With prices 20800 to 21200 over 600 px, 21100 maps to y 150, 20900 to 450 and 20990
            // to 315. Each level must be a line across the whole width, from x 0 to 1200.
            var y = ind.ChartInfo.GetYByPrice(precio, false);
            Assert.Contains(lineas, l => l.Color == color && l.N.SequenceEqual(new[] { 0, y, 1200, y }));
            Assert.Contains(Grafico.Textos(cuadro), t => t.Texto == etiqueta);
        }
    }

    [Fact]
    public void UnaClaveMalaDaSuAviso()
    {
        using var ind = Grafico.Abrir(new GexProTk { Email = Ana, Password = "mala", Simbolo = "/ES", Expiry = "zero" }, 5900, 6100);
        Grafico.Esperar(ind, c => Grafico.Textos(c).Any(t => t.Texto == "GEX Pro: correo o contraseña de GEX Pro no válidos"));
    }

    [Fact]
    public void LaHistoriaMarcaCadaMinutoSinElZeroLejanoYSoloLosUltimosDias()
    {
        var t = servicio.T;
        // la barra 0 es la muestra de ayer; T cae en la barra 6 y T+1 min en la 7
        var velas = new[] { t.AddDays(-1) }.Concat(Enumerable.Range(-5, 11).Select(i => t.AddMinutes(i)));
        using var ind = Grafico.Abrir(new GexProTk { Email = Ana, Password = Servicio.Clave, Simbolo = "/ES", Expiry = "zero", HistDias = 1 }, 5900, 6400, velas);
        // History marks are told apart from other filled rectangles by their height of 2 px.
        var cuadro = Grafico.Esperar(ind, c => Grafico.Llamadas(c, "FillRectangle").Any(m => m.N[3] == 2));
        var marcas = Grafico.Llamadas(cuadro, "FillRectangle").Where(m => m.N[3] == 2).ToList();
        // A mark's top is one pixel above the price's y, so the 2 px mark straddles the level.
        // With 5900 to 6400 over 600 px, 6000 gives 479.
        int Y(decimal precio) => ind.ChartInfo.GetYByPrice(precio, false) - 1;
        // x may differ from the bar's start by up to 2 px, which leaves room for placement by time
        // within the bar.
        void Hay(int bar, decimal precio, string color) =>
            Assert.Contains(marcas, m => m.Color == color && Math.Abs(m.N[0] - ind.ChartInfo.GetXByBar(bar, true)) <= 2 && m.N[1] == Y(precio));

        // The level at 6010 is marked only at T, in bar 6, while 6000 and 6020 are marked in both
        // bars 6 and 7.
        Hay(6, 6010, "#FFDCE2EE");
        foreach (var bar in new[] { 6, 7 })
        {
            Hay(bar, 6000, Cian);
            Hay(bar, 6020, "#FF9B7BE0");
        }
        // 6300 está a más de un 3 % del dominante 6000
        Assert.DoesNotContain(marcas, m => m.N[1] == Y(6300));
        // With 12 bars ending at 1200, bar 0 starts at x 1080 and bar 1 at 1090. Nothing left of
        // 1090 means yesterday's sample in bar 0 gets no mark with HistDias 1.
        Assert.DoesNotContain(marcas, m => m.N[0] < ind.ChartInfo.GetXByBar(1, true));
        // Five marks: one for 6010 and two each for 6000 and 6020.
        Assert.Equal(5, marcas.Count);
    }

    [Fact]
    public void ElPerfilEscalaLasBarrasEnmarcaLasMayoresYPintaPuntosYValores()
    {
        // ProfilePct 20 limits the longest profile bar to 20 % of the region's width, and
        // ShowValores turns on the value texts.
        using var ind = Grafico.Abrir(new GexProTk { Email = Ana, Password = Servicio.Clave, Simbolo = "/NQ", Expiry = "full", ProfilePct = 20, ShowValores = true }, 20900, 21100);
        List<(int[] N, string Color)> Barras(List<string> c) =>
            Grafico.Llamadas(c, "FillRectangle").Where(m => m.Color is "#FF2F7D6D" or "#FFA83A3E").ToList();
        var cuadro = Grafico.Esperar(ind, c => Barras(c).Any());
        var barras = Barras(cuadro);
        Assert.Equal(11, barras.Count);
        // la mayor (4 M en 21020) ocupa el 20 % de 1200 px y la de −2 M (20980) la mitad; 12 px de grueso
        Assert.Contains(barras, b => b.Color == "#FF2F7D6D" && b.N.SequenceEqual(new[] { 960, ind.ChartInfo.GetYByPrice(21020, false) - 6, 240, 12 }));
        Assert.Contains(barras, b => b.Color == "#FFA83A3E" && b.N.SequenceEqual(new[] { 1080, ind.ChartInfo.GetYByPrice(20980, false) - 6, 120, 12 }));
        // Two frames are drawn, the red one first and then the cyan one.
        Assert.Equal(new[] { Rojo, Cian }, Grafico.Llamadas(cuadro, "DrawRectangle").Select(m => m.Color));
        Assert.Equal(33, Grafico.Llamadas(cuadro, "FillEllipse").Count());
        // valores en las seis mayores menos las dos que ya llevan etiqueta de nivel
        var valores = Grafico.Textos(cuadro).Select(t => t.Texto).Where(t => Regex.IsMatch(t, "^\\d+  [+−]"));
        // Values come in ascending strike order, with a comma as the decimal mark, a true minus
        // sign and mil for thousands.
        Assert.Equal(new[] { "20970  +1,2 M", "21000  +1,5 M", "21010  −1,0 M", "21030  +900,0 mil" }, valores);

        // Turning the setting off takes effect on the very next frame, with no wait for new data.
        ind.ShowProfile = false;
        Assert.Empty(Barras(ind.Renderizar()));
    }

    [Fact]
    public void UnaActualizacionParcialConservaLosNivelesQueNoTrae()
    {
        using var ind = Grafico.Abrir(new GexProTk { Email = Ana, Password = Servicio.Clave, Simbolo = "/ES", Expiry = "one" }, 5900, 6100);
        var primero = Spot(Grafico.Esperar(ind, c => Spot(c) != null));
        // The test waits until the spot differs from the first one, which shows a later snapshot
        // has arrived. The dominant levels at 6025 and 5975 must still be drawn after it.
        var cuadro = Grafico.Esperar(ind, c => Spot(c) is { } s && s != primero);
        var lineas = Grafico.Llamadas(cuadro, "DrawLine").ToList();
        // Only the line's first y is compared, which is enough to find the level's horizontal
        // line.
        foreach (var (precio, color) in new[] { (6025m, Cian), (5975m, Rojo) })
            Assert.Contains(lineas, l => l.Color == color && l.N[1] == ind.ChartInfo.GetYByPrice(precio, false));
    }

    [Fact]
    public async Task AvisaDeLaSesionAbiertaEnOtroSitioYDeLaSuscripcionInactiva()
    {
        // A second connection for the same account, opened once the header shows the indicator is
        // streaming, must make the indicator report the session as open elsewhere.
        using (var ind = Grafico.Abrir(new GexProTk { Email = "eva@ejemplo.com", Password = Servicio.Clave, Simbolo = "/NQ", Expiry = "zero" }, 20900, 21100))
        {
            Grafico.Esperar(ind, c => Grafico.Cabecera(c) != null);
            using var http = new HttpClient();
            var r = await http.PostAsJsonAsync(servicio.Url + "/v1/users/login", new { email = "eva@ejemplo.com", password = Servicio.Clave });
            var token = (string)JsonNode.Parse(await r.Content.ReadAsStringAsync())["access_token"];
            using var otra = new ClientWebSocket();
            // Swapping the leading http of Servicio.Url for ws gives the WebSocket address with
            // the same host and port.
            await otra.ConnectAsync(new Uri("ws" + servicio.Url[4..] + "/v2/stream?token=" + token), default);
            Grafico.Esperar(ind, c => Grafico.Textos(c).Any(t => t.Texto.Contains("abierto desde otra IP")));
        }
        using (var ind = Grafico.Abrir(new GexProTk { Email = "luis@ejemplo.com", Password = Servicio.Clave, Simbolo = "/NQ", Expiry = "zero" }, 20900, 21100))
        {
            // This account's subscription is inactive, so the service refuses the stream and this
            // notice appears.
            Grafico.Esperar(ind, c => Grafico.Textos(c).Any(t => t.Texto == "GEX Pro: tu suscripción a GEX Pro no está activa"));
            // pasada una espera de 5 s entera, otro usuario conecta en el acto y no al acabar la siguiente
            await Task.Delay(6500);
            ind.Email = Ana;
            // The clock starts only after the email changes, so it times just the reconnection for
            // the new user.
            var reloj = Stopwatch.StartNew();
            Grafico.Esperar(ind, c => Grafico.Cabecera(c) != null);
            Assert.True(reloj.Elapsed < TimeSpan.FromSeconds(3), reloj.Elapsed.ToString());
        }
    }

    [Fact]
    public void DosIndicadoresCompartenElCanalYAlQuitarAmbosSeDesuscribe()
    {
        using var a = Grafico.Abrir(new GexProTk { Email = Ana, Password = Servicio.Clave, Simbolo = "/ES", Expiry = "full" }, 5900, 6100);
        // b sets no credentials of its own, yet it must show the same spot as a.
        using var b = Grafico.Abrir(new GexProTk { Simbolo = "/MES", Expiry = "full" }, 5900, 6100);
        foreach (var ind in new[] { a, b })
            Grafico.Esperar(ind, c => Spot(c) == "5990.25");

        Action nada = () => { };
        // Subscribing with a no-op callback and leaving at once hands back the ES_SPX full channel
        // that a and b hold.
        var canal = TalnevanFeed.Suscribir("ES_SPX", "full", 1, nada);
        TalnevanFeed.Desuscribir(canal, nada);
        a.Dispose();
        b.Dispose();
        // Once both indicators are disposed, the channel has no subscribers left. A new
        // subscription then gets a different channel object, so the emptied channel was dropped
        // rather than reused.
        Assert.Empty(canal.Subs);
        var nuevo = TalnevanFeed.Suscribir("ES_SPX", "full", 1, nada);
        TalnevanFeed.Desuscribir(nuevo, nada);
        Assert.NotSame(canal, nuevo);
    }
}
