/*
 * Sends one JSON POST per licensing action to the key service and turns the answer into a
 * LicenseReply. Any HTTP status gives a reply, error statuses included. Only a failed connection,
 * a timeout or a bad address gives null, which keeps an offline customer apart from a refused key.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NasSync.Core.Licensing;

/// <summary>The store's reply, or the reason there was none. A silent "invalid" would
/// tell an offline customer their paid key is fake.</summary>
/// <param name="Status">The HTTP status code; 0 when no request was answered.</param>
/// <param name="Body">The parsed JSON body; never null.</param>
public sealed record LicenseReply(int Status, JsonObject Body)
{
    /// <summary>True when the store accepted the request and used its reply.</summary>
    public bool Ok => Status is >= 200 and < 300;
    /// <summary>True when the store answered that the key or activation does not exist.</summary>
    public bool NotFound => Status == 404 && Text("error") == "ResourceNotFound";

    /// <summary>The store's reason, for a message box.</summary>
    public string Detail => Text("detail");

    /// <summary>
    /// Returns an empty string when the property is missing, is JSON null or is not a string, so
    /// NotFound needs both the 404 and this exact error text.
    /// </summary>
    private string Text(string name) =>
        Body[name] is JsonValue v && v.TryGetValue(out string? s) ? s : "";
}

/// <summary>
/// A key service, spoken to in HTTP at the address it is made with.
/// </summary>
public sealed class Polar(string api) : ILicenseServer
{
    /// <summary>
    /// Post trims trailing slashes from this base before adding the action, so a base with or
    /// without a final slash gives exactly one separator.
    /// </summary>
    private string baseUrl = api;

    // One shared client: the program asks the server a few times a launch.
    private static readonly HttpClient Http = MakeClient();

    private static HttpClient MakeClient()
    {
        // A request that runs past 20 seconds is cancelled with TaskCanceledException, which Post
        // turns into null.
        HttpClient c = new() { Timeout = TimeSpan.FromSeconds(20) };
        c.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
        c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "NAS Sync");
        return c;
    }

    /// <param name="fields">The body's properties in the order they are sent.</param>
    /// <returns>The store's reply, or null when no request was answered at all.</returns>
    public LicenseReply? Post(string action, IReadOnlyDictionary<string, string> fields)
    {
        try
        {
            JsonObject json = [];
            foreach (var (name, value) in fields) json[name] = value;

            using StringContent body = new(
                json.ToJsonString(), Encoding.UTF8, "application/json");
            using HttpResponseMessage reply =
                Http.PostAsync($"{baseUrl.TrimEnd('/')}/{action}", body).GetAwaiter().GetResult();

            string text = reply.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            JsonObject parsed;
            try
            {
                // An empty body, the literal null, or a JSON array or plain value all end as an
                // empty object, which keeps Body non-null.
                parsed = text.Length > 0 ? JsonNode.Parse(text) as JsonObject ?? [] : [];
            }
            catch (JsonException)
            {
                // A gateway can put its own page in the body, and then there is no
                // reason to give, only a status.
                parsed = [];
            }
            // Error statuses come back here too, with their body parsed, so a 4xx reply still
            // carries its detail for the message box.
            return new LicenseReply((int)reply.StatusCode, parsed);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return null;
        }
    }
}
