namespace MiroRio.Core.Api;
/// <summary>A persisted-and-validated session: the raw token plus the
/// profile the exchange returned, so a restored session still knows who
/// it belongs to.</summary>
public sealed record AuthSession(string Token, UserProfile Profile);
