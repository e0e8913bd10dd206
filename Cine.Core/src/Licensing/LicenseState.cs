/*
 * Four license states with explicit numbers, so each name keeps its integer value.
 */
namespace Cine.Core.Licensing;

/// <summary>ライセンスの状態。Active 以外は書き出しに透かしが入る。</summary>
public enum LicenseState
{
    NoLicense = 0,
    Active = 1,
    Expired = 2,
    ClockSuspect = 3,
}
