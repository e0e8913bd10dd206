/*
 * Maps each license kind to its day count, sale status, display name and storage key, and maps
 * storage keys back to kinds. The registry stores only the kind byte, so these tables decide what
 * a code grants.
 */
namespace Cine.Core.Licensing;

/// <summary>
/// ライセンスの種類（券種）ごとの日数・区分・名称。<c>codes.bin</c> には券種だけを
/// 持たせ、日数はここで決める。
/// </summary>
public static class LicenseKindExtensions
{
    /// <summary>テスター用コードの日数。</summary>
    public const int TesterDays = 730;

    /// <summary>
    /// Demo and any undefined kind give 0 days.
    /// </summary>
    public static int Days(this LicenseKind kind) => kind switch
    {
        LicenseKind.Ticket30 => 30,
        LicenseKind.Ticket365 => 365,
        LicenseKind.Tester => TesterDays,
        _ => 0,
    };

    /// <summary>
    /// Only Demo returns true here. Days gives 0 for it, so the two must be read together.
    /// </summary>
    public static bool IsUnlimited(this LicenseKind kind) => kind == LicenseKind.Demo;

    /// <summary>販売する券種か。テスター用とデモ用は除く。</summary>
    public static bool IsForSale(this LicenseKind kind) =>
        kind is LicenseKind.Ticket30 or LicenseKind.Ticket365;

    /// <summary>画面・帳簿に出す名称。</summary>
    public static string DisplayName(this LicenseKind kind) => kind switch
    {
        LicenseKind.Ticket30 => "30日券",
        LicenseKind.Ticket365 => "365日券",
        LicenseKind.Tester => $"テスト用（{TesterDays}日）",
        LicenseKind.Demo => "デモ用（無期限）",
        _ => "不明な券種",
    };

    /// <summary>保存に使うキー。</summary>
    public static string StorageKey(this LicenseKind kind) => kind switch
    {
        LicenseKind.Ticket30 => "ticket30",
        LicenseKind.Ticket365 => "ticket365",
        LicenseKind.Tester => "tester",
        LicenseKind.Demo => "demo",
        _ => "unknown",
    };

    /// <summary>保存キーから券種を引く。知らないキーなら <c>null</c>。</summary>
    public static LicenseKind? FromStorageKey(string key) => key switch
    {
        "ticket30" => LicenseKind.Ticket30,
        "ticket365" => LicenseKind.Ticket365,
        "tester" => LicenseKind.Tester,
        "demo" => LicenseKind.Demo,
        _ => null,
    };
}
