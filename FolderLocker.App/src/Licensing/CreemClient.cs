/*
 * Sends license activate, validate and deactivate requests to the license service as JSON POSTs
 * and turns each reply into a Result. The three public methods only build the payload and delegate
 * to PostAsync. PostAsync posts to Endpoint(action), reads the status and body, then takes a
 * status string, an instance id and an error text from the body. Transport errors and timeouts
 * become Result.Network() rather than exceptions, so callers can tell an unreachable service from
 * a definite answer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FolderLocker.App.Licensing;

/// <summary>
/// REST client for FolderLocker's license web service, which proxies Creem's
/// license activate / validate / deactivate operations.
///
/// Every request is an HTTP POST with a JSON body of { "key": ..., ... }.
/// </summary>
internal static class CreemClient
{
    /// <summary>
    /// All requests share this client. Its 12-second timeout surfaces as TaskCanceledException,
    /// which PostAsync reports as a network failure.
    /// </summary>
    private static readonly HttpClient Http;

    static CreemClient()
    {
        Http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };

        // Enforce TLS 1.2 for the license service.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

        // Bind outbound sockets for the license host to IPv4 only, without
        // affecting other hosts.
        try
        {
            ServicePointManager.FindServicePoint(new Uri(PortableLicenseConfig.WorkerBase)).BindIPEndPointDelegate =
                (_, remote, _) =>
                {
                    // Throwing rejects a non-IPv4 remote endpoint. An IPv4 remote binds to any
                    // local address with port 0, so the OS chooses the local port.
                    if (remote.AddressFamily != AddressFamily.InterNetwork)
                        throw new InvalidOperationException("skip IPv6 endpoint");
                    return new IPEndPoint(IPAddress.Any, 0);
                };
        }
        catch { }
    }

    /// <summary>
    /// Activate sends instance_name, while validate and deactivate send the instance_id issued at
    /// activation.
    /// </summary>
    public static Task<Result> ActivateAsync(string key, string instanceName, CancellationToken ct) =>
        PostAsync("activate", new Dictionary<string, string?> { ["key"] = key, ["instance_name"] = instanceName }, ct);

    public static Task<Result> ValidateAsync(string key, string instanceId, CancellationToken ct) =>
        PostAsync("validate", new Dictionary<string, string?> { ["key"] = key, ["instance_id"] = instanceId }, ct);

    public static Task<Result> DeactivateAsync(string key, string instanceId, CancellationToken ct) =>
        PostAsync("deactivate", new Dictionary<string, string?> { ["key"] = key, ["instance_id"] = instanceId }, ct);

    // ---- internals ----

    private static async Task<Result> PostAsync(
        string action, Dictionary<string, string?> payload, CancellationToken ct)
    {
        int status;
        string body;
        try
        {
            using var content = new StringContent(
                JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            // Cancelling ct also raises TaskCanceledException, so a cancelled call comes back as a
            // network failure instead of being rethrown.
            using var response = await Http.PostAsync(PortableLicenseConfig.Endpoint(action), content, ct)
                .ConfigureAwait(false);
            status = (int)response.StatusCode;
            // The body is read for non-2xx replies too, so their error text can be extracted.
            body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            StartupTrace.Log("license", action + " network failure: " + e.GetType().Name +
                (e.InnerException == null ? "" : " / " + e.InnerException.GetType().Name + " " + e.InnerException.Message));
            return Result.Network();
        }

        // For example, 201 counts as OK and 409 does not.
        var httpOk = status >= 200 && status < 300;
        string? liveStatus = null, instanceId = null, errorMessage = null;

        try
        {
            // If the body is not JSON, errorMessage becomes "unparseable response" only on a 2xx
            // reply and stays null otherwise. A root that is not an object leaves all three fields
            // null.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String)
                    liveStatus = s.GetString();

                if (root.TryGetProperty("instance", out var inst)
                    && inst.ValueKind == JsonValueKind.Object
                    && inst.TryGetProperty("id", out var iid)
                    && iid.ValueKind == JsonValueKind.String)
                    instanceId = iid.GetString();

                errorMessage = ExtractError(root);
            }
        }
        catch (JsonException)
        {
            if (httpOk) errorMessage = "unparseable response";
        }

        // A 2xx activate reply without an instance id is reported as a failure with
        // "missing_instance", because later validate and deactivate calls need that id.
        if (httpOk && action == "activate" && string.IsNullOrEmpty(instanceId))
        {
            StartupTrace.Log("license", "activate 200 without instance id");
            return new Result(Ok: false, IsNetworkFailure: false, status, liveStatus, null, "missing_instance");
        }

        return new Result(httpOk, IsNetworkFailure: false, status, liveStatus, instanceId, errorMessage);
    }

    /// <summary>
    /// The first hit wins, in this order: a string "error", then error.message, then top-level
    /// "message", then "detail". For example, {"error":{"message":["bad key"]},"detail":"x"} yields
    /// "bad key".
    /// </summary>
    private static string? ExtractError(JsonElement root)
    {
        if (root.TryGetProperty("error", out var err))
        {
            if (err.ValueKind == JsonValueKind.String)
                return err.GetString();
            if (err.ValueKind == JsonValueKind.Object &&
                err.TryGetProperty("message", out var msg) &&
                AsText(msg) is { } text)
                return text;
        }

        foreach (var key in new[] { "message", "detail" })
            if (root.TryGetProperty(key, out var value) && AsText(value) is { } text)
                return text;

        return null;
    }

    /// <summary>
    /// An array yields its first string element, so [1,"b"] gives "b". Other non-string kinds yield
    /// null.
    /// </summary>
    private static string? AsText(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String)
                    return item.GetString();

        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    public sealed record Result(
        bool Ok,                  // HTTP 2xx
        bool IsNetworkFailure,    // could not reach the service — do not invalidate cached license
        int HttpStatus,
        string? Status,           // "status" from the response
        string? InstanceId,
        string? ErrorMessage)
    {
        /// <summary>
        /// A network failure carries HttpStatus 0 and no status, instance id or error.
        /// </summary>
        public static Result Network() => new(false, true, 0, null, null, null);
    }
}
