namespace MiroRio.Core.Api;
/// <summary>Splits a URI query string into its key/value pairs, percent-decoded
/// with <see cref="Uri.UnescapeDataString"/> (a '+' in a value reads as a space)
/// but with no base-64/other post-processing, so the caller decodes "state"
/// and "result" separately.</summary>
public static class UriQuery
{
    /// <summary>Parses the query portion of <paramref name="uri"/>. Keys are case-insensitive; a
    /// name appearing more than once keeps its first occurrence. Returns an empty dictionary when
    /// there is no query.</summary>
    public static Dictionary<string, string> Parse(Uri uri)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Uri.Query includes the leading '?', which is trimmed so the first key has no prefix.
        string query = uri.Query.TrimStart('?');
        if (query.Length == 0) return result;
        foreach (string segment in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int equalsIndex = segment.IndexOf('=');
            if (equalsIndex <= 0) continue; // no '=', or a name-less segment ("=value")
            string key = Uri.UnescapeDataString(segment[..equalsIndex]);
            // Replacing '+' before unescaping keeps an encoded "%2B" as a literal plus, so
            // "a+b%2B" reads as "a b+".
            string value = Uri.UnescapeDataString(segment[(equalsIndex + 1)..].Replace('+', ' '));
            result.TryAdd(key, value);
        }
        return result;
    }
}
