/*
 * Validates agent profiles read from JSON and runs one polling loop per terminal. All loops share
 * one coordinator that makes printing to the same destination take turns. AgentHost.ReadProfiles
 * must accept the profiles before AgentHost.Run, which takes a named mutex per terminal so a
 * terminal that already has an agent in this session is skipped. Each AgentRunner loop long-polls
 * the server for jobs, refreshes the Windows printer list in the background, and hands each job to
 * a delivery task that is not awaited. When a delivery task finishes, it reports its outcome and
 * wakes the notification waiter.
 */
namespace BraraNix.PrintAgent;

using System.Net.Http.Json;

public sealed record AgentProfile(string Servidor, string Terminal, string Token);

public static class AgentHost
{
    /// <summary>
    /// Deserializes with web defaults (camelCase, case-insensitive property names) and throws
    /// InvalidOperationException on any rule breach instead of returning a partial list.
    /// </summary>
    public static AgentProfile[] ReadProfiles(string json)
    {
        var profiles = System.Text.Json.JsonSerializer.Deserialize<AgentProfile[]>(
            json, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))
            ?? [];
        // A null or empty array is rejected, so callers get at least one profile.
        if (profiles.Length < 1) throw new InvalidOperationException();
        foreach (var profile in profiles)
        {
            if (profile is null || !Uri.TryCreate(profile.Servidor, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))
                || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.AbsolutePath != "/"
                || !Guid.TryParse(profile.Terminal, out _)
                || profile.Token is null || !System.Text.RegularExpressions.Regex.IsMatch(profile.Token, @"\A[0-9a-fA-F]{64}\z"))
                throw new InvalidOperationException();
        }
        if (profiles.Select(p => (new Uri(p.Servidor).AbsoluteUri, Guid.Parse(p.Terminal))).Distinct().Count() != profiles.Length)
            throw new InvalidOperationException();
        return profiles;
    }

    /// <summary>
    /// Returns 3 when no profile could claim its terminal, otherwise 0 after every runner ends; a
    /// runner exception propagates through WhenAll.
    /// </summary>
    public static async Task<int> Run(IReadOnlyList<AgentProfile> perfiles, IPrintProvider[] providers, CancellationToken ct)
    {
        // One coordinator is shared by all runners, so two terminals printing to the same device
        // still take turns.
        using var coordinador = new CoordinatedPrintProvider(providers);
        var instancias = new List<System.Threading.Mutex>();
        var tareas = new List<Task>();
        try
        {
            foreach (var perfil in perfiles)
            {
                // The name uses the Guid's "N" form, so any spelling of one terminal maps to the
                // same mutex.
                var mutex = new System.Threading.Mutex(false, "BraraNix.PrintAgent." + Guid.Parse(perfil.Terminal).ToString("N"), out var creado);
                // An existing mutex means another agent holds this terminal; only this profile is
                // skipped and the others still start.
                if (!creado)
                {
                    mutex.Dispose();
                    Console.Error.WriteLine("Ya existe un agente para este terminal en esta sesión.");
                    continue;
                }
                // Mutexes stay open until every runner ends; the finally block then releases the
                // terminals for later agents.
                instancias.Add(mutex);
                tareas.Add(Task.Run(() => AgentRunner.Run(new Uri(perfil.Servidor), perfil.Token, perfil.Terminal, [coordinador], ct)));
            }
            if (tareas.Count == 0) return 3;
            await Task.WhenAll(tareas);
            return 0;
        }
        finally { foreach (var instancia in instancias) instancia.Dispose(); }
    }
}

public static class AgentRunner
{
    private sealed record AgentJob(Guid Id, Guid Concesion, string ImpresoraSnapshot, string Datos);

    public static async Task Run(Uri uri, string token, string terminal, IPrintProvider[] providers, CancellationToken ct)
    {
        // Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode instead of
        // being chased.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        client.DefaultRequestHeaders.Add("X-Print-Terminal", terminal);
        // Disposed at method exit, after the final WhenAll, because pending deliveries still call
        // Wake on it.
        await using var notifications = new PrintNotifications(uri, token, terminal, ct);
        // Holds the last successful printer read; catalogoPendiente marks it as not yet accepted
        // by the server.
        IReadOnlyList<string>? impresorasWindows = null;
        // MinValue makes the first pass start a read at once.
        var proximaLecturaImpresoras = DateTimeOffset.MinValue;
        var catalogoPendiente = false;
        Task<IReadOnlyList<string>>? lecturaImpresoras = null;
        var envios = new List<Task>();
        Console.WriteLine("BraraNix Print Agent activo. Ctrl+C para salir.");
        while (!ct.IsCancellationRequested)
        {
            try
            {
                envios.RemoveAll(x => x.IsCompleted);
                // At most 16 deliveries run at once; at the cap the loop waits for one to finish
                // before taking more work.
                if (envios.Count >= 16) { await Task.WhenAny(envios).WaitAsync(ct); continue; }
                // A finished read is collected. On failure the previous list is kept, and either
                // way the next read is scheduled 30 s later.
                if (lecturaImpresoras?.IsCompleted == true)
                {
                    try { impresorasWindows = await lecturaImpresoras; catalogoPendiente = true; }
                    catch (Exception) { Console.Error.WriteLine("No se pudo actualizar la lista de impresoras de Windows; se conserva la lista anterior."); }
                    lecturaImpresoras = null;
                    proximaLecturaImpresoras = DateTimeOffset.UtcNow.AddSeconds(30);
                }
                if (lecturaImpresoras is null && DateTimeOffset.UtcNow >= proximaLecturaImpresoras)
                    lecturaImpresoras = Task.Run(WindowsPrintProvider.InstalledPrinters);
                var reloj = System.Diagnostics.Stopwatch.StartNew();
                // The printer list is sent only until a success response acknowledges it, and null
                // after that.
                using var respuesta = await client.PostAsJsonAsync("/print-agent/tomar", new { impresorasWindows = catalogoPendiente ? impresorasWindows : null, catalogoWindows = true }, ct);
                if (reloj.Elapsed.TotalSeconds >= 3) Console.WriteLine($"Recoger trabajo: {reloj.Elapsed.TotalSeconds:F1} s (servidor/red).");
                if (respuesta.IsSuccessStatusCode) catalogoPendiente = false;
                // 204 means no job; the loop waits for a push, a Wake from a finished delivery, or
                // the 30 s cap in Wait.
                if (respuesta.StatusCode == System.Net.HttpStatusCode.NoContent) { await notifications.Wait(ct); continue; }
                respuesta.EnsureSuccessStatusCode();
                var trabajo = await respuesta.Content.ReadFromJsonAsync<AgentJob>(ct) ?? throw new InvalidOperationException("Trabajo vacío.");
                // The delivery is not awaited, so the loop can take the next job right away.
                envios.Add(EntregarAsync(trabajo));
                async Task EntregarAsync(AgentJob trabajo)
                {
                    try
                    {
                        var exito = false; string? error = null;
                        string? confirmacion = null;
                        var reloj = System.Diagnostics.Stopwatch.StartNew();
                        try
                        {
                            var impresora = System.Text.Json.JsonSerializer.Deserialize<Printer>(trabajo.ImpresoraSnapshot,
                                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)) ?? throw new InvalidOperationException("Impresora sin configuración.");
                            // SingleOrDefault throws if two providers match; that exception lands
                            // in the same catch and becomes the reported error.
                            var proveedor = providers.SingleOrDefault(p => p.CanHandle(impresora)) ?? throw new InvalidOperationException("Este agente no admite la conexión de la impresora.");
                            var bytes = Convert.FromBase64String(trabajo.Datos);
                            // The provider gets a callback that posts the job's Concesion to the
                            // iniciar endpoint; a failing status throws out of Print and the job
                            // is reported as failed.
                            confirmacion = await proveedor.Print(impresora, bytes, async () =>
                            {
                                using var respuesta = await client.PostAsJsonAsync($"/print-agent/{trabajo.Id}/iniciar", new { trabajo.Concesion }, ct);
                                respuesta.EnsureSuccessStatusCode();
                            }, ct);
                            exito = true;
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException) { error = ex is IOException ? "Falló la comunicación con la impresora." : ex.Message; }
                        // Posted on failure too, with exito false and the error text.
                        using var resultado = await client.PostAsJsonAsync($"/print-agent/{trabajo.Id}/resultado", new { trabajo.Concesion, exito, error, confirmacion }, ct);
                        resultado.EnsureSuccessStatusCode();
                        Console.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} Trabajo {trabajo.Id}: {(exito ? "entregado al transporte" : "ver cola")} · envío/confirmación {reloj.Elapsed.TotalSeconds:F1} s");
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
                    catch (Exception) { Console.Error.WriteLine("No se pudo completar la comunicación. Se conserva el estado en la cola."); }
                    finally { notifications.Wake(); }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception) { Console.Error.WriteLine("No se pudo completar la comunicación. Se conserva el estado en la cola."); try { await Task.Delay(5_000, ct); } catch (OperationCanceledException) { break; } }
        }
        await Task.WhenAll(envios);
    }
}

/// <summary>
/// Makes printing to the same destination take turns by giving each key its own SemaphoreSlim. A
/// semaphore is created on first use and kept until Dispose.
/// </summary>
public sealed class CoordinatedPrintProvider(IPrintProvider[] providers) : IPrintProvider, IDisposable
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.SemaphoreSlim> turnos = new(StringComparer.OrdinalIgnoreCase);
    public bool CanHandle(Printer printer) => providers.Any(p => p.CanHandle(printer));
    public async Task<string?> Print(Printer printer, byte[] data, Func<Task>? authorizeSending, CancellationToken ct)
    {
        var destino = printer.Direccion.Trim();
        if (System.Net.IPAddress.TryParse(destino, out var ip)) destino = ip.ToString();
        var clave = printer.Provider + ":" + destino + (printer.Provider == "TCP_ESC_POS" ? ":" + printer.Puerto : "");
        var turno = turnos.GetOrAdd(clave, _ => new System.Threading.SemaphoreSlim(1));
        // After 20 s without a turn this throws IOException, which the runner reports as a printer
        // communication failure.
        if (!await turno.WaitAsync(TimeSpan.FromSeconds(20), ct)) throw new IOException("Falló la comunicación con la impresora.");
        // The turn is released even if the provider throws.
        try { var proveedor = providers.Single(p => p.CanHandle(printer)); return await Task.Run(() => proveedor.Print(printer, data, authorizeSending, ct), ct); }
        finally { turno.Release(); }
    }
    public void Dispose() { foreach (var turno in turnos.Values) turno.Dispose(); }
}
