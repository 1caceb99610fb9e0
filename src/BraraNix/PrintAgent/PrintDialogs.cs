using System.Threading.Channels;

namespace BraraNix.PrintAgent;

/// <summary>
/// The agent's questions and notices, on the console.
/// </summary>
public static class PrintDialogs
{
    // One reader feeds every question, so a question withdrawn by its window leaves no read behind
    // to take the next answer. The channel completes at the end of input.
    private static readonly Channel<string> lineas = Channel.CreateUnbounded<string>();
    private static readonly Lazy<Task> lector = new(() => Task.Run(() =>
    {
        while (Console.ReadLine() is { } linea) lineas.Writer.TryWrite(linea);
        lineas.Writer.TryComplete();
    }));
    private static readonly SemaphoreSlim turno = new(1, 1);

    public static async Task<bool> Confirm(string host, int cantidad, CancellationToken ventanaCancelada)
    {
        // Runners of several terminals ask one question at a time.
        await turno.WaitAsync(ventanaCancelada);
        try
        {
            _ = lector.Value;
            // Lines read while no question was open answer nothing.
            while (lineas.Reader.TryRead(out _)) { }
            await Console.Out.WriteLineAsync($"El servidor {host} envió un lote de {cantidad} trabajos de impresión. ¿Imprimirlo? (s/n)");
            var respuesta = await lineas.Reader.ReadAsync(ventanaCancelada);
            return respuesta.Trim().Equals("s", StringComparison.OrdinalIgnoreCase);
        }
        catch (ChannelClosedException) { return false; }
        catch (OperationCanceledException)
        {
            await Console.Out.WriteLineAsync($"La pregunta del lote de {host} se retiró: venció el plazo para responder.");
            throw;
        }
        finally { turno.Release(); }
    }

    public static Task Pending(string host, CancellationToken ct) =>
        Console.Out.WriteLineAsync($"El servidor {host} tiene trabajos de impresión pendientes de revisar.".AsMemory(), ct);
}
