/*
 * Subscribes to a shared feed channel keyed by ticker, expiry and history days, and draws whatever
 * state and minute history that channel holds at render time. The channel's callback only asks the
 * chart to redraw. Changing symbol, expiry or history days drops the subscription; the next
 * OnCalculate near the last bar, or the next OnRender, subscribes again with the new key.
 * Credential changes go to the feed as a whole and force a reconnect when the feed reports a
 * change. Rendering draws, in order, the history marks, then either a loading message or the
 * per-strike profile, level lines with grouped labels, and a header.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ATAS.Indicators;
using OFT.Rendering;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;
using Indicator = ATAS.Indicators.Indicator;

namespace Cydeto.GexProTk;

[DisplayName("GEX Pro GALDARA")]
[Category("Cydeto")]
public class GexProTk : Indicator
{
    /// <summary>
    /// Set only through Simbolo: /NQ and /MNQ map to NQ_NDX, every other symbol to ES_SPX.
    /// </summary>
    private string _ticker = "ES_SPX";
    /// <summary>
    /// The Expiry setter keeps only "zero", "one" or "full"; any other text becomes "zero".
    /// </summary>
    private string _expiry = "zero";
    private string _email = "";
    private string _password = "";
    private string _simbolo = "/ES";
    private int _histDias = 1;
    /// <summary>
    /// Percent of chart width used by the longest profile bar; at 1000 px and 30, the largest bar
    /// is 300 px.
    /// </summary>
    private int _profilePct = 30;
    private bool _showZero = true;
    private bool _showMajors = true;
    private bool _showDom = true;
    private bool _showHist = true;
    private bool _showProfile = true;
    private bool _showPuntos = true;
    private bool _showLabel = true;
    private bool _showValores = false;
    private float _textSize = 8.5f;
    private const string CompanyTk = "YOUR-COMPANY-ID";

    // ----- colores (idénticos a la app) -----
    private static readonly Color BarraPos = Color.FromArgb(0x2F, 0x7D, 0x6D);
    private static readonly Color BarraNeg = Color.FromArgb(0xA8, 0x3A, 0x3E);
    private static readonly Color Cian = Color.FromArgb(0x3F, 0xC1, 0xB8);
    private static readonly Color RojoLinea = Color.FromArgb(0xE0, 0x40, 0x40);
    private static readonly Color Amarillo = Color.FromArgb(0xF2, 0xC9, 0x4C);
    private static readonly Color Purpura = Color.FromArgb(0x9B, 0x7B, 0xE0);
    private static readonly Color Azul = Color.FromArgb(0x2A, 0x4B, 0xFF);
    private static readonly Color Blanco = Color.FromArgb(0xDC, 0xE2, 0xEE);
    private static readonly Color GrisCl = Color.FromArgb(0xA0, 0xAD, 0xC0);
    internal static readonly Color Fondo = Color.FromArgb(0x06, 0x0A, 0x14);

    private static readonly float[] Rayas = { 6, 5 };
    private static readonly float[] Puntos = { 2, 3 };

    public GexProTk()
        : base(true)
    {
        DenyToChangePanel = true;
        EnableCustomDrawing = true;
        SubscribeToDrawingEvents(DrawingLayouts.Final);
        // Keeps custom drawing behind the candles, which the history marks rely on.
        DrawAbovePrice = false;

        // The only data series is hidden because all output is custom drawing.
        DataSeries[0].IsHidden = true;
        ((ValueDataSeries)DataSeries[0]).VisualType = VisualMode.Hide;

        // The same delegate instance is passed to both subscribe and unsubscribe, so the feed can
        // match it on removal. A failing redraw is swallowed rather than thrown back to the feed.
        _redibujar = () => { try { RedrawChart(); } catch { } }; // sólo indicamos “redibuja”; el dato sale de la conexión compartida
    }

    // ----- parámetros -----

    [Display(Name = "Barras GEX +", GroupName = "Colores", Order = 40)]
    public Color ColPos { get; set; } = BarraPos;
    [Display(Name = "Barras GEX −", GroupName = "Colores", Order = 41)]
    public Color ColNeg { get; set; } = BarraNeg;
    [Display(Name = "Línea major positivo", GroupName = "Colores", Order = 42)]
    public Color ColMajorPos { get; set; } = Cian;
    [Display(Name = "Línea major negativo", GroupName = "Colores", Order = 43)]
    public Color ColMajorNeg { get; set; } = RojoLinea;
    [Display(Name = "Zero gamma", GroupName = "Colores", Order = 44)]
    public Color ColZero { get; set; } = Amarillo;
    [Display(Name = "Historia dominante 1", GroupName = "Colores", Order = 45)]
    public Color ColDom1 { get; set; } = Cian;
    [Display(Name = "Historia dominante 2", GroupName = "Colores", Order = 46)]
    public Color ColDom2 { get; set; } = Purpura;
    [Display(Name = "Historia zero gamma", GroupName = "Colores", Order = 47)]
    public Color ColZeroHist { get; set; } = Blanco;
    [Display(Name = "Puntos de 1, 5 y 10 min", GroupName = "Colores", Order = 48)]
    public Color ColPunto { get; set; } = Azul;

    [Display(Name = "Correo de GEX Pro", GroupName = "Fuente", Order = 11)]
    public string Email
    {
        get => _email;
        // Null becomes empty and whitespace is trimmed before the credentials are passed on.
        set { _email = (value ?? "").Trim(); Credenciales(); }
    }

    [Display(Name = "Contraseña de GEX Pro", GroupName = "Fuente", Order = 12)]
    [PasswordPropertyText(true)]
    public string Password
    {
        get => _password;
        set { _password = value ?? ""; Credenciales(); }
    }

    [Display(Name = "Futuro: /ES, /MES, /NQ o /MNQ", GroupName = "Fuente", Order = 13)]
    public string Simbolo
    {
        get => _simbolo;
        set
        {
            // " mnq" becomes "MNQ" and then "/MNQ" with ticker NQ_NDX; an unknown entry such as
            // "/CL" falls back to "/ES".
            var s = (value ?? "/ES").Trim().ToUpperInvariant().TrimStart('/');
            _simbolo = s switch { "MES" => "/MES", "NQ" => "/NQ", "MNQ" => "/MNQ", _ => "/ES" };
            _ticker = _simbolo is "/NQ" or "/MNQ" ? "NQ_NDX" : "ES_SPX";   // el mismo m_api que usa la web
            // Drops the current channel; a new one with the new ticker is subscribed lazily on the
            // next calculate or render.
            Reiniciar();
        }
    }

    [Display(Name = "Vencimiento: zero (0DTE), one (1DTE) o full", GroupName = "Fuente", Order = 14)]
    public string Expiry
    {
        get => _expiry;
        // " Full " becomes "full", "two" becomes "zero", and null becomes "zero" because the
        // pattern fails on null.
        set { _expiry = value?.Trim().ToLowerInvariant() is "one" or "full" ? value.Trim().ToLowerInvariant() : "zero"; Reiniciar(); }
    }

    [Display(Name = "Zero gamma", GroupName = "Visual", Order = 20)]
    public bool ShowZero { get => _showZero; set { _showZero = value; RedrawChart(); } }
    [Display(Name = "Majors (positivo y negativo)", GroupName = "Visual", Order = 21)]
    public bool ShowMajors { get => _showMajors; set { _showMajors = value; RedrawChart(); } }
    [Display(Name = "Strikes dominantes (los 2 de mayor GEX)", GroupName = "Visual", Order = 22)]
    public bool ShowDom { get => _showDom; set { _showDom = value; RedrawChart(); } }
    [Display(Name = "Historia: zero gamma y dominantes minuto a minuto (marcas de color)", GroupName = "Visual", Order = 23)]
    public bool ShowHist { get => _showHist; set { _showHist = value; RedrawChart(); } }
    [Display(Name = "Días de historia (la API guarda 7)", GroupName = "Visual", Order = 24)]
    [Range(1, 7)]
    public int HistDias { get => _histDias; set { _histDias = Math.Max(1, Math.Min(7, value)); Reiniciar(); } }
    [Display(Name = "Perfil GEX por strike (margen derecho)", GroupName = "Visual", Order = 25)]
    public bool ShowProfile { get => _showProfile; set { _showProfile = value; RedrawChart(); } }
    [Display(Name = "Ancho del perfil (% del gráfico)", GroupName = "Visual", Order = 26)]
    [Range(5, 60)]
    public int ProfilePct { get => _profilePct; set { _profilePct = Math.Max(5, Math.Min(60, value)); RedrawChart(); } }
    [Display(Name = "Puntos de hace 1, 5 y 10 min en cada barra", GroupName = "Visual", Order = 27)]
    public bool ShowPuntos { get => _showPuntos; set { _showPuntos = value; RedrawChart(); } }
    [Display(Name = "Valor escrito en las 6 barras mayores", GroupName = "Visual", Order = 28)]
    public bool ShowValores { get => _showValores; set { _showValores = value; RedrawChart(); } }
    [Display(Name = "Etiqueta de cabecera", GroupName = "Visual", Order = 29)]
    public bool ShowLabel { get => _showLabel; set { _showLabel = value; RedrawChart(); } }
    [Display(Name = "Tamaño del texto", GroupName = "Visual", Order = 30)]
    [Range(6, 16)]
    public float TextSize { get => _textSize; set { _textSize = value; RedrawChart(); } }

    /// <summary>
    /// Serialises subscribe and unsubscribe calls from calculation, rendering and setters, so only
    /// one channel is held at a time.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Null before the first Suscribir and after each Desuscribir; OnRender reads it once without
    /// the lock.
    /// </summary>
    private TalnevanFeed.Canal _canal;
    private readonly Action _redibujar;

    // Aplica la opacidad a (0-255) al color
    private static Color Alfa(Color c, int a) => Color.FromArgb(Math.Max(0, Math.Min(255, a)), c.R, c.G, c.B);

    // ----- conexión -----

    private void Suscribir()
    {
        lock (_lock)
        {
            // ??= makes repeated calls from every OnCalculate and OnRender no-ops once a channel
            // exists.
            _canal ??= TalnevanFeed.Suscribir(_ticker, _expiry, _histDias, _redibujar);
        }
    }

    /// <summary>Registra las credenciales de la cuenta; si cambian, la conexión se rehace con ellas.</summary>
    private void Credenciales()
    {
        // Reconnects only when the feed reports that the credentials changed; the redraw runs
        // either way.
        if (TalnevanFeed.Credenciales("", _email, _password, CompanyTk))
            TalnevanFeed.Reconectar();
        try { RedrawChart(); } catch { }
    }

    private void Desuscribir()
    {
        lock (_lock)
        {
            TalnevanFeed.Desuscribir(_canal, _redibujar);
            // Clearing the field lets the next Suscribir build a channel from the current
            // settings.
            _canal = null;
        }
    }

    private void Reiniciar()
    {
        Desuscribir();
        try { RedrawChart(); } catch { }
    }

    protected override void OnCalculate(int bar, decimal value)
    {
        // Subscribes only at the live edge, not while older bars are being recalculated.
        if (bar >= CurrentBar - 1)
            Suscribir();
    }

    protected override void OnDispose()
    {
        Desuscribir();
        base.OnDispose();
    }

    // ----- dibujo -----

    private int XPorTiempo(DateTime utc)
        => Tiempo.XPorTiempo(this, i => GetCandle(i).Time, utc);

    /// <summary>
    /// Casting NaN to decimal throws, so callers filter NaN prices before calling this.
    /// </summary>
    private int Y(double precio) => ChartInfo.GetYByPrice((decimal)precio, false);

    private static RenderPen Pluma(Color c, float ancho, float[] rayas = null)
    {
        var p = new RenderPen(c, ancho);
        // A custom dash pattern applies only when one is given; null gives a solid pen.
        if (rayas != null) { p.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom; p.DashPattern = rayas; }
        return p;
    }

    protected override void OnRender(RenderContext context, DrawingLayouts layout)
    {
        // Nothing is drawn without chart info or candles, since time-to-X mapping reads candle
        // times.
        if (ChartInfo == null || CurrentBar <= 0)
            return;
        Suscribir(); // por si OnRender se dispara antes de la primera OnCalculate

        var r = Container.Region;
        var x0 = r.Left;
        var x1 = r.Right;
        var yTop = r.Top;
        var yBot = r.Bottom;

        var fuente = new RenderFont("Arial", _textSize);
        var fuenteB = new RenderFont("Arial", _textSize, System.Drawing.FontStyle.Bold);
        var fuenteP = new RenderFont("Arial", Math.Max(6f, _textSize - 0.5f), System.Drawing.FontStyle.Bold);

        // The channel is read once into a local, so a concurrent Desuscribir cannot null it
        // partway through drawing.
        var canal = _canal;
        var e = canal?.Estado;
        var historia = canal?.Historia ?? Array.Empty<TalnevanFeed.Muestra>();

        // ----- historia: zero gamma y dominantes minuto a minuto (atrás del candlestick) -----
        if (_showHist && historia.Length > 0)
        {
            // History is drawn before the state check, so it appears even while the current state
            // is still loading.
            if (_showZero)
                Marcas(context, x0, x1, historia, m => m.Zero, ColZeroHist);
            if (_showDom)
            {
                // Dom2 is drawn first so that Dom1 marks sit on top where both share a price.
                Marcas(context, x0, x1, historia, m => m.Dom2, ColDom2);
                Marcas(context, x0, x1, historia, m => m.Dom1, ColDom1);
            }
        }

        if (e == null)
        {
            // Shows the channel's notice when there is one, otherwise a loading text,
            // right-aligned 8 px from the edge.
            var msg = "GEX Pro: " + (canal?.Aviso ?? "cargando…");
            context.DrawString(msg, fuente, GrisCl, x1 - context.MeasureString(msg, fuente).Width - 8, yTop + 24);
            return;
        }

        // ----- perfil GEX por strike: delgado, a la derecha de la serie -----
        var w = Math.Max(20, (x1 - x0) * _profilePct / 100);
        // w is at least 20 px; a 400 px chart at 30 percent gives 120 px.
        if (_showProfile && (e.Perfil?.Length ?? 0) > 0)
            Perfil(context, e, x1, yTop, yBot, w, fuenteP);

        // ----- líneas de los niveles y etiquetas en fila -----
        var etiquetas = new Etiquetas();
        // With the profile shown, labels sit left of it so they do not cover the bars.
        var xPlano = x1 - 8 - (_showProfile ? w : 0);
        var niveles = new List<(double Precio, string Etiqueta, Color Col, float[] Raya, float Ancho)>();
        if (_showMajors)
        {
            niveles.Add((e.MajorPos, "Major +", ColMajorPos, null, 1.2f));
            niveles.Add((e.MajorNeg, "Major −", ColMajorNeg, null, 1.2f));
        }
        if (_showZero)
            niveles.Add((e.Zero, "Zero γ", ColZero, null, 1.2f));
        if (_showDom)
        {
            // las dominantes no tienen raya propia
            niveles.Add((e.Dom1, "Dom 1", ColDom1, null, 0f));
            niveles.Add((e.Dom2, "Dom 2", ColDom2, null, 0f));
        }

        // NaN levels are dropped here because Y would throw on them.
        niveles = niveles.Where(n => !double.IsNaN(n.Precio)).ToList();
        // Only levels with a positive width get a line; the dominants get a label only.
        foreach (var n in niveles.Where(n => n.Ancho > 0))
        {
            var y = Y(n.Precio);
            context.DrawLine(Pluma(n.Col, n.Ancho, n.Raya), x0, y, x1, y);
        }

        // Levels whose prices round to the same tenth share one label: Zero at 5000.04 and Dom 1
        // at 5000.0 give "Zero γ · Dom 1" at the first member's price and colour.
        foreach (var g in niveles.GroupBy(n => Math.Round(n.Precio, 1)))
        {
            var grupo = g.ToList();
            var txt = string.Join(" · ", grupo.Select(n => n.Etiqueta)) + " " + Fmt.Precio(grupo[0].Precio);
            var valor = ValorPerfil(e, grupo[0].Precio);   // valor del strike en la barra del perfil
            // The strike value is appended unless the group holds only the zero-gamma level.
            if (!double.IsNaN(valor) && grupo.Any(n => n.Etiqueta != "Zero γ"))
                txt += " · " + Corto(valor);
            var c = grupo[0].Col;
            // Label colour is forced opaque whatever alpha the user picked.
            etiquetas.Add(Y(grupo[0].Precio), txt, Color.FromArgb(255, c.R, c.G, c.B));
        }
        // Labels are confined between 46 px below the top, leaving room for the header, and 4 px
        // above the bottom.
        etiquetas.Pintar(context, fuenteB, xPlano, yTop + 46, yBot - 4);

        // ----- cabecera -----
        var right = x1 - 8;
        if (_showLabel)
        {
            var ny = TimeZoneInfo.ConvertTimeFromUtc(e.Utc, Tiempo.Ny);
            var vto = _expiry == "one" ? "1DTE" : _expiry == "full" ? "todos los vencimientos" : "0DTE";
            var info = $"{_simbolo} {vto}  ·  spot {Fmt.Precio(e.Spot)}  ·  {ny.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)} ET";
            // canal is non-null here because e was read from it.
            if (!string.IsNullOrEmpty(canal.Aviso))
                info += "  ·  " + canal.Aviso;
            // right moves leftward: the info text ends 8 px from the edge, then a 12 px gap, then
            // "GEX PRO"; with the label hidden, "GEX PRO" sits at the edge.
            right -= context.MeasureString(info, fuente).Width;
            context.DrawString(info, fuente, GrisCl, right, yTop + 24);
            right -= 12;
        }
        context.DrawString("GEX PRO", fuenteB, ColZero, right - context.MeasureString("GEX PRO", fuenteB).Width, yTop + 24);
    }

    /// <summary>Historia de una propiedad como marcas horizontales cortas, cada minuto en su posición en X.</summary>
    private void Marcas(RenderContext context, int x0, int x1, TalnevanFeed.Muestra[] h, Func<TalnevanFeed.Muestra, double> val, Color col)
    {
        // Each sample covers one minute, from its UTC time to one minute later.
        foreach (var m in h)
        {
            var v = val(m);
            if (double.IsNaN(v))
                continue;
            var xa = XPorTiempo(m.Utc);
            var xb = XPorTiempo(m.Utc.AddMinutes(1));
            // Samples wholly outside the visible width are skipped.
            if (xb < x0 || xa > x1)
                continue;
            // At least 3 px wide, so a minute narrower than a pixel stays visible.
            xb = Math.Max(xb, xa + 3);
            // The mark is clipped to the chart width and is 2 px tall at the price.
            context.FillRectangle(col, new Rectangle(Math.Max(x0, xa), Y(v) - 1, Math.Min(x1, xb) - Math.Max(x0, xa), 2));
        }
    }

    private void Perfil(RenderContext context, TalnevanFeed.Estado e, int x1, int yTop, int yBot, int pw, RenderFont fv)
    {
        var p = e.Perfil;
        // NaN counts as zero; the caller guarantees a non-empty profile, and when every value is
        // zero or NaN nothing is drawn.
        var maxV = p.Max(x => double.IsNaN(x.Neto) ? 0 : Math.Abs(x.Neto));
        if (maxV <= 0)
            return;
        var precios = p.Select(x => x.Precio).ToArray();
        var paso = Fmt.Paso(precios);
        // Bar thickness follows the pixel distance of one strike step as returned by Fmt.Paso.
        var ySep = Math.Abs(Y(precios[0]) - Y(precios[0] + paso));              // alto = separación entre strikes
        // For an 8 px strike spacing the bar is 6 px thick, clamped to between 2 and 12.
        var grueso = Math.Max(2, Math.Min(12, (int)Math.Round(ySep * 0.75)));

        var top6 = Enumerable.Range(0, p.Length).OrderByDescending(i => double.IsNaN(p[i].Neto) ? 0 : Math.Abs(p[i].Neto)).Take(6).ToHashSet();
        // índice de la barra de cada nivel.
        int ix(double precio)
        {
            if (double.IsNaN(precio))
                return -1;
            // Picks the nearest strike and accepts it only within half a step: with step 5, a
            // level at 5002 maps to 5000, while one at 5003 gives -1.
            var i = Enumerable.Range(0, p.Length).OrderBy(i => Math.Abs(p[i].Precio - precio)).First();
            return Math.Abs(p[i].Precio - precio) <= paso / 2 ? i : -1;
        }

        var iPos = ix(e.MajorPos);
        var iNeg = ix(e.MajorNeg);
        // Bars that carry a level get no value text, since that level's label already shows the
        // value; -1 never matches a loop index.
        var marco = new HashSet<int> { iPos, iNeg, ix(e.Dom1), ix(e.Dom2) };

        for (var i = 0; i < p.Length; i++)
        {
            var (precio, neto, puntos) = p[i];
            if (double.IsNaN(neto) || neto == 0)
                continue;
            var y = Y(precio);
            if (y < yTop || y > yBot)
                continue;
            // Length is scaled to the largest value: net −2e6 with maxV 4e6 and pw 300 gives 150
            // px.
            var largo = (int)Math.Round(Math.Abs(neto) / maxV * pw);
            if (largo < 1)
                continue;

            context.FillRectangle(neto > 0 ? ColPos : ColNeg, new Rectangle(x1 - largo, y - grueso / 2, largo, grueso));
            // Only the major bars get a border, in the major line colours.
            var borde = i == iPos ? ColMajorPos : i == iNeg ? ColMajorNeg : (Color?)null;
            if (borde != null)
                context.DrawRectangle(Pluma(borde.Value, 1.4f), new Rectangle(x1 - largo - 2, y - grueso / 2 - 2, largo + 3, grueso + 3));

            // Points are drawn from last to first so index 0 lands on top; the radius is 3−k (3,
            // 2, 1) capped by half the thickness. The absolute value puts them left of the right
            // edge whatever their sign.
            if (_showPuntos && puntos != null)
                for (var k = puntos.Length - 1; k >= 0; k--)
                {
                    if (double.IsNaN(puntos[k]))
                        continue;
                    var rr = Math.Max(1, Math.Min(grueso / 2, 3 - k));
                    var xp = x1 - (int)Math.Round(Math.Abs(puntos[k]) / maxV * pw);
                    context.FillEllipse(ColPunto, new Rectangle(xp - rr, y - rr, 2 * rr, 2 * rr));
                }

            if (_showValores && top6.Contains(i) && grueso >= 4 && !marco.Contains(i))
            {
                var txt = Fmt.Precio(precio) + "  " + Corto(neto);
                var tsz = context.MeasureString(txt, fv);
                // The value text sits 8 px left of the bar end on a dark backing with alpha 200.
                var xe = x1 - largo - tsz.Width - 8;
                context.FillRectangle(Alfa(Fondo, 200), new Rectangle(xe - 3, y - tsz.Height / 2 - 1, tsz.Width + 6, tsz.Height + 2), 4);
                context.DrawString(txt, fv, Blanco, xe, y - tsz.Height / 2);
            }
        }
    }

    private static double ValorPerfil(TalnevanFeed.Estado e, double precio)
    {
        // At least two strikes are needed to derive a step; otherwise there is no value.
        if (e.Perfil == null || e.Perfil.Length <= 1)
            return double.NaN;
        var paso = Fmt.Paso(e.Perfil.Select(x => x.Precio).ToArray());
        var fila = e.Perfil.OrderBy(x => Math.Abs(x.Precio - precio)).First();
        return Math.Abs(fila.Precio - precio) <= paso / 2 ? fila.Neto : double.NaN;
    }

    /// <summary>Número corto, con su signo, tal como lo escribe la página (1,5 M, 850 mil).</summary>
    private static string Corto(double v)
    {
        var a = Math.Abs(v);
        var signo = v < 0 ? "−" : "+";
        var es = new System.Globalization.NumberFormatInfo { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };
        // −1 500 000 gives "−1,5 M", 850 000 gives "+850,0 mil", 123 gives "+123" and 42.5 gives
        // "+42,50"; zero gets a "+" sign.
        return signo + (a >= 1e6 ? (a / 1e6).ToString("N1", es) + " M" : a >= 1000 ? (a / 1000).ToString("N1", es) + " mil" : a.ToString(a >= 100 ? "N0" : "N2", es));
    }
}
