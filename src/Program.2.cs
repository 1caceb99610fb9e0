/*
 * Reads profiles from FA_PRINT_PROFILES, or builds one profile from three separate variables, and
 * validates them. It then clears the variables that carry tokens and runs the agent until Ctrl+C.
 * Exit code 2 means invalid configuration.
 */
using BraraNix.PrintAgent;
AgentProfile[] profiles;
try
{
    var profilesJson = Environment.GetEnvironmentVariable("FA_PRINT_PROFILES")
        ?? System.Text.Json.JsonSerializer.Serialize(new[] { new AgentProfile(Environment.GetEnvironmentVariable("FA_PRINT_API") ?? "", Environment.GetEnvironmentVariable("FA_PRINT_TERMINAL") ?? "", Environment.GetEnvironmentVariable("FA_PRINT_TOKEN") ?? "") });
    profiles = AgentHost.ReadProfiles(profilesJson);
    // Cleared only after validation succeeds; on failure they stay set.
    Environment.SetEnvironmentVariable("FA_PRINT_PROFILES", null);
    Environment.SetEnvironmentVariable("FA_PRINT_TOKEN", null);
}
catch (Exception) { Console.Error.WriteLine("Configure FA_PRINT_API (HTTPS), FA_PRINT_TERMINAL y FA_PRINT_TOKEN. HTTP solo se admite en localhost."); return 2; }
using var cancel = new CancellationTokenSource();
// Setting e.Cancel keeps the process alive, so the runners can finish deliveries already in
// progress.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancel.Cancel(); };
return await AgentHost.Run(profiles, [new TcpPrintProvider(), new WindowsPrintProvider()], cancel.Token);
