namespace MiroRio.Core.Api;
/// <summary>Identity from a successful token exchange:
/// club_id is an analytics-club label only, never
/// an authorization input; name/email land in the stored session.</summary>
public sealed record UserProfile(string ClubId, string Name, string Email);
