/*
 * Runs the spool worker when given --spool-worker. Otherwise it reads FA_PRINT_PROFILES, or builds
 * one profile from the three single-terminal variables, and runs the agent until Ctrl+C.
 */
using System.Text.Json;
using BraraNix.PrintAgent;

if (args.Length == 1 && args[0] == "--spool-worker")
    return await IsolatedWindowsPrintProvider.Worker();

AgentProfile[] perfiles;
try
{
    var json = Environment.GetEnvironmentVariable("FA_PRINT_PROFILES")
        ?? JsonSerializer.Serialize(new[]
        {
            new AgentProfile(Environment.GetEnvironmentVariable("FA_PRINT_API") ?? "",
                Environment.GetEnvironmentVariable("FA_PRINT_TERMINAL") ?? "",
                Environment.GetEnvironmentVariable("FA_PRINT_TOKEN") ?? "")
        });
    perfiles = AgentHost.ReadProfiles(json);
    // Cleared after parsing so the profile JSON and token no longer remain in this process's
    // environment.
    Environment.SetEnvironmentVariable("FA_PRINT_PROFILES", null);
    Environment.SetEnvironmentVariable("FA_PRINT_TOKEN", null);
}
catch (Exception)
{
    Console.Error.WriteLine("Configure FA_PRINT_API (HTTPS), FA_PRINT_TERMINAL y FA_PRINT_TOKEN. HTTP solo se admite en localhost.");
    return 2;
}

using var cancel = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Keeps the process alive so runners can finish their in-flight jobs.
    e.Cancel = true;
    cancel.Cancel();
};
return await AgentHost.Run(perfiles,
    new IPrintProvider[] { new TcpPrintProvider(), new IsolatedWindowsPrintProvider() }, cancel.Token);
