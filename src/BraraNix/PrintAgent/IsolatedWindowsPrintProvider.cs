using System.Diagnostics;

namespace BraraNix.PrintAgent;

/// <summary>
/// Windows printers through a spool worker: this same program started with --spool-worker, so a
/// driver that hangs or crashes takes down the worker and not the agent.
/// </summary>
public sealed class IsolatedWindowsPrintProvider : IPrintProvider
{
    public bool CanHandle(Printer printer) => printer.Provider == "WINDOWS";

    public async Task<string?> Print(Printer printer, byte[] data, Func<Task>? authorizeSending, CancellationToken ct)
    {
        if (authorizeSending is not null) await authorizeSending();
        var inicio = new ProcessStartInfo(Environment.ProcessPath!)
        {
            RedirectStandardInput = true,
            RedirectStandardError = true,
        };
        // Run by the dotnet host (as under the tests), the worker needs the agent's dll too.
        if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet")
            inicio.ArgumentList.Add(typeof(IsolatedWindowsPrintProvider).Assembly.Location);
        inicio.ArgumentList.Add("--spool-worker");
        using var worker = Process.Start(inicio)!;
        try
        {
            var error = worker.StandardError.ReadToEndAsync(ct);
            using (var entrada = new BinaryWriter(worker.StandardInput.BaseStream))
            {
                entrada.Write(printer.Direccion);
                entrada.Write(data.Length);
                entrada.Write(data);
            }
            await worker.WaitForExitAsync(ct);
            if (worker.ExitCode != 0) throw new InvalidOperationException((await error).Trim());
            return null;
        }
        catch (OperationCanceledException)
        {
            worker.Kill();
            throw;
        }
    }

    /// <summary>
    /// The --spool-worker side: reads the printer name and the data from stdin and prints them.
    /// Returns 1 with the error on stderr when printing fails.
    /// </summary>
    public static async Task<int> Worker()
    {
        try
        {
            using var entrada = new BinaryReader(Console.OpenStandardInput());
            var impresora = entrada.ReadString();
            var datos = entrada.ReadBytes(entrada.ReadInt32());
            await new WindowsPrintProvider().Print(new Printer("WINDOWS", impresora, 0), datos, null, CancellationToken.None);
            return 0;
        }
        catch (Exception e)
        {
            await Console.Error.WriteLineAsync(e.Message);
            return 1;
        }
    }
}
