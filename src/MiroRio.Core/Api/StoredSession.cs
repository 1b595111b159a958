using System.Text.Json;
using System.Text.Json.Serialization;
namespace MiroRio.Core.Api;
/// <summary>Pure helpers for the stored-session blob: the exchange JSON is
/// richer than the old bare token, so it is stored whole under one versioned
/// key with its own migration seam.</summary>
public static class StoredSession
{
    private const int CurrentVersion = 1;
    /// <summary>
    /// Web defaults would camelCase names, but every Envelope property pins its own key, so the
    /// stored keys do not depend on these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>Serialises a session into a version-wrapped blob.</summary>
    public static string Serialize(AuthSession session) => JsonSerializer.Serialize(
        new Envelope(CurrentVersion, session.Token, session.Profile.ClubId,
            session.Profile.Name, session.Profile.Email), Json);
    /// <summary>Deserialises a stored blob, or <c>null</c> when it cannot be trusted.</summary>
    /// <remarks>Every non-current shape fails closed rather than throwing: the blob
    /// is always re-validated before use ("a stored token is
    /// only proven once it returns 200"), so discarding is always
    /// safe and the only alternative would crash launch.</remarks>
    public static AuthSession? Deserialize(string stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return null;
        Envelope? envelope;
        try
        {
            // A stored literal "null" deserialises to a null envelope, which the version check
            // below rejects.
            envelope = JsonSerializer.Deserialize<Envelope>(stored, Json);
        }
        catch (JsonException)
        {
            return null;
        }
        // A blob without "v" reads as version 0, so an unversioned or future shape is discarded
        // rather than misread.
        if (envelope is not { Version: CurrentVersion }) return null;
        // All four fields are required; a partial profile is discarded rather than restored.
        if (string.IsNullOrWhiteSpace(envelope.Token) ||
            string.IsNullOrWhiteSpace(envelope.ClubId) ||
            string.IsNullOrWhiteSpace(envelope.Name) ||
            string.IsNullOrWhiteSpace(envelope.Email))
        {
            return null;
        }
        return new AuthSession(envelope.Token, new UserProfile(
            envelope.ClubId, envelope.Name, envelope.Email));
    }
    /// <summary>
    /// The stored shape. Renaming a key or changing its type makes every existing blob fail
    /// Deserialize and be discarded.
    /// </summary>
    private sealed record Envelope(
        [property: JsonPropertyName("v")] int Version,
        [property: JsonPropertyName("token")] string Token,
        [property: JsonPropertyName("club_id")] string ClubId,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("email")] string Email);
}
