namespace BraraNix.PrintAgent;

/// <summary>
/// The printer of a job as the server's snapshot describes it: Direccion is the host or IP of a
/// network printer, or the name of a Windows printer.
/// </summary>
public sealed record Printer(string Provider, string Direccion, int Puerto);

public interface IPrintProvider
{
    bool CanHandle(Printer printer);

    /// <summary>
    /// Sends the data and returns the printer's confirmation, or null. authorizeSending runs right
    /// before the first byte goes to the printer.
    /// </summary>
    Task<string?> Print(Printer printer, byte[] data, Func<Task>? authorizeSending, CancellationToken ct);
}
