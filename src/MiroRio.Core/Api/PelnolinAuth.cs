/*
 * Builds the site's sign-in address from a base address, and recognises and parses the redirect
 * that brings a session back to the app.
 */
namespace MiroRio.Core.Api;

/// <summary>網站授權相關的純邏輯（不碰瀏覽器與視窗，方便單元測試）。</summary>
public static class PelnolinAuth
{
    public const string CallbackScheme = "pelnolin";
    public static Uri RedirectUri { get; } = new("pelnolin://callback");

    /// <summary>開瀏覽器用的授權網址。html=1 讓網站直接顯示確認頁。</summary>
    public static Uri BuildAuthorizeUri(Uri baseAddress) =>
        new(baseAddress, "/auth/pelnolin?redirect_uri=" + Uri.EscapeDataString(RedirectUri.ToString()) + "&html=1");

    /// <summary>
    /// 判斷收到的網址是不是我們自己的 callback。
    /// 同時容忍「pelnolin://callback」與「pelnolin:///callback」兩種寫法，
    /// 避免 Windows 上的參數被 URI 解析改動。
    /// </summary>
    public static bool IsCallback(Uri uri)
    {
        // Any URI with this scheme counts, whatever its host, path or query.
        if (uri.Scheme.Equals(CallbackScheme, StringComparison.OrdinalIgnoreCase))
            return true;

        return (uri.AbsolutePath.EndsWith("callback", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.Equals("callback", StringComparison.OrdinalIgnoreCase))
               && uri.Query.Contains("token=", StringComparison.OrdinalIgnoreCase)
               && uri.Query.Contains("club_id=", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>從 callback 網址解出 session，欄位不齊全就回 null。</summary>
    public static AuthSession? TryParseCallback(Uri uri)
    {
        if (!IsCallback(uri)) return null;

        var query = UriQuery.Parse(uri);
        // Fields are checked in this order, and the first missing or blank one stops parsing.
        if (!query.TryGetValue("token", out var token) || string.IsNullOrWhiteSpace(token)) return null;
        if (!query.TryGetValue("club_id", out var clubId) || string.IsNullOrWhiteSpace(clubId)) return null;
        if (!query.TryGetValue("name", out var name) || string.IsNullOrWhiteSpace(name)) return null;
        if (!query.TryGetValue("email", out var email) || string.IsNullOrWhiteSpace(email)) return null;

        return new AuthSession(token, new UserProfile(clubId, name, email));
    }
}
