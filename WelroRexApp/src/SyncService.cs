/*
 * Immutable records describing an account snapshot: usage limits, feature switches, billing state
 * and device counts.
 */
namespace WelroRex.App;

internal sealed record UsageLimits(int? Scripts, int? Products, int? StatsHistory);
/// <summary>
/// Each flag is nullable, so a value may be absent rather than false.
/// </summary>
internal sealed record FeatureAccess(bool? DualScreen, bool? QuickSwitch, bool? ReferenceResume);

/// <summary>客户端账号快照</summary>
internal sealed record AccountSnapshot(string AccountId, string InviteCode, bool BetaUser,
    bool BillingEnabled, bool Authorized, string PaymentStatus, DateTimeOffset? ExpiresAt, string Tier, UsageLimits Limits, FeatureAccess? Features = null,
    bool? CanBindInvite = null, int? ActiveDevices = null, int? MaxDevices = null);
