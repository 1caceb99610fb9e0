/*
 * Turns server push messages into a single pending wake-up that the polling loop awaits with a 30
 * s cap. The constructor starts a background loop that checks every 5 s and restarts the hub
 * connection when it is disconnected. Pushes, closed connections, successful starts and Wake calls
 * all write to a one-slot channel that drops extra writes, so many signals collapse into one.
 * DisposeAsync stops the reconnect loop before disposing the connection.
 */
namespace BraraNix.PrintAgent;

using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR.Client;

public sealed class PrintNotifications: IAsyncDisposable
{
    private readonly Channel<bool> pending=Channel.CreateBounded<bool>(new BoundedChannelOptions(1){FullMode=BoundedChannelFullMode.DropWrite});
    private readonly CancellationTokenSource stop; private readonly HubConnection connection; private readonly Task connecting;
    public PrintNotifications(Uri server,string token,string terminal,CancellationToken ct)
    {
        stop=CancellationTokenSource.CreateLinkedTokenSource(ct);
        connection=new HubConnectionBuilder().WithUrl(new Uri(server,"/print-agent/avisos"),o=>{o.Headers["Authorization"]="Bearer "+token;o.Headers["X-Print-Terminal"]=terminal;}).Build();
        connection.On<int>("trabajosDisponibles",_=>Wake());
        connection.Closed+=_=>{Wake();return Task.CompletedTask;};
        connecting=Connect();
    }
    public void Wake()=>pending.Writer.TryWrite(true);
    private async Task Connect()
    {
        while(!stop.IsCancellationRequested)
        {
            try{if(connection.State==HubConnectionState.Disconnected){await connection.StartAsync(stop.Token);Wake();}await Task.Delay(TimeSpan.FromSeconds(5),stop.Token);}
            catch(OperationCanceledException) when(stop.IsCancellationRequested){break;}
            catch(Exception){try{await Task.Delay(TimeSpan.FromSeconds(5),stop.Token);}catch(OperationCanceledException){break;}}
        }
    }
    public async Task Wait(CancellationToken ct)
    {
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(30));
        // A timeout returns quietly, but cancellation of the caller's token propagates.
        try{await pending.Reader.ReadAsync(timeout.Token);}catch(OperationCanceledException) when(!ct.IsCancellationRequested){}
    }
    public async ValueTask DisposeAsync()
    {
        await stop.CancelAsync();
        await connecting;
        await connection.DisposeAsync();
        stop.Dispose();
    }
}
