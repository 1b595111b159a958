using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiroRio.Core.Platform;

namespace MiroRio.Core.Api;

/// <summary>
/// Base URL of the PELNOLIN Club backend. The production value is the
/// documented default; <see cref="FromEnvironment"/> lets a build point at a
/// different host without recompiling.
/// </summary>
public sealed record ClubApiOptions(Uri BaseAddress)
{
    /// <summary>Default production backend URL.</summary>
    public static Uri DefaultBaseAddress { get; } = new("https://api.campclub.example");

    /// <summary>
    /// Environment variable that overrides <see cref="DefaultBaseAddress"/>
    /// when set to an absolute URI. Unset or malformed values fall back to
    /// the default.
    /// </summary>
    public const string BaseAddressVariable = "PELNOLIN_BASE_URL";

    /// <summary>
    /// Options pointed by the <see cref="BaseAddressVariable"/>
    /// environment variable when set, otherwise the documented default.
    /// </summary>
    public static ClubApiOptions FromEnvironment()
    {
        // An unset variable gives null, which TryCreate rejects like a relative or malformed
        // value, so each of these falls back to the default.
        var raw = Environment.GetEnvironmentVariable(BaseAddressVariable);
        return new ClubApiOptions(
            Uri.TryCreate(raw, UriKind.Absolute, out var uri) ? uri : DefaultBaseAddress);
    }
}

/// <summary>
/// Typed client for the club backend's <c>/api/client/*</c> routes,
/// optionally authenticating with a personal access token. Responses are
/// decoded into the backend-independent camp and setup models, so the rest
/// of the client never sees the wire shape or the pagination envelope.
/// </summary>
public sealed class ClubApiClient : IEventsService
{
    private readonly HttpClient _http;
    private readonly ClubApiOptions _options;

    public ClubApiClient(HttpClient http, ClubApiOptions options)
    {
        _http = http;
        _options = options;
    }

    /// <summary>
    /// Personal access token sent as a bearer credential on authenticated requests.
    /// Null omits the header, matching an unauthenticated call.
    /// </summary>
    public string? BearerToken { get; set; }

    /// <summary>Effective backend base URL (after environment resolution).</summary>
    public Uri BaseAddress => _options.BaseAddress;

    /// <summary>Configuration this instance was constructed with.</summary>
    public ClubApiOptions Options => _options;

    /// <summary>
    /// Every camp event known to the backend. The decoding stays tolerant
    /// of the response shape.
    /// </summary>
    public async Task<IReadOnlyList<CampEvent>> GetEventsAsync(
        CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get, new Uri(_options.BaseAddress, "/api/client/events"));
        // An empty token counts the same as null, so no Authorization header is sent.
        if (!string.IsNullOrEmpty(BearerToken))
        {
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", BearerToken);
        }

        using var response = await _http.SendAsync(request, ct);
        // Any non-success status throws here, before the body is read, so an empty list always
        // means a successful response with no usable array.
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        // Deserialization must happen inside this using scope, because the elements read from the
        // document are not valid after it is disposed.
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        var array = FindEventArray(document.RootElement);
        // The list is also empty when the root is a scalar, when the wrapper object has no "data",
        // or when "data" is not an array.
        if (array is not { ValueKind: JsonValueKind.Array })
        {
            return [];
        }

        // The Web defaults in Json match names case-insensitively and accept numbers written as
        // strings, so "ID": "7" still fills Id.
        var dtos = array.Value.Deserialize<List<EventDto>>(Json) ?? [];
        // Events keep the order of the response array.
        return dtos.Select(dto => dto.ToModel()).ToList();
    }

    /// <summary>
    /// Setup-catalogue events — the events that carry a client setup plan —
    /// each with its plan's steps in server order.
    /// </summary>
    public async Task<IReadOnlyList<SetupEvent>> GetSetupEventsAsync(
        CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get, new Uri(_options.BaseAddress, "/api/client/setup/events"));
        if (!string.IsNullOrEmpty(BearerToken))
        {
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", BearerToken);
        }

        using var response = await _http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        var array = FindEventArray(document.RootElement);
        if (array is not { ValueKind: JsonValueKind.Array })
        {
            return [];
        }

        var dtos = array.Value.Deserialize<List<SetupEventDto>>(Json) ?? [];
        return dtos.Select(dto => dto.ToModel()).ToList();
    }

    /// <summary>
    /// Finds the array of event objects in a decoded response body.
    /// Accepts a bare array, or an object wrapping it under <c>data</c>;
    /// pagination links and metadata are ignored.
    /// </summary>
    private static JsonElement? FindEventArray(JsonElement root)
    {
        // This returns "data" whatever its kind, so callers must check for an array themselves.
        return root.ValueKind switch
        {
            JsonValueKind.Array => root,
            JsonValueKind.Object when root.TryGetProperty("data", out var data) =>
                data,
            _ => null,
        };
    }

    /// <summary>
    /// Probes whether a personal access token is still accepted by the backend.
    /// </summary>
    public async Task<bool> IsTokenValidAsync(string token, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get, new Uri(_options.BaseAddress, "/api/client/profile"));
        // The token being probed is always sent, independent of BearerToken.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            // Only HttpRequestException is caught, so cancellation and timeouts reach the caller.
            // Any status other than 401 or 403, including 404 and 5xx, reports the token as valid.
            using var response = await _http.SendAsync(request, ct);
            // 401/403 are the only responses that mean "this token has been revoked".
            return response.StatusCode is not (
                System.Net.HttpStatusCode.Unauthorized or
                System.Net.HttpStatusCode.Forbidden);
        }
        catch (HttpRequestException)
        {
            // A network failure counts as "still valid" rather than revoking
            // the token.
            return true;
        }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Wire shape of one event as the backend serializes it — snake_case.
    /// Mapped to <see cref="CampEvent"/> at the client boundary so a backend
    /// rename cannot leak into the workflow code.
    /// </summary>
    private sealed class EventDto
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// A missing or null date leaves the value null, so an event can have no start or end date.
        /// </summary>
        [JsonPropertyName("start_date")]
        public DateTimeOffset? StartDate { get; set; }

        [JsonPropertyName("end_date")]
        public DateTimeOffset? EndDate { get; set; }

        [JsonPropertyName("location")]
        public string? Location { get; set; }

        /// <summary>
        /// Converts this decoded wire shape into the backend-independent camp model.
        /// </summary>
        public CampEvent ToModel() =>
            new(Id, Name, StartDate, EndDate, Location);
    }

    /// <summary>
    /// Wire shape of one setup-catalogue event: the event plus its plan and
    /// ordered steps.
    /// </summary>
    private sealed class SetupEventDto
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("start_date")]
        public DateTimeOffset? StartDate { get; set; }

        [JsonPropertyName("end_date")]
        public DateTimeOffset? EndDate { get; set; }

        [JsonPropertyName("location")]
        public string? Location { get; set; }

        /// <summary>
        /// A missing hash leaves the plan with an empty string.
        /// </summary>
        [JsonPropertyName("configuration_hash")]
        public string ConfigurationHash { get; set; } = "";

        [JsonPropertyName("steps")]
        public List<SetupStepPlanDto> Steps { get; set; } = [];

        /// <summary>
        /// Converts this decoded wire shape into the backend-independent setup
        /// model, in server order.
        /// </summary>
        public SetupEvent ToModel() =>
            new(new CampEvent(Id, Name, StartDate, EndDate, Location),
                new SetupPlan(Id, ConfigurationHash,
                    Steps.Select(step => step.ToModel()).ToList()));
    }

    /// <summary>
    /// One ordered setup-plan step — <c>{required, id, position}</c>.
    /// </summary>
    private sealed class SetupStepPlanDto
    {
        [JsonPropertyName("required")]
        public bool Required { get; set; }

        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        /// <summary>
        /// Steps keep the order of the JSON array. Position is passed through to the model but is
        /// not used to sort them here.
        /// </summary>
        [JsonPropertyName("position")]
        public int Position { get; set; }

        /// <summary>
        /// Converts this decoded wire shape into the backend-independent step model.
        /// </summary>
        public SetupStepPlanItem ToModel() => new(Id, Required, Position);
    }
}
