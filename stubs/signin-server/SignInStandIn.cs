using System.Net;
using System.Text;
using System.Web;

namespace Dallazo.Stubs.SignInServer;

/// <summary>
/// The stand-in's endpoints, on the paths HttpAuthApiClient and AuthService call. Every answer is
/// a refusal, except the heartbeat, which reports the free tier.
/// </summary>
public static class SignInStandIn
{
    /// <summary>Starts listening on 127.0.0.1:<paramref name="port"/>; dispose the result to stop.</summary>
    public static IDisposable Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = ServeAsync(listener);
        return listener;
    }

    private static async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            Answer(context);
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        Console.WriteLine($"{request.HttpMethod} {request.Url?.AbsolutePath}");
        switch (request.Url?.AbsolutePath)
        {
            case "/oauth/authorize":
                // Send the browser back to the app's loopback listener with the denial.
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                if (!Uri.TryCreate(query["redirect_uri"], UriKind.Absolute, out var back) || !back.IsLoopback)
                {
                    Write(response, 400, """{"error":"invalid_request"}""");
                    return;
                }
                response.Redirect($"{back}?error=access_denied&state={Uri.EscapeDataString(query["state"] ?? "")}");
                response.Close();
                return;
            case "/oauth/token":
                Write(response, 401, """{"error":"access_denied"}""");
                return;
            case "/oauth/refresh":
                Write(response, 401, """{"error":"invalid_grant"}""");
                return;
            case "/oauth/revoke":
                Write(response, 200, "{}");
                return;
            case "/api/heartbeat":
                Write(response, 200, """{"tier":"free"}""");
                return;
            default:
                Write(response, 404, """{"error":"not_found"}""");
                return;
        }
    }

    private static void Write(HttpListenerResponse response, int status, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
        response.Close();
    }
}
