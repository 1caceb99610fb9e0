/*
 * Serializes print jobs for each physical output. Each printer maps to a key built from the
 * provider and the trimmed, IP-normalized address, plus the port for TCP_ESC_POS, with keys
 * compared case-insensitively. Jobs that share a key run one at a time through its semaphore, and
 * each job goes to the single wrapped provider that accepts the printer.
 */
using System.Collections.Concurrent;
using System.Net;

namespace BraraNix.PrintAgent;

// Las salidas ESC/POS no admiten respuestas solapadas; este adaptador es la única
// entrada a ellas y toma el turno antes de conectar el socket.
public sealed class CoordinatedPrintProvider(IPrintProvider[] providers) : IPrintProvider, IDisposable
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> turnos = new(StringComparer.OrdinalIgnoreCase);

    public bool CanHandle(Printer printer) => providers.Any(p => p.CanHandle(printer));

    public async Task<string?> Print(Printer printer, byte[] data, Func<Task>? authorizeSending, CancellationToken ct)
    {
        var normalizado = printer.Direccion.Trim();
        if (IPAddress.TryParse(normalizado, out var ip)) normalizado = ip.ToString();
        var clave = printer.Provider + ":" + normalizado + (printer.Provider == "TCP_ESC_POS" ? ":" + printer.Puerto : "");
        var turno = turnos.GetOrAdd(clave, _ => new SemaphoreSlim(1));
        // If the turn is not free within 20 seconds, the job fails as an IOException.
        if (!await turno.WaitAsync(TimeSpan.FromSeconds(20), ct)) throw new IOException("Falló la comunicación con la impresora.");
        try { var proveedor = providers.Single(p => p.CanHandle(printer)); return await Task.Run(() => proveedor.Print(printer, data, authorizeSending, ct), ct); }
        finally { turno.Release(); }
    }

    public void Dispose()
    {
        foreach (var turno in turnos.Values) turno.Dispose();
    }
}
