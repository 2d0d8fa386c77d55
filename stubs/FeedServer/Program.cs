/*
 * Stand-in for the gamma-exposure service, which can't be reached here: a small ASP.NET Core app on
 * 127.0.0.1 that answers what TalnevanFeed calls (login, minute history, the WebSocket stream) from
 * a JSON data file with `users` and `snapshots`. Each snapshot's timestamp in the file is seconds
 * relative to the server's start (negative is the past) and becomes Unix seconds on loading, so one
 * file serves on any day. On subscribe the stream sends the channel's latest snapshot at or before
 * now, with the fields that snapshot leaves out taken from the earlier ones, then each later
 * snapshot once its time has come.
 *
 *   dotnet run --project stubs/FeedServer -- DATAFILE --urls http://127.0.0.1:5080
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

var datos = JsonNode.Parse(File.ReadAllText(args[0]));
var inicio = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
long Ahora() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

var usuarios = datos["users"]?.AsArray().Select(u => u.AsObject()).ToList() ?? new();
var instantaneas = (datos["snapshots"]?.AsArray() ?? new JsonArray()).Select(s =>
{
    var d = s["data"]?.DeepClone().AsObject() ?? new JsonObject();
    var ts = inicio + (long)Math.Round(d["timestamp"]?.GetValue<double>() ?? 0);
    d["timestamp"] = ts;
    return (Ticker: (string)s["ticker"], Expiry: (string)s["expiry"], Ts: ts, Data: d);
}).OrderBy(s => s.Ts).ToList();
// token → correo, y la conexión más nueva de cada correo
var tokens = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
var sesiones = new Dictionary<string, Conexion>();

// Las instantáneas de un canal, en orden de tiempo.
IEnumerable<(string Ticker, string Expiry, long Ts, JsonObject Data)> DelCanal(string ticker, string expiry) =>
    instantaneas.Where(s => s.Ticker == ticker && s.Expiry == expiry);

JsonObject Usuario(string email) => usuarios.FirstOrDefault(u => (string)u["email"] == email);

// El estado de un canal hasta un instante: cada campo, el de la última instantánea que lo trae.
JsonObject Estado(string ticker, string expiry, long hasta)
{
    var d = new JsonObject();
    foreach (var s in DelCanal(ticker, expiry).Where(s => s.Ts <= hasta))
        foreach (var (k, v) in s.Data)
            d[k] = v?.DeepClone();
    return d.Count == 0 ? null : d;
}

JsonObject Mensaje(string ticker, string expiry, JsonObject d) =>
    new() { ["type"] = "gammalito", ["ticker"] = ticker, ["expiry"] = expiry, ["data"] = d };

var builder = WebApplication.CreateBuilder(args.Skip(1).ToArray());
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

app.MapPost("/v1/users/login", (Login l) =>
{
    if (string.IsNullOrEmpty(l.email) || string.IsNullOrEmpty(l.password))
        return Results.BadRequest();
    if ((string)Usuario(l.email)?["password"] != l.password)
        return Results.Unauthorized();
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = l.email;
    return Results.Ok(new { access_token = token, expires_at = DateTime.UtcNow.AddHours(12).ToString("o") });
});

app.MapGet("/v2/gammalito/history", (HttpRequest req, string ticker, string expiry, long from, long to) =>
{
    var auth = req.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ") || !tokens.ContainsKey(auth[7..]))
        return Results.Unauthorized();
    var historia = new JsonArray();
    foreach (var s in DelCanal(ticker, expiry).Where(s => s.Ts >= from && s.Ts <= to))
    {
        var m = new JsonObject();
        foreach (var k in new[] { "timestamp", "zero_gamma", "dominant_1", "dominant_2" })
            if (s.Data[k] != null)
                m[k] = s.Data[k].DeepClone();
        historia.Add(m);
    }
    return Results.Ok(new JsonObject { ["history"] = historia });
});

app.Map("/v2/stream", async (HttpContext ctx, string token) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest)
    {
        ctx.Response.StatusCode = 400;
        return;
    }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var email = tokens.GetValueOrDefault(token ?? "");
    var u = email == null ? null : Usuario(email);
    if (u == null || u["active"]?.GetValue<bool>() == false)
    {
        try { await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "sin suscripción activa", new CancellationTokenSource(5000).Token); } catch { }
        return;
    }

    var con = new Conexion(ws);
    Conexion vieja;
    lock (sesiones)
    {
        sesiones.TryGetValue(email, out vieja);
        sesiones[email] = con;
    }
    if (vieja != null)
    {
        await vieja.Enviar(new JsonObject { ["type"] = "error", ["code"] = "SESSION_CONFLICT", ["message"] = "sesión abierta en otro sitio" });
        await vieja.Cerrar((WebSocketCloseStatus)4001, "SESSION_CONFLICT");
    }

    // Cada segundo manda, de cada canal suscrito, las instantáneas cuyo momento ha llegado.
    _ = Task.Run(async () =>
    {
        while (ws.State == WebSocketState.Open)
        {
            await Task.Delay(1000);
            var ahora = Ahora();
            List<KeyValuePair<(string, string), long>> canales;
            lock (con.Canales)
            {
                canales = con.Canales.ToList();
                foreach (var c in canales)
                    con.Canales[c.Key] = ahora;
            }
            foreach (var ((ticker, expiry), desde) in canales)
                foreach (var s in DelCanal(ticker, expiry).Where(s => s.Ts > desde && s.Ts <= ahora))
                    await con.Enviar(Mensaje(ticker, expiry, s.Data.DeepClone().AsObject()));
        }
    });

    var buf = new byte[16 * 1024];
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var res = await ws.ReceiveAsync(buf, ctx.RequestAborted);
            if (res.MessageType == WebSocketMessageType.Close)
                break;
            var msg = JsonNode.Parse(Encoding.UTF8.GetString(buf, 0, res.Count));
            var canal = ((string)msg["ticker"], (string)msg["expiry"]);
            if ((string)msg["stream"] != "gammalito")
                continue;
            if ((string)msg["type"] == "subscribe")
            {
                var ahora = Ahora();
                lock (con.Canales)
                    con.Canales[canal] = ahora;
                if (Estado(canal.Item1, canal.Item2, ahora) is { } d)
                    await con.Enviar(Mensaje(canal.Item1, canal.Item2, d));
            }
            else if ((string)msg["type"] == "unsubscribe")
                lock (con.Canales)
                    con.Canales.Remove(canal);
        }
    }
    catch { /* el cliente se fue sin cerrar */ }
    lock (sesiones)
        if (sesiones.GetValueOrDefault(email) == con)
            sesiones.Remove(email);
});

app.Run();

record Login(string email, string password, string company_id);

/// <summary>Una conexión del stream: sus canales (con lo último enviado de cada uno) y un envío a la vez.</summary>
class Conexion(WebSocket ws)
{
    public readonly Dictionary<(string, string), long> Canales = new();
    private readonly SemaphoreSlim _envio = new(1, 1);

    public Task Enviar(JsonNode msg) =>
        Uno(() => ws.SendAsync(Encoding.UTF8.GetBytes(msg.ToJsonString()), WebSocketMessageType.Text, true, default));

    public Task Cerrar(WebSocketCloseStatus estado, string motivo) => Uno(() => ws.CloseOutputAsync(estado, motivo, default));

    private async Task Uno(Func<Task> envio)
    {
        await _envio.WaitAsync();
        try { await envio(); }
        catch { /* la conexión ya no está */ }
        finally { _envio.Release(); }
    }
}
