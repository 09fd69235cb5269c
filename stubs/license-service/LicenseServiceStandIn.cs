// Stand-in for FolderLocker's licence web service, which cannot be had here. Written from the
// calls CreemClient makes (POST <base>activate | validate | deactivate with a JSON body), it
// answers every key as the real service answers a key it does not know: it always refuses and
// never grants a licence. It listens on 127.0.0.1 on a free port.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace FolderLocker.Stubs;

public static class LicenseServiceStandIn
{
    /// <summary>Starts listening and returns the base address, ending in "/".</summary>
    public static string Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var prefix = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync().ConfigureAwait(false);
                Answer(context);
            }
        });
        return prefix;
    }

    private static void Answer(HttpListenerContext context)
    {
        var (status, body) = context.Request.HttpMethod != "POST"
            ? (405, "{\"error\":\"method not allowed\"}")
            : context.Request.Url!.AbsolutePath switch
            {
                "/activate" => (404, "{\"error\":\"license key not found\"}"),
                "/validate" => (200, "{\"status\":\"inactive\"}"),
                "/deactivate" => (404, "{\"error\":\"instance not found\"}"),
                _ => (404, "{\"error\":\"not found\"}"),
            };
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}
