using System.Net;
using System.Net.Http.Json;

namespace BraraNix.PrintAgent;

/// <summary>
/// Batches that the server holds until someone at this terminal confirms them.
/// </summary>
public static class PendingPrintBatches
{
    private sealed record PendingBatch(Guid Id, int Cantidad, DateTimeOffset Vence);

    /// <summary>
    /// Asks for the batch offered to this session and posts the answer of confirmar. An answer
    /// that comes after the batch's window closed is not posted.
    /// </summary>
    public static async Task Check(HttpClient client, Guid sesionAgente, Func<int, CancellationToken, Task<bool>> confirmar,
        CancellationToken ct)
    {
        using var respuesta = await client.PostAsJsonAsync("/print-agent/lote", new { SesionAgente = sesionAgente }, ct);
        if (respuesta.StatusCode == HttpStatusCode.NoContent) return;
        respuesta.EnsureSuccessStatusCode();
        var lote = await respuesta.Content.ReadFromJsonAsync<PendingBatch>(ct) ?? throw new InvalidOperationException("Lote vacío.");
        using var ventana = CancellationTokenSource.CreateLinkedTokenSource(ct);
        ventana.CancelAfter(TimeSpan.FromTicks(Math.Max(0, (lote.Vence - DateTimeOffset.UtcNow).Ticks)));
        bool aprobado;
        try { aprobado = await confirmar(lote.Cantidad, ventana.Token); }
        catch (OperationCanceledException) when (ventana.IsCancellationRequested && !ct.IsCancellationRequested) { return; }
        if (ventana.IsCancellationRequested) return;
        using var envio = await client.PostAsJsonAsync($"/print-agent/lote/{lote.Id}",
            new { SesionAgente = sesionAgente, Aprobado = aprobado }, ct);
        envio.EnsureSuccessStatusCode();
    }
}
