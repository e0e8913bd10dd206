/*
 * Holds one license snapshot and derives display decisions from it: a watermark whenever State is
 * not Active, a toolbar line per state, and a warning for limited Active licenses with three or
 * fewer days left.
 */
using System;

namespace Cine.Core.Licensing;

/// <summary>起動・アクティベート・手動更新のたびに再計算する状態 1 つ。</summary>
public sealed record LicenseStatus(
    LicenseState State,
    LicenseKind? Kind,
    DateTime? StartsAt,
    DateTime? ExpiresAt,
    int RemainingDays,
    string MachineCode)
{
    /// <summary>保存データを出す度に透かしを入れる（= 体験版・期限切れ）。</summary>
    public bool NeedsWatermark => State != LicenseState.Active;

    /// <summary>
    /// A null Kind makes the comparison false, so unlimited only when Kind exists.
    /// </summary>
    public bool IsUnlimited => Kind?.IsUnlimited() == true;

    /// <summary>ツールバーに出す1行。</summary>
    public string ToolbarText => State switch
    {
        LicenseState.Active       => IsUnlimited ? "デモ版" : $"残り {RemainingDays} 日",
        LicenseState.Expired      => "期限切れ（透かしが入ります）",
        LicenseState.ClockSuspect => "日付を確認してください",
        _                         => "体験版",
    };

    /// <summary>残り 3 日以下で注意表示を強める判断。</summary>
    public bool ShouldWarn => State == LicenseState.Active && !IsUnlimited && RemainingDays <= 3;
}

/// <summary>
/// Bundles an activation outcome with its resulting status.
/// </summary>
public sealed record ActivationResult(bool Success, string Message, LicenseStatus Status);
