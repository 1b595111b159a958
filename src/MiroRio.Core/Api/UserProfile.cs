namespace MiroRio.Core.Api;
/// <summary>Identity from a successful token exchange (spec §2.4 step 5):
/// club_id is a DeviceSettings analytics-club label only, never
/// an authorization input; name/email land in the stored session.</summary>
public sealed record UserProfile(string ClubId, string Name, string Email);
