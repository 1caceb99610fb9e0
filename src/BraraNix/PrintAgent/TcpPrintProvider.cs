using System.Net.Sockets;
using System.Text;

namespace BraraNix.PrintAgent;

/// <summary>
/// Network ESC/POS printers: the data goes over one TCP connection and whatever the printer
/// answers before closing it is the confirmation.
/// </summary>
public sealed class TcpPrintProvider : IPrintProvider
{
    private static readonly TimeSpan Limite = TimeSpan.FromSeconds(10);

    public bool CanHandle(Printer printer) => printer.Provider == "TCP_ESC_POS";

    public async Task<string?> Print(Printer printer, byte[] data, Func<Task>? authorizeSending, CancellationToken ct)
    {
        using var tiempo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var cliente = new TcpClient();
        try
        {
            tiempo.CancelAfter(Limite);
            await cliente.ConnectAsync(printer.Direccion, printer.Puerto, tiempo.Token);
            // The lease check is the server's time, not the printer's: the timer stops for it and
            // the printer gets its own 10 s after it.
            tiempo.CancelAfter(Timeout.InfiniteTimeSpan);
            if (authorizeSending is not null) await authorizeSending();
            tiempo.CancelAfter(Limite);
            var flujo = cliente.GetStream();
            await flujo.WriteAsync(data, tiempo.Token);
            // Half-close so the printer sees the end of the job and answers before closing.
            cliente.Client.Shutdown(SocketShutdown.Send);
            using var lector = new StreamReader(flujo, Encoding.UTF8);
            var respuesta = await lector.ReadToEndAsync(tiempo.Token);
            return respuesta.Length > 0 ? respuesta : null;
        }
        catch (OperationCanceledException) when (tiempo.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new IOException("La impresora no respondió a tiempo.");
        }
        catch (SocketException e)
        {
            throw new IOException(e.Message, e);
        }
    }
}
