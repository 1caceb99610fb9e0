// Stand-in for the back-end print server, for trying and testing the agent on this machine. It
// keeps its queue in memory and serves the agent's wire contract: jobs with leases, results,
// batches held for confirmation and the SignalR notices. POST /trabajos and GET /resultados are
// for the tester only. Terminals and tokens come as for the agent: FA_PRINT_PROFILES, or
// FA_PRINT_TERMINAL + FA_PRINT_TOKEN. "--Ventana=N" sets the seconds a batch is offered (60).
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

// Keeps jobs, batches and results in three lists that all share the lock on cola, and sends the
// count of a terminal's queued jobs to its SignalR group after jobs enter its queue. A job is
// handed out once its Vence has passed, which is at once for a new job because Vence starts at its
// default. Taking a job gives it a fresh lease and sets Vence two minutes ahead, so a job with no
// accepted result is handed out again after that. Only a result that carries the newest lease
// removes the job from the queue.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var ventana = TimeSpan.FromSeconds(app.Configuration.GetValue("Ventana", 60.0));
var tokens = (Environment.GetEnvironmentVariable("FA_PRINT_PROFILES") is { } perfiles
        ? JsonSerializer.Deserialize<Perfil[]>(perfiles, JsonSerializerOptions.Web)!
        : [new Perfil(Environment.GetEnvironmentVariable("FA_PRINT_TERMINAL") ?? "", Environment.GetEnvironmentVariable("FA_PRINT_TOKEN") ?? "")])
    .ToDictionary(p => Guid.Parse(p.Terminal), p => p.Token);
var cola = new List<Trabajo>();
var lotes = new List<Lote>();
var resultados = new List<Resultado>();
var hub = app.Services.GetRequiredService<IHubContext<Avisos>>();

Task Avisar(Guid terminal)
{
    int disponibles;
    lock (cola) disponibles = cola.Count(t => t.Terminal == terminal);
    return hub.Clients.Group(terminal.ToString()).SendAsync("trabajosDisponibles", disponibles);
}
Guid Terminal(HttpContext c) => Guid.Parse(c.Request.Headers["X-Print-Terminal"]!);

app.Use(async (c, siguiente) =>
{
    if (c.Request.Path.StartsWithSegments("/print-agent")
        && !(Guid.TryParse(c.Request.Headers["X-Print-Terminal"], out var t) && tokens.TryGetValue(t, out var token)
            && c.Request.Headers.Authorization == "Bearer " + token))
    {
        c.Response.StatusCode = 401;
        return;
    }
    await siguiente();
});
app.MapHub<Avisos>("/print-agent/avisos");

app.MapPost("/print-agent/tomar", (PedidoTomar pedido, HttpContext c) =>
{
    var terminal = Terminal(c);
    if (pedido.ImpresorasWindows is { } lista)
        app.Logger.LogInformation("Impresoras de Windows de {Terminal}: {Lista}", terminal, string.Join(", ", lista));
    lock (cola)
    {
        var trabajo = cola.FirstOrDefault(t => t.Terminal == terminal && t.Vence < DateTimeOffset.UtcNow);
        if (trabajo is null) return Results.NoContent();
        trabajo.Concesion = Guid.NewGuid();
        trabajo.Vence = DateTimeOffset.UtcNow.AddMinutes(2);
        return Results.Ok(new { trabajo.Id, trabajo.Concesion, trabajo.ImpresoraSnapshot, trabajo.Datos });
    }
});

app.MapPost("/print-agent/{id:guid}/iniciar", (Guid id, PedidoConcesion pedido) =>
{
    lock (cola)
    {
        // Only the newest lease of a job still waiting for its result may print.
        var trabajo = cola.FirstOrDefault(t => t.Id == id && t.Concesion == pedido.Concesion);
        if (trabajo is null) return Results.Conflict();
        trabajo.Iniciado = DateTimeOffset.UtcNow;
        return Results.Ok();
    }
});

app.MapPost("/print-agent/{id:guid}/resultado", (Guid id, Resultado resultado) =>
{
    lock (cola)
    {
        var trabajo = cola.FirstOrDefault(t => t.Id == id && t.Concesion == resultado.Concesion);
        if (trabajo is null) return Results.Conflict();
        cola.Remove(trabajo);
        resultados.Add(resultado = resultado with { Id = id, Iniciado = trabajo.Iniciado });
    }
    app.Logger.LogInformation("Resultado {Id}: exito={Exito} error={Error} confirmacion={Confirmacion}",
        id, resultado.Exito, resultado.Error, resultado.ConfirmacionFiscal);
    return Results.Ok();
});

app.MapPost("/print-agent/lote", (PedidoLote pedido, HttpContext c) =>
{
    var terminal = Terminal(c);
    lock (cola)
    {
        // A batch whose window closed unanswered is offered again, to whichever session asks.
        var lote = lotes.FirstOrDefault(l => l.Terminal == terminal && l.Vence < DateTimeOffset.UtcNow);
        if (lote is null) return Results.NoContent();
        lote.Sesion = pedido.SesionAgente;
        lote.Vence = DateTimeOffset.UtcNow + ventana;
        return Results.Ok(new { lote.Id, Cantidad = lote.Trabajos.Count, lote.Vence });
    }
});

app.MapPost("/print-agent/lote/{id:guid}", async (Guid id, PedidoLote pedido, HttpContext c) =>
{
    lock (cola)
    {
        var lote = lotes.FirstOrDefault(l => l.Id == id && l.Sesion == pedido.SesionAgente && l.Vence >= DateTimeOffset.UtcNow);
        if (lote is null) return Results.Conflict();
        lotes.Remove(lote);
        if (pedido.Aprobado) cola.AddRange(lote.Trabajos);
    }
    app.Logger.LogInformation("Lote {Id} {Respuesta}", id, pedido.Aprobado ? "aprobado" : "rechazado");
    if (pedido.Aprobado) await Avisar(Terminal(c));
    return Results.Ok();
});

app.MapPost("/trabajos", async (PedidoTrabajos pedido) =>
{
    var trabajos = pedido.Datos.Select(d => new Trabajo(Guid.NewGuid(), pedido.Terminal, pedido.Impresora.GetRawText(), d)).ToList();
    lock (cola)
    {
        if (pedido.Confirmar) lotes.Add(new Lote(Guid.NewGuid(), pedido.Terminal, trabajos));
        else cola.AddRange(trabajos);
    }
    if (!pedido.Confirmar) await Avisar(pedido.Terminal);
    return Results.Ok(trabajos.Select(t => t.Id));
});

app.MapGet("/resultados", () => { lock (cola) return resultados.ToList(); });

app.Run();

record Perfil(string Terminal, string Token);
record PedidoTomar(string[]? ImpresorasWindows);
record PedidoConcesion(Guid Concesion);
record PedidoLote(Guid SesionAgente, bool Aprobado);
record PedidoTrabajos(Guid Terminal, JsonElement Impresora, string[] Datos, bool Confirmar);
record Resultado(Guid Id, Guid Concesion, bool Exito, string? Error, string? ConfirmacionFiscal, DateTimeOffset? Iniciado);

record Trabajo(Guid Id, Guid Terminal, string ImpresoraSnapshot, string Datos)
{
    public Guid Concesion { get; set; }
    public DateTimeOffset Vence { get; set; }
    public DateTimeOffset? Iniciado { get; set; }
}

record Lote(Guid Id, Guid Terminal, List<Trabajo> Trabajos)
{
    public Guid Sesion { get; set; }
    public DateTimeOffset Vence { get; set; }
}

// Joins each agent connection to its terminal's group, so notices reach only that terminal.
class Avisos : Hub
{
    public override Task OnConnectedAsync() => Groups.AddToGroupAsync(Context.ConnectionId,
        Guid.Parse(Context.GetHttpContext()!.Request.Headers["X-Print-Terminal"]!).ToString());
}
