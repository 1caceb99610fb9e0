/*
 * Validates agent profiles and runs one polling loop per terminal against its print server.
 * AgentHost.ReadProfiles parses and checks the JSON profile list. AgentHost.Run claims a named
 * mutex for each terminal and starts an AgentRunner.Run for it. All runners share one
 * CoordinatedPrintProvider, so jobs for the same printer take turns across terminals. Each runner
 * posts to /print-agent/tomar and hands any returned job to a background task that prints it and
 * posts the result, while it also refreshes the Windows printer list and checks for pending
 * batches. Cancelling the shared token ends each loop once its in-flight jobs finish.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace BraraNix.PrintAgent;

public sealed record AgentProfile(string Servidor, string Terminal, string Token);

public static class AgentHost
{
    /// <summary>
    /// Throws InvalidOperationException for a null or empty array, a null entry or any field that
    /// fails the checks below; web defaults make property names case-insensitive.
    /// </summary>
    public static AgentProfile[] ReadProfiles(string json)
    {
        var profiles = JsonSerializer.Deserialize<AgentProfile[]>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? Array.Empty<AgentProfile>();
        if (profiles.Length < 1) throw new InvalidOperationException();
        foreach (var profile in profiles)
        {
            if (profile is null || !Uri.TryCreate(profile.Servidor, UriKind.Absolute, out var uri)
                || (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback))
                || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0
                || uri.AbsolutePath != "/" || !Guid.TryParse(profile.Terminal, out _)
                || profile.Token is null || !Regex.IsMatch(profile.Token, @"\A[0-9a-fA-F]{64}\z"))
                throw new InvalidOperationException();
        }
        if (profiles.Select(p => (new Uri(p.Servidor).AbsoluteUri, Guid.Parse(p.Terminal))).Distinct().Count() != profiles.Length)
            throw new InvalidOperationException();
        return profiles;
    }

    /// <summary>
    /// Returns 3 when no terminal could be claimed, otherwise 0 once every runner has ended.
    /// </summary>
    public static async Task<int> Run(IReadOnlyList<AgentProfile> perfiles, IPrintProvider[] providers,
        CancellationToken ct)
    {
        var instancias = new List<Mutex>();
        var ejecuciones = new List<Task>();
        // The coordinator is the only provider each runner gets, so two terminals that print to
        // one device still take turns.
        using var coordinador = new CoordinatedPrintProvider(providers);
        try
        {
            foreach (var perfil in perfiles)
            {
                // With no Global\ prefix the mutex is scoped to the current Windows session; if it
                // already exists, that terminal is skipped and the others still start.
                var instancia = new Mutex(false,
                    @"BraraNix.PrintAgent." + Guid.Parse(perfil.Terminal).ToString("N"), out var nueva);
                if (!nueva)
                {
                    instancia.Dispose();
                    Console.Error.WriteLine("Ya existe un agente para este terminal en esta sesión.");
                    continue;
                }
                instancias.Add(instancia);
                ejecuciones.Add(Task.Run(() => AgentRunner.Run(new Uri(perfil.Servidor), perfil.Token,
                    perfil.Terminal, new[] { coordinador }, ct)));
            }
            if (ejecuciones.Count == 0) return 3;
            await Task.WhenAll(ejecuciones);
            return 0;
        }
        finally
        {
            foreach (var instancia in instancias) instancia.Dispose();
        }
    }
}

public static class AgentRunner
{
    /// <summary>
    /// Shows a confirmation dialog for the server host and batch count, then calls
    /// notifications.Wake; any failure other than requested cancellation is logged and swallowed.
    /// </summary>
    private static async Task PrintNextBatch(HttpClient client, Guid sesionAgente, Uri uri, PrintNotifications notifications, CancellationToken ct)
    {
        try
        {
            await PendingPrintBatches.Check(client, sesionAgente,
                (cantidad, ventanaCancelada) => PrintDialogs.Confirm(uri.Host, cantidad, ventanaCancelada), ct);
            notifications.Wake();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception) { await Console.Error.WriteLineAsync("No se pudo consultar el lote pendiente de impresión."); }
    }

    private sealed record AgentJob(Guid Id, Guid Concesion, string ImpresoraSnapshot, string Datos);
    /// <summary>
    /// A redirect is not followed, so it counts as a non-success status; the loop runs until ct is
    /// cancelled, then awaits every job task.
    /// </summary>
    public static async Task Run(Uri uri, string token, string terminal, IPrintProvider[] providers, CancellationToken ct)
    {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        client.DefaultRequestHeaders.Add("X-Print-Terminal", terminal);
        await using var notifications = new PrintNotifications(uri, token, terminal, ct);
        IReadOnlyList<string>? impresorasWindows = null;
        var proximaLecturaImpresoras = DateTimeOffset.MinValue;
        var catalogoPendiente = false;
        Task<IReadOnlyList<string>>? lecturaImpresoras = null;
        // Sent with each take and batch check; replaced after two minutes without a successful
        // take, but only while no batch check is running.
        var sesionAgente = Guid.NewGuid();
        var ultimaConexion = DateTimeOffset.UtcNow;
        Task? consultaLote = null;
        Task? avisoPendiente = null;
        var avisoLock = new object();
        var siguienteAviso = DateTimeOffset.MinValue;
        var siguienteConsulta = DateTimeOffset.MinValue;
        // When 16 job tasks are in flight, the loop waits for one to finish before taking more
        // work.
        const int maximoEnVuelo = 16;
        var envios = new List<Task>();
        await Console.Out.WriteLineAsync("BraraNix Print Agent activo. Ctrl+C para salir.");
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (DateTimeOffset.UtcNow - ultimaConexion > TimeSpan.FromMinutes(2) && (consultaLote is null || consultaLote.IsCompleted))
                {
                    sesionAgente = Guid.NewGuid();
                    ultimaConexion = DateTimeOffset.UtcNow;
                }
                if ((consultaLote is null || consultaLote.IsCompleted) && DateTimeOffset.UtcNow >= siguienteConsulta)
                {
                    // Batch checks start at most every 15 seconds and do not overlap.
                    siguienteConsulta = DateTimeOffset.UtcNow.AddSeconds(15);
                    consultaLote = PrintNextBatch(client, sesionAgente, uri, notifications, ct);
                }
                envios.RemoveAll(x => x.IsCompleted);
                if (envios.Count >= maximoEnVuelo)
                {
                    await Task.WhenAny(envios).WaitAsync(ct);
                    continue;
                }
                // A finished read replaces the list and flags it for sending, while a failed read
                // keeps the old list; either way the next read starts 30 seconds later.
                if (lecturaImpresoras is { IsCompleted: true })
                {
                    try
                    {
                        impresorasWindows = await lecturaImpresoras;
                        catalogoPendiente = true;
                    }
                    catch (Exception) { await Console.Error.WriteLineAsync("No se pudo actualizar la lista de impresoras de Windows; se conserva la lista anterior."); }
                    lecturaImpresoras = null;
                    proximaLecturaImpresoras = DateTimeOffset.UtcNow.AddSeconds(30);
                }
                if (lecturaImpresoras is null && DateTimeOffset.UtcNow >= proximaLecturaImpresoras)
                    lecturaImpresoras = Task.Run(WindowsPrintProvider.InstalledPrinters);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // The flag clears only on a success status, so a failed take sends the same list
                // again.
                using var response = await client.PostAsJsonAsync("/print-agent/tomar",
                    new { ImpresorasWindows = catalogoPendiente ? impresorasWindows : null, Fiscal = true, SesionAgente = sesionAgente }, ct);
                if (watch.Elapsed.TotalSeconds >= 3) await Console.Out.WriteLineAsync($"Recoger trabajo: {watch.Elapsed.TotalSeconds:F1} s (servidor/red).");
                if (response.IsSuccessStatusCode)
                {
                    catalogoPendiente = false;
                    ultimaConexion = DateTimeOffset.UtcNow;
                }
                // 204 means there is no work, so the loop waits in notifications.Wait; any other
                // non-success status throws, is logged, and is followed by a 5 second pause.
                if (response.StatusCode == System.Net.HttpStatusCode.NoContent) { await notifications.Wait(ct); continue; }
                response.EnsureSuccessStatusCode();
                var trabajo = await response.Content.ReadFromJsonAsync<AgentJob>(ct) ?? throw new InvalidOperationException("Trabajo vacío.");
                envios.Add(ProcesarTrabajo(trabajo));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception) { await Console.Error.WriteLineAsync("No se pudo completar la comunicación. Se conserva el estado en la cola."); try { await Task.Delay(5000, ct); } catch (OperationCanceledException) { break; } }
        }
        await Task.WhenAll(envios);

        // The lock is needed because concurrent job tasks call this; the dialog opens at most once
        // every two minutes and never while the previous one is still open.
        void AvisarPendientes()
        {
            lock (avisoLock)
            {
                if (DateTimeOffset.UtcNow < siguienteAviso || (avisoPendiente is not null && !avisoPendiente.IsCompleted)) return;
                siguienteAviso = DateTimeOffset.UtcNow.AddMinutes(2);
                avisoPendiente = PrintDialogs.Pending(uri.Host, ct);
            }
        }

        // Reports the outcome to /resultado with the job's concession; finally calls
        // notifications.Wake so the loop can take another job.
        async Task ProcesarTrabajo(AgentJob trabajo)
        {
            try
            {
                var exito = false;
                string? error = null, confirmacion = null;
                var watch = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    var impresora = JsonSerializer.Deserialize<Printer>(trabajo.ImpresoraSnapshot, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                        ?? throw new InvalidOperationException("Impresora sin configuración.");
                    // With the coordinator as the only provider, this fails only when no wrapped
                    // provider accepts the printer.
                    var proveedor = providers.SingleOrDefault(p => p.CanHandle(impresora))
                        ?? throw new InvalidOperationException("Este agente no admite la conexión de la impresora.");
                    var datos = Convert.FromBase64String(trabajo.Datos);
                    // The callback posts to /iniciar with the concession and throws on a
                    // non-success status.
                    confirmacion = await proveedor.Print(impresora, datos, async () =>
                    {
                        using var inicio = await client.PostAsJsonAsync($"/print-agent/{trabajo.Id}/iniciar", new { trabajo.Concesion }, ct);
                        inicio.EnsureSuccessStatusCode();
                    }, ct);
                    exito = true;
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // Cancellation exceptions pass through to the outer handlers and skip the
                    // result post; a bad Base64 payload, for example, reports FormatException's
                    // message.
                    error = e is IOException ? "Falló la comunicación con la impresora." : e.Message;
                }
                using var response = await client.PostAsJsonAsync($"/print-agent/{trabajo.Id}/resultado",
                    new { Concesion = trabajo.Concesion, Exito = exito, Error = error, ConfirmacionFiscal = confirmacion }, ct);
                response.EnsureSuccessStatusCode();
                if (!exito) AvisarPendientes();
                await Console.Out.WriteLineAsync($"{DateTimeOffset.Now:HH:mm:ss} Trabajo {trabajo.Id}: {(exito ? "entregado al transporte" : "ver cola")} · envío/confirmación {watch.Elapsed.TotalSeconds:F1} s");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception) { await Console.Error.WriteLineAsync("No se pudo completar la comunicación. Se conserva el estado en la cola."); AvisarPendientes(); }
            finally { notifications.Wake(); }
        }
    }
}
