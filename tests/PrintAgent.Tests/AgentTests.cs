/*
 * Runs xUnit tests of the print agent against the stub server, which the Servidor fixture starts
 * once for the whole class. Each test takes its own terminal from the fixture's array, so jobs,
 * batches and results of different tests never share a queue. Most tests enqueue jobs through the
 * tester endpoint, run the agent with ConAgente until every job has a result, then check results
 * and what the loopback printer or printer folder received. The batch tests call
 * PendingPrintBatches.Check directly, and the last test drives PrintDialogs.Confirm through a pipe
 * that replaces console input.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Text;
using BraraNix.PrintAgent;
using Xunit;

namespace PrintAgent.Tests;

/// <summary>
/// xUnit hands every test the same Servidor instance, created before the first test and disposed
/// after the last.
/// </summary>
public sealed class AgentTests(Servidor servidor) : IClassFixture<Servidor>
{
    [Fact]
    public void ReadProfiles_AceptaPerfilesValidosYRechazaCadaReglaRota()
    {
        // Builds the JSON array of AgentProfile that ReadProfiles parses.
        string Json(params (string Servidor, string Terminal, string Token)[] p) =>
            System.Text.Json.JsonSerializer.Serialize(p.Select(x => new AgentProfile(x.Servidor, x.Terminal, x.Token)));
        var t = Guid.NewGuid().ToString();
        var k = Servidor.Token;
        // The two valid profiles are an https root URL and plain http on localhost with a port.
        Assert.Equal(2, AgentHost.ReadProfiles(Json(("https://print.example/", t, k), ("http://localhost:5080", Guid.NewGuid().ToString(), k))).Length);
        // Each case breaks one rule: no text, null, an empty list, http to a host other than
        // localhost, a path, a query, user info, a fragment, no scheme, a terminal that is not a
        // GUID, a token one character short, and a token with a non-hex character. The last case
        // repeats the terminal in upper case with an upper-cased host, which must still be
        // rejected.
        foreach (var malo in new[]
        {
            "", "null", "[]", Json(("http://print.example/", t, k)), Json(("https://print.example/api", t, k)),
            Json(("https://print.example/?a=1", t, k)), Json(("https://u:p@print.example/", t, k)),
            Json(("https://print.example/#x", t, k)), Json(("print.example", t, k)), Json(("https://print.example/", "caja", k)),
            Json(("https://print.example/", t, k[1..])), Json(("https://print.example/", t, "g" + k[1..])),
            Json(("https://print.example/", t, k), ("https://PRINT.example", t.ToUpperInvariant(), k)),
        })
            Assert.ThrowsAny<Exception>(() => AgentHost.ReadProfiles(malo));
    }

    [Fact]
    public async Task Run_Devuelve3SiElTerminalYaTieneAgente()
    {
        var terminal = servidor.Terminales[0];
        // The name is the prefix plus the terminal GUID in "N" format (32 hex digits, no hyphens);
        // Run must find it taken and return 3.
        using var otro = new Mutex(false, "BraraNix.PrintAgent." + terminal.ToString("N"));
        Assert.Equal(3, await AgentHost.Run([servidor.Perfil(terminal)], [new TcpPrintProvider()], CancellationToken.None));
    }

    [Fact]
    public async Task TrabajoTcp_IniciaAntesDelPrimerByteYDevuelveLaRespuesta()
    {
        using var impresora = new ImpresoraTcp("FISCAL-0001");
        var terminal = servidor.Terminales[1];
        // ESC @, a line of text and GS V 0, an ESC/POS reset, line and cut.
        var datos = Encoding.ASCII.GetBytes("\x1b@Hola\n\x1dV\x00");
        var ids = await servidor.Encolar(terminal, impresora.Impresora, false, datos);
        var resultado = (await servidor.ConAgente(terminal, ids)).Single();
        Assert.True(resultado.Exito, resultado.Error);
        // The printer's reply text comes back as the fiscal confirmation.
        Assert.Equal("FISCAL-0001", resultado.ConfirmacionFiscal);
        var recibido = Assert.Single(impresora.Recibidos);
        Assert.Equal(datos, recibido.Datos);
        // The server stamps Iniciado when the agent calls iniciar, so the agent must announce the
        // job before the first byte reaches the printer; both clocks belong to this machine.
        Assert.True(resultado.Iniciado <= recibido.PrimerByte);
    }

    [Fact]
    public async Task TrabajosFallidos_SeInformanConSuTexto()
    {
        var terminal = servidor.Terminales[2];
        // The three jobs fail in different ways: a provider the agent does not handle, a TCP port
        // with no listener (PuertoLibre has already stopped its listener), and a Windows printer
        // name that does not exist.
        var ids = (await servidor.Encolar(terminal, new { provider = "USB", direccion = "x" }, false, [1]))
            .Concat(await servidor.Encolar(terminal, new { provider = "TCP_ESC_POS", direccion = "127.0.0.1", puerto = Servidor.PuertoLibre() }, false, [1]))
            .Concat(await servidor.Encolar(terminal, new { provider = "WINDOWS", direccion = "No existe" }, false, [1]))
            .ToArray();
        var resultados = await servidor.ConAgente(terminal, ids);
        Assert.All(resultados, r => Assert.False(r.Exito));
        // Results come back in the order of ids, so the messages are compared by position; the
        // Win32 text is built at run time so it matches the system language.
        Assert.Equal(new[] { "Este agente no admite la conexión de la impresora.", "Falló la comunicación con la impresora.", new Win32Exception(2).Message },
            resultados.Select(r => r.Error));
    }

    [Fact]
    public async Task TrabajosALaMismaImpresora_NoSeSolapan()
    {
        using var impresora = new ImpresoraTcp("");
        var terminal = servidor.Terminales[3];
        var ids = await servidor.Encolar(terminal, impresora.Impresora, false, [1], [2], [3]);
        var resultados = await servidor.ConAgente(terminal, ids);
        // An empty reply must give a null confirmation, not an empty string.
        Assert.All(resultados, r => Assert.True(r.Exito && r.ConfirmacionFiscal is null, r.Error));
        // ImpresoraTcp keeps each connection open for at least 300 ms, so jobs sent in parallel
        // would push this above 1.
        Assert.Equal(1, impresora.MaximoSimultaneas);
    }

    [Fact]
    public async Task TrabajoWindows_LlegaALaCarpetaDeLaImpresoraPorElWorker()
    {
        var nombre = "Caja " + Guid.NewGuid().ToString("N")[..6];
        // Relies on WINSPOOL_DIR naming the folder in which each printer name has its own
        // subfolder for received jobs; without it, Path.Combine throws.
        var carpeta = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("WINSPOOL_DIR")!, nombre)).FullName;
        var terminal = servidor.Terminales[4];
        // Bytes 0 and 255 show that the data arrive unchanged.
        var datos = new byte[] { 0x1b, 0x40, 0, 255, (byte)'T' };
        var ids = await servidor.Encolar(terminal, new { provider = "WINDOWS", direccion = nombre }, false, datos);
        var resultado = (await servidor.ConAgente(terminal, ids)).Single();
        Assert.True(resultado.Exito, resultado.Error);
        Assert.Equal(datos, File.ReadAllBytes(Assert.Single(Directory.GetFiles(carpeta))));
        Assert.Contains(nombre, WindowsPrintProvider.InstalledPrinters());
    }

    [Fact]
    public async Task Check_ConAprobacion_PublicaLaRespuestaYElLoteSeImprime()
    {
        using var impresora = new ImpresoraTcp("");
        var terminal = servidor.Terminales[5];
        // With confirmar set, the server holds both jobs in one batch instead of queuing them.
        var ids = await servidor.Encolar(terminal, impresora.Impresora, true, [1], [2]);
        using var cliente = servidor.Cliente(terminal);
        var cantidad = 0;
        // Check reports the batch's job count and a window token to the callback; returning true
        // approves the batch, which moves its jobs to the queue.
        await PendingPrintBatches.Check(cliente, Guid.NewGuid(), (n, _) => { cantidad = n; return Task.FromResult(true); }, CancellationToken.None);
        Assert.Equal(2, cantidad);
        Assert.All(await servidor.ConAgente(terminal, ids), r => Assert.True(r.Exito, r.Error));
    }

    [Fact]
    public async Task Check_SiLaVentanaSeCierraAntes_NoPublicaNada()
    {
        var terminal = servidor.Terminales[6];
        // Port 9 is never contacted, because this batch is never approved.
        await servidor.Encolar(terminal, new { provider = "TCP_ESC_POS", direccion = "127.0.0.1", puerto = 9 }, true, [1]);
        using var cliente = servidor.Cliente(terminal);
        var sesion = Guid.NewGuid();
        // The callback outlasts the 2 s window set by the fixture and answers true only if the
        // window token was cancelled, so an answer given late must not be posted.
        await PendingPrintBatches.Check(cliente, sesion, async (_, ventana) =>
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            return ventana.IsCancellationRequested;
        }, CancellationToken.None);
        // Unanswered, the batch is still there, offered again.
        var ofrecido = 0;
        // ++ofrecido == 0 is never true, so this answer rejects the batch; a count of 1 shows the
        // unanswered batch was offered again.
        await PendingPrintBatches.Check(cliente, sesion, (n, _) => Task.FromResult(++ofrecido == 0), CancellationToken.None);
        Assert.Equal(1, ofrecido);
    }

    [Fact]
    public async Task Confirm_PreguntaRetiradaNoSeQuedaConLaRespuestaYFinDeEntradaEsNo()
    {
        // The pipe becomes console input, so the test can type answers or end the input.
        var tubo = new AnonymousPipeServerStream(PipeDirection.Out);
        Console.SetIn(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, tubo.ClientSafePipeHandle)));
        using var escritor = new StreamWriter(tubo) { AutoFlush = true };
        // With no input, the prompt is cancelled after 200 ms and must throw.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => PrintDialogs.Confirm("servidor", 1, new CancellationTokenSource(200).Token));
        // The next prompt starts before "S" is written, so the line must go to this call and not
        // to the withdrawn one.
        var siguiente = PrintDialogs.Confirm("servidor", 2, CancellationToken.None);
        await escritor.WriteLineAsync("S");
        Assert.True(await siguiente);
        // Closing the writer ends the input, which Confirm must read as a no.
        escritor.Close();
        Assert.False(await PrintDialogs.Confirm("servidor", 3, CancellationToken.None));
    }
}
