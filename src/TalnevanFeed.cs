/*
 * Keeps one process-wide WebSocket to a gamma-exposure stream, with one channel for each ticker
 * and expiry pair that at least one subscriber is watching. Suscribir creates channels and, the
 * first time, starts two background loops. Bucle gets a token, connects, resubscribes every
 * channel and passes each complete text message to Procesar. BucleHistoria reloads REST history
 * for every channel every 60 seconds. Procesar merges each update into the channel's Estado and
 * calls every subscriber callback. Credentials are shared statics; Desuscribir stops both loops
 * when the last channel goes away, and Reconectar aborts the socket and cuts the retry wait short.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Cydeto.GexProTk;

/// <summary>Cliente único de GEX Pro, compartido por todos los indicadores y por todos los instrumentos.
/// Un solo WebSocket por proceso de ATAS, con un canal por cada activo que alguien mire, en vez de uno por indicador y por instrumento.</summary>
internal static class TalnevanFeed
{
    /// <summary>
    /// TALNEVAN_API, when it is set (e.g. http://127.0.0.1:5080), points the client at another address.
    /// </summary>
    private static readonly string Api = Environment.GetEnvironmentVariable("TALNEVAN_API") is { Length: > 0 } api ? api : "https://api.feedservice.example";
    /// <summary>
    /// The same host as Api (http→ws, https→wss). The token is URI-escaped and appended to this prefix,
    /// so it travels in the query string.
    /// </summary>
    private static readonly string Ws = "ws" + Api.Substring(4) + "/v2/stream?token=";

    /// <summary>Una muestra de la historia.</summary>
    internal sealed class Muestra
    {
        public DateTime Utc;
        public double Zero;
        public double Dom1;
        public double Dom2;
    }

    /// <summary>
    /// One snapshot of the latest values, where NaN means the field has not been received yet;
    /// Procesar builds a new instance for every message instead of changing the old one, so a
    /// reader holding the volatile reference always sees a complete snapshot.
    /// </summary>
    internal sealed class Estado
    {
        public DateTime Utc;
        public double Spot = double.NaN;
        public double Zero = double.NaN;
        public double MajorPos = double.NaN;
        public double MajorNeg = double.NaN;
        public double Dom1 = double.NaN;
        public double Dom2 = double.NaN;
        /// <summary>
        /// Each row holds a strike, its net value and an optional array with the strike's values 1, 5 and 10
        /// minutes ago, which may be null.
        /// </summary>
        public (double Precio, double Neto, double[] Puntos)[] Perfil;
    }

    /// <summary>
    /// Shared state for one ticker and expiry pair; Aviso carries a status text and is set to null
    /// once live data arrives, and Subs is guarded by its own lock.
    /// </summary>
    internal sealed class Canal
    {
        public readonly string Ticker;
        public readonly string Expiry;
        /// <summary>
        /// The largest day count any subscriber has asked for; CargarHistoria uses it to size and
        /// trim the history.
        /// </summary>
        public int Dias;
        public volatile Estado Estado;
        public volatile Muestra[] Historia = Array.Empty<Muestra>();
        public volatile string Aviso = "conectando…";
        public readonly HashSet<Action> Subs = new();
        /// <summary>
        /// Set only after a history load succeeds.
        /// </summary>
        public DateTime HistoriaAt = DateTime.MinValue;

        public Canal(string t, string e, int d)
        {
            Ticker = t;
            Expiry = e;
            Dias = d;
        }

        /// <summary>
        /// Must match the key that Suscribir and Procesar build, or updates for this channel would
        /// never be found.
        /// </summary>
        public string Clave => Ticker + "|" + Expiry;

        /// <summary>
        /// Callbacks are copied under the lock and run outside it, so a callback can subscribe or
        /// unsubscribe without deadlocking; each exception is swallowed so one failing subscriber
        /// does not stop the others.
        /// </summary>
        public void Avisar()
        {
            Action[] a;
            lock (Subs) a = Subs.ToArray();
            foreach (var f in a)
                try { f(); } catch { }
        }
    }

    /// <summary>
    /// Always accessed while locked on itself.
    /// </summary>
    private static readonly Dictionary<string, Canal> Canales = new();
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static volatile string _clave = "";
    private static volatile string _email = "";
    private static volatile string _password = "";
    private static volatile string _company = "";
    /// <summary>
    /// Non-null while both loops are running; created in Suscribir and cancelled and cleared in
    /// Desuscribir.
    /// </summary>
    private static CancellationTokenSource _cts;
    /// <summary>
    /// Holds the socket only while it is connected, and is cleared when the connection drops;
    /// EnviarSub reads it and does nothing when it is absent or not open.
    /// </summary>
    private static ClientWebSocket _ws;
    /// <summary>
    /// Maximum count of 1, so repeated Reconectar calls collapse into a single wake-up.
    /// </summary>
    private static readonly SemaphoreSlim Despertar = new(0, 1);

    /// <summary>Clave y usuario de GEX Pro. Cambiar cualquiera de ellos cierra el login de antes y conecta con los nuevos.</summary>
    internal static bool Credenciales(string clave, string email, string password, string company)
    {
        // Returns false when nothing changed, so the caller can skip reconnecting.
        if (clave == _clave && email == _email && password == _password && company == _company) return false;
        _clave = clave ?? "";
        _email = email ?? "";
        _password = password ?? "";
        _company = company ?? "";
        // Clearing the cached login token makes the next Token call log in with the new user.
        _token = null;
        return true;
    }

    /// <summary>Pide que vuelva a conectar ya, en vez de esperarse al siguiente intento.</summary>
    internal static void Reconectar()
    {
        // Aborting makes the pending receive in Bucle fail, which sends it down its retry path.
        try { _ws?.Abort(); } catch { }
        // Ends Bucle's backoff wait early; the count check keeps Release from going past the
        // maximum of 1.
        if (Despertar.CurrentCount == 0) Despertar.Release();
    }

    private static string _token;
    private static DateTime _tokenVence = DateTime.MinValue;
    /// <summary>
    /// Serializes sends, because a WebSocket allows only one send at a time.
    /// </summary>
    private static readonly SemaphoreSlim EnvioLock = new(1, 1);

    /// <summary>Se suscribe a un activo. El primero lo abre; los demás se cuelgan de lo que ya hay.</summary>
    internal static Canal Suscribir(string ticker, string expiry, int dias, Action onUpdate)
    {
        // The whole method runs under this lock, so a channel is created, and the loops are
        // started, only once even with concurrent callers.
        lock (Canales)
        {
            var k = ticker + "|" + expiry;
            if (!Canales.TryGetValue(k, out var c))
            {
                c = new Canal(ticker, expiry, dias);
                Canales[k] = c;
                // When the socket is not open yet, this send is skipped; Bucle subscribes every
                // channel after each connect.
                _ = EnviarSub(c, true);
            }
            // Keeps the maximum: subscribers asking for 2 and 5 days leave 5, and the value never
            // drops while the channel exists.
            c.Dias = Math.Max(c.Dias, dias);
            lock (c.Subs) c.Subs.Add(onUpdate);
            if (_cts == null)
            {
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;
                _ = Task.Run(() => Bucle(ct));
                _ = Task.Run(() => BucleHistoria(ct));
            }
            return c;
        }
    }

    internal static void Desuscribir(Canal c, Action onUpdate)
    {
        if (c == null) return;
        lock (Canales)
        {
            bool ultimo;
            lock (c.Subs)
            {
                c.Subs.Remove(onUpdate);
                ultimo = c.Subs.Count == 0;
            }
            // Only the last subscriber removes the channel and sends the unsubscribe; a later
            // Suscribir builds a new Canal.
            if (ultimo)
            {
                Canales.Remove(c.Clave);
                _ = EnviarSub(c, false);
            }
            // si ya no queda ningún activo, cerramos la conexión
            if (Canales.Count == 0 && _cts != null)
            {
                _cts.Cancel();
                _cts = null;
            }
        }
    }

    /// <summary>
    /// Returns a copy, so the loops can iterate without holding the lock.
    /// </summary>
    private static Canal[] Todos() { lock (Canales) return Canales.Values.ToArray(); }

    private static void AvisoATodos(string aviso)
    {
        foreach (var c in Todos())
        {
            c.Aviso = aviso;
            c.Avisar();
        }
    }

    /// <summary>De dónde sale el token: de la clave que uses, o del correo y la contraseña para sacarlo.</summary>
    private static async Task<string> Token(CancellationToken ct, bool forzar = false)
    {
        // A configured key always wins: no login is made and nothing is cached.
        if (_clave.Length > 0) return _clave;
        // forzar bypasses the cache; CargarHistoria uses it to retry after a 401.
        if (!forzar && _token != null && DateTime.UtcNow < _tokenVence) return _token;
        // Credential problems are raised as InvalidOperationException, which Bucle catches to show
        // the message and wait 30 seconds.
        if (_email.Length == 0 || _password.Length == 0)
            throw new InvalidOperationException("pon tu correo y tu contraseña de GEX Pro en los ajustes del indicador");
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["email"] = _email, ["password"] = _password, ["company_id"] = _company,
        });
        using var req = new HttpRequestMessage(HttpMethod.Post, Api + "/v1/users/login")
        { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        using var r = await Http.SendAsync(req, ct);
        var txt = await r.Content.ReadAsStringAsync(ct);
        if (!r.IsSuccessStatusCode)
        {
            // 400, 401 y 422 son usuario o contraseña mal puestos; el resto, problemas de red o del servicio, que no son lo mismo
            throw new InvalidOperationException(r.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.UnprocessableEntity
                ? "correo o contraseña de GEX Pro no válidos"
                : "no se pudo entrar (" + (int)r.StatusCode + ")");
        }
        using var doc = JsonDocument.Parse(txt);
        _token = doc.RootElement.GetProperty("access_token").GetString();
        // An 11-hour lifetime is assumed unless the response carries a parseable expires_at; in
        // that case the expiry is moved 30 minutes earlier so the token is renewed before it
        // lapses.
        _tokenVence = DateTime.UtcNow.AddHours(11);
        if (doc.RootElement.TryGetProperty("expires_at", out var exp) &&
            DateTimeOffset.TryParse(exp.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var vence))
            _tokenVence = vence.UtcDateTime.AddMinutes(-30);
        return _token;
    }

    /// <summary>
    /// Fire-and-forget: when there is no open socket it returns without sending.
    /// </summary>
    private static async Task EnviarSub(Canal c, bool alta)
    {
        var ws = _ws;
        if (ws == null || ws.State != WebSocketState.Open) return;
        var msg = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = alta ? "subscribe" : "unsubscribe",
            ["stream"] = "gammalito",
            ["ticker"] = c.Ticker,
            ["expiry"] = c.Expiry,
        });
        // Sent with CancellationToken.None, so shutting down does not cut a message off halfway.
        await EnvioLock.WaitAsync();
        try
        {
            await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(msg)),
                WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch { /* la reconexión resuscribirá todo */ }
        finally { EnvioLock.Release(); }
    }

    private static async Task Bucle(CancellationToken ct)
    {
        // Backoff in seconds. It resets to 5 after each connect and doubles after each wait,
        // capped at 60: 5, 10, 20, 40, 60.
        int espera = 5;
        while (!ct.IsCancellationRequested)
        {
            bool forzarLogin = false;
            try
            {
                var t = await Token(ct);
                using var ws = new ClientWebSocket();
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                await ws.ConnectAsync(new Uri(Ws + Uri.EscapeDataString(t)), ct);
                // Published only after ConnectAsync succeeds, so EnviarSub never sends on a socket
                // that is still connecting.
                _ws = ws;
                espera = 5;
                // A wake-up asked for before this connection is spent, so it cannot cut a later
                // wait short (the 60 s after a session conflict among them).
                Despertar.Wait(0);
                // volver a suscribir: una reconexión devuelve la historia de cada activo
                foreach (var c in Todos()) await EnviarSub(c, true);
                // History loads in the background, so the receive loop starts at once.
                _ = Task.Run(async () =>
                {
                    foreach (var c in Todos())
                        try { await CargarHistoria(c, ct); } catch { }
                });
                // Frames accumulate in ms until EndOfMessage, so messages larger than the 64 KB
                // buffer are reassembled before parsing.
                var buf = new byte[64 * 1024];
                var ms = new MemoryStream();
                while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    var res = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                    if (res.MessageType == WebSocketMessageType.Close) break;
                    ms.Write(buf, 0, res.Count);
                    if (!res.EndOfMessage) continue;
                    // GetBuffer avoids a copy, and ms.Length bounds the valid bytes; SetLength(0)
                    // then resets the stream for the next message.
                    var texto = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                    ms.SetLength(0);
                    Procesar(texto);
                }
                // Close code 1008 is the standard WebSocket policy-violation status.
                if (ws.CloseStatus == WebSocketCloseStatus.PolicyViolation)
                {
                    // 1008 = POLICY_VIOLATION: la clave no es válida o la suscripción no está activa
                    AvisoATodos(_clave.Length == 0 ? "tu suscripción a GEX Pro no está activa" : "clave de GEX Pro no válida o sin suscripción activa");
                    // The cached token is cleared after the finally block, so the next attempt
                    // logs in again.
                    forzarLogin = true;
                }
                else if ((int?)ws.CloseStatus == 4001)
                {
                    AvisoATodos("tu usuario de GEX Pro está abierto desde otra IP: reintento en 1 min");
                    // Uses a fixed 60-second wait; the doubling that follows is capped at 60, so
                    // it stays there.
                    espera = 60;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (OperationCanceledException)
            {
                // la caída natural a veces llega como cancelación con la fuente ya fuera: reintentar sin tocar la clave
            }
            catch (InvalidOperationException e) // no hay credenciales o han sido rechazadas
            {
                AvisoATodos(e.Message);
                espera = 30;
            }
            catch (Exception e)
            {
                AvisoATodos("sin conexión (" + e.GetType().Name + "): reintento");
            }
            finally { _ws = null; }
            if (forzarLogin) _token = null; // la clave del login no sirve: en el siguiente intento saca una fresca

            // Waits for the backoff or a Reconectar wake-up, whichever comes first.
            // The semaphore's own timeout leaves no waiter behind to swallow a later wake-up.
            try { await Despertar.WaitAsync(TimeSpan.FromSeconds(espera), ct); }
            catch (OperationCanceledException) { break; }
            if (ct.IsCancellationRequested) break;
            espera = Math.Min(60, espera * 2);
        }
        try { _ws?.Abort(); } catch { }
    }

    private static void Procesar(string texto)
    {
        try
        {
            // Only "error" and "gammalito" messages are acted on; any other type is ignored.
            using var doc = JsonDocument.Parse(texto);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var tipo) ? tipo.GetString() : null;
            if (type == "error")
            {
                var code = root.TryGetProperty("code", out var cod) ? cod.GetString() : null;
                // un aviso de conflicto: la conexión se ha caído porque el usuario se ha abierto en otra IP
                var msg = root.TryGetProperty("message", out var mensaje) ? mensaje.GetString() : "error";
                AvisoATodos(code == "SESSION_CONFLICT" ? "tu usuario de GEX Pro está abierto desde otra IP" : msg);
                return;
            }
            if (type != "gammalito" || !root.TryGetProperty("data", out var d) || d.ValueKind != JsonValueKind.Object)
                return;
            var k = Str(root, "ticker") + "|" + Str(root, "expiry");
            Canal c; lock (Canales) Canales.TryGetValue(k, out c);
            // Updates for channels that were already unsubscribed are dropped.
            if (c == null) return;
            var e = new Estado
            {
                Utc = DateTimeOffset.FromUnixTimeSeconds((long)D(d, "timestamp")).UtcDateTime,
                Spot = D(d, "spot"),
                Zero = D(d, "zero_gamma"),
                MajorPos = D(d, "major_positive"),
                MajorNeg = D(d, "major_negative"),
                Dom1 = D(d, "dominant_1"),
                Dom2 = D(d, "dominant_2"),
            };
            // Rows need at least two entries; a row whose strike is not a number is dropped, and
            // non-numeric per-expiry entries become NaN.
            if (d.TryGetProperty("gex_profile", out var prof) && prof.ValueKind == JsonValueKind.Array)
                e.Perfil = prof.EnumerateArray()
                    .Where(x => x.ValueKind == JsonValueKind.Array && x.GetArrayLength() >= 2)
                    .Select(x => (Num(x[0]), Num(x[1]),
                        x.GetArrayLength() >= 3 && x[2].ValueKind == JsonValueKind.Array
                            ? x[2].EnumerateArray().Select(Num).ToArray() : null))
                    .Where(x => !double.IsNaN(x.Item1))
                    .ToArray();
            // un mensaje suelto no trae todos los campos: lo que no llegue en éste se queda con el último valor bueno
            var ant = c.Estado;
            if (ant != null)
            {
                // If the previous Zero was 5000 and this message has no zero_gamma, Zero stays
                // 5000; Spot and Utc are never carried over.
                if (double.IsNaN(e.Zero)) e.Zero = ant.Zero;
                if (double.IsNaN(e.MajorPos)) e.MajorPos = ant.MajorPos;
                if (double.IsNaN(e.MajorNeg)) e.MajorNeg = ant.MajorNeg;
                if (double.IsNaN(e.Dom1)) e.Dom1 = ant.Dom1;
                if (double.IsNaN(e.Dom2)) e.Dom2 = ant.Dom2;
                e.Perfil ??= ant.Perfil;
            }
            // Assigning the new object publishes the merged snapshot at once, and clearing Aviso
            // marks the channel as live.
            c.Estado = e;
            c.Aviso = null;
            c.Avisar();
        }
        catch { /* mensaje raro: no debe tumbar el canal */ }
    }

    // ── historia (REST, autenticado) ──

    /// <summary>Cada cierto rato refresca la historia de cada activo, para los que llevan ATAS abierto horas o días.</summary>
    private static async Task BucleHistoria(CancellationToken ct)
    {
        // A cancellation returns immediately; any other error skips only that channel for this
        // round.
        while (!ct.IsCancellationRequested)
        {
            foreach (var c in Todos())
                try { await CargarHistoria(c, ct); }
                catch (OperationCanceledException) { return; }
                catch { /* el bucle del WebSocket ya pondrá el aviso */ }
            try { await Task.Delay(TimeSpan.FromSeconds(60), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private static async Task CargarHistoria(Canal c, CancellationToken ct)
    {
        long to = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Dias is clamped to 1..7, and three calendar days of margin are added before the result
        // is trimmed below; with Dias 2, the window is 5 days, or 432000 seconds.
        long from = to - Math.Max(1, Math.Min(7, c.Dias)) * 86400L - 3 * 86400L;
        var url = $"{Api}/v2/gammalito/history?ticker={Uri.EscapeDataString(c.Ticker)}&expiry={Uri.EscapeDataString(c.Expiry)}&from={from}&to={to}";
        // A 401 on the first attempt triggers one retry with a freshly forced login; with a key
        // configured, both attempts use the same key.
        for (int intento = 0; intento < 2; intento++)
        {
            var token = await Token(ct, intento > 0);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("Authorization", "Bearer " + token);
            using var r = await Http.SendAsync(req, ct);
            if (r.StatusCode == HttpStatusCode.Unauthorized && intento == 0) continue;
            // Any other failure leaves the previous Historia in place.
            if (!r.IsSuccessStatusCode) return;
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct));
            if (!doc.RootElement.TryGetProperty("history", out var hist) || hist.ValueKind != JsonValueKind.Array) return;
            var datos = hist.EnumerateArray().Select(x => new Muestra
            {
                Utc = DateTimeOffset.FromUnixTimeSeconds((long)D(x, "timestamp")).UtcDateTime,
                Zero = D(x, "zero_gamma"),
                Dom1 = D(x, "dominant_1"),
                Dom2 = D(x, "dominant_2"),
            }).OrderBy(m => m.Utc).ToList();
            // la ventana pedida puede dejar sesiones de más:
            // me quedo con los últimos Dias días bursátiles, Nueva York manda
            var dias = datos.Select(m => TimeZoneInfo.ConvertTimeFromUtc(m.Utc, Tiempo.Ny).Date)
                .Distinct().OrderByDescending(x => x).Take(c.Dias).ToHashSet();
            datos = datos.Where(m => dias.Contains(TimeZoneInfo.ConvertTimeFromUtc(m.Utc, Tiempo.Ny).Date)).ToList();
            // un zero gamma a más de un 3 % del dominante se descarta
            foreach (var m in datos)
            {
                // Uses Dom1 when present and Dom2 otherwise; a missing or non-positive dominant
                // skips the check.
                var dom = !double.IsNaN(m.Dom1) ? m.Dom1 : m.Dom2;
                if (double.IsNaN(dom) || dom <= 0) continue;
                // With a dominant of 5000, a zero of 5200 is 4 % away and becomes NaN, while 5100,
                // at 2 %, is kept.
                if (!double.IsNaN(m.Zero) && Math.Abs(m.Zero - dom) / dom > 0.03) m.Zero = double.NaN;
            }
            // The whole array is replaced through the volatile field, so readers never see a
            // partly filled history.
            c.Historia = datos.ToArray();
            c.HistoriaAt = DateTime.UtcNow;
            c.Avisar();
            break;
        }
    }

    private static string Str(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Missing or non-numeric fields become NaN, which Procesar's merge treats as not sent.
    /// </summary>
    private static double D(JsonElement o, string k) => o.TryGetProperty(k, out var v) ? Num(v) : double.NaN;

    private static double Num(JsonElement v) => v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN;
}
