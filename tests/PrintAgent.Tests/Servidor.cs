/*
 * Starts the stub print server as a child dotnet process on a free loopback port, with a 2 s batch
 * window and every test terminal's token passed in FA_PRINT_PROFILES. The fixture waits until the
 * server answers and kills it when the tests end. Tests enqueue jobs through POST /trabajos, run
 * the agent with ConAgente, and poll GET /resultados until every job has a result. ImpresoraTcp
 * acts as a loopback ESC/POS printer: it records each job's bytes and the arrival time of the
 * first byte, and it answers with a fixed text.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using BraraNix.PrintAgent;
using Xunit;

namespace PrintAgent.Tests;

/// <summary>
/// Holds only the fields of the server's result that the tests check.
/// </summary>
public sealed record Resultado(Guid Id, bool Exito, string? Error, string? ConfirmacionFiscal, DateTimeOffset? Iniciado);

/// <summary>
/// The server stand-in (stubs/PrintServer) on a free loopback port, with batches offered for 2 s.
/// </summary>
public sealed class Servidor : IAsyncLifetime
{
    /// <summary>
    /// 64 hex characters in mixed case, shared by every terminal; the tests derive invalid tokens
    /// by shortening it or by replacing a character.
    /// </summary>
    public const string Token = "0123456789abcdef0123456789abcdef0123456789ABCDEF0123456789ABCDEF";
    /// <summary>
    /// Eight terminals for a single server, so each test uses its own index.
    /// </summary>
    public readonly Guid[] Terminales = Enumerable.Range(0, 8).Select(_ => Guid.NewGuid()).ToArray();
    public readonly string Url = $"http://127.0.0.1:{PuertoLibre()}/";
    public readonly HttpClient Probador = new();
    private Process? proceso;

    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which is released again on Stop, so another
    /// process could take it before use.
    /// </summary>
    public static int PuertoLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    public AgentProfile Perfil(Guid terminal) => new(Url, terminal.ToString(), Token);

    /// <summary>
    /// Sends the same two headers that the stub's middleware checks on /print-agent routes.
    /// </summary>
    public HttpClient Cliente(Guid terminal)
    {
        var cliente = new HttpClient { BaseAddress = new Uri(Url) };
        cliente.DefaultRequestHeaders.Authorization = new("Bearer", Token);
        cliente.DefaultRequestHeaders.Add("X-Print-Terminal", terminal.ToString());
        return cliente;
    }

    /// <summary>
    /// The job bytes travel as Base64 strings, one per job, and the ids come back in the order of
    /// datos.
    /// </summary>
    public async Task<Guid[]> Encolar(Guid terminal, object impresora, bool confirmar, params byte[][] datos)
    {
        using var r = await Probador.PostAsJsonAsync(Url + "trabajos",
            new { terminal, impresora, datos = datos.Select(Convert.ToBase64String), confirmar });
        return (await r.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<Guid[]>())!;
    }

    /// <summary>
    /// Polls every 100 ms for up to 30 s and returns results in the order of ids, so callers can
    /// compare them by position.
    /// </summary>
    public async Task<Resultado[]> Resultados(params Guid[] ids)
    {
        for (var espera = Stopwatch.StartNew(); espera.Elapsed < TimeSpan.FromSeconds(30); await Task.Delay(100))
        {
            var todos = (await Probador.GetFromJsonAsync<Resultado[]>(Url + "resultados"))!;
            if (ids.All(id => todos.Any(t => t.Id == id))) return ids.Select(id => todos.Single(t => t.Id == id)).ToArray();
        }
        throw new TimeoutException("Sin resultado.");
    }

    /// <summary>
    /// Runs the agent for the terminal as Program does until the jobs have results, then stops it
    /// as Ctrl+C does.
    /// </summary>
    public async Task<Resultado[]> ConAgente(Guid terminal, params Guid[] ids)
    {
        using var parar = new CancellationTokenSource();
        // Uses the isolated Windows provider, which writes into WINSPOOL_DIR, instead of
        // WindowsPrintProvider.
        var agente = AgentHost.Run([Perfil(terminal)], [new TcpPrintProvider(), new IsolatedWindowsPrintProvider()], parar.Token);
        try { return await Resultados(ids); }
        finally
        {
            parar.Cancel();
            // Cancelling must make Run finish with exit code 0.
            Assert.Equal(0, await agente);
        }
    }

    public async Task InitializeAsync()
    {
        // Standard output is redirected and drained (below) so that the child never blocks on a
        // full pipe.
        var inicio = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        // PrintServer.dll must sit in the test output folder.
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "PrintServer.dll"), "--urls", Url, "--Ventana=2" })
            inicio.ArgumentList.Add(a);
        inicio.Environment["FA_PRINT_PROFILES"] = JsonSerializer.Serialize(Terminales.Select(Perfil));
        proceso = Process.Start(inicio)!;
        proceso.OutputDataReceived += (_, _) => { };
        proceso.BeginOutputReadLine();
        // Retries up to 100 times, 100 ms apart; after that the connection error escapes and the
        // fixture fails.
        for (var i = 0; ; i++)
        {
            try { await Probador.GetStringAsync(Url + "resultados"); return; }
            catch (HttpRequestException) when (i < 100) { await Task.Delay(100); }
        }
    }

    public Task DisposeAsync()
    {
        proceso?.Kill();
        return Task.CompletedTask;
    }
}

/// <summary>
/// A network printer on loopback: reads each job to the end, answers and closes, slowly enough for
/// overlapping jobs to show.
/// </summary>
public sealed class ImpresoraTcp : IDisposable
{
    private readonly TcpListener escucha = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Count of connections open at once, changed only under the lock on Recibidos.
    /// </summary>
    private int abiertas;
    public readonly List<(byte[] Datos, DateTimeOffset PrimerByte)> Recibidos = [];
    public int MaximoSimultaneas;

    public ImpresoraTcp(string respuesta)
    {
        escucha.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var conexion = await escucha.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using var c = conexion;
                    lock (Recibidos) MaximoSimultaneas = Math.Max(MaximoSimultaneas, ++abiertas);
                    var flujo = c.GetStream();
                    var datos = new MemoryStream();
                    // The first byte is read on its own, so momento marks its arrival before the
                    // rest is copied.
                    datos.WriteByte((byte)flujo.ReadByte());
                    var momento = DateTimeOffset.UtcNow;
                    // Reads until the agent closes its sending side, so the agent must do that
                    // before it can get the reply.
                    await flujo.CopyToAsync(datos);
                    // Holds the connection for 300 ms so that overlapping jobs would be seen.
                    await Task.Delay(300);
                    // The reply goes out only after all the data has been read; an empty reply
                    // sends nothing.
                    await flujo.WriteAsync(System.Text.Encoding.UTF8.GetBytes(respuesta));
                    lock (Recibidos) { Recibidos.Add((datos.ToArray(), momento)); abiertas--; }
                });
            }
        });
    }

    /// <summary>
    /// A printer description in the form the server stores as a job's printer snapshot.
    /// </summary>
    public object Impresora => new { provider = "TCP_ESC_POS", direccion = "127.0.0.1", puerto = ((IPEndPoint)escucha.LocalEndpoint).Port };

    public void Dispose() => escucha.Stop();
}
