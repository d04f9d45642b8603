// Stand-in for the Dallazo sign-in / licence server (stubs/, see README.md). The real service can't
// be had here, so this one listens on 127.0.0.1 and always refuses: the browser sign-in is denied,
// code exchange and token refresh are rejected, revoke is acknowledged, and the heartbeat answers
// the free tier. Usage: signin-server <port>
using Dallazo.Stubs.SignInServer;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: signin-server <port>");
    return 2;
}

using var server = SignInStandIn.Start(port);
Console.WriteLine($"Sign-in stand-in listening on http://127.0.0.1:{port} (refuses every sign-in)");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
