/*
 * Activates, checks and stores a single license row in SQLite. Activate checks a code's format,
 * looks up its kind in the registry, and rejects codes whose hash is already in license_history.
 * It then writes the row with an HMAC keyed by this machine's value and records the hash.
 * GetStatus reads the row back and treats an unreadable, unsigned, mis-signed or other-machine row
 * as no license. It also moves LastSeenAt forward, so a clock set well back is caught on a later
 * call. Each write to the license row re-signs it, because the signature covers every column
 * except itself.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Cine.Core.Data;
using Microsoft.Data.Sqlite;

namespace Cine.Core.Licensing;

/// <summary>
/// ライセンス（コード方式）の有効化・判定・保存を担う。<para/>
/// 仕様: 16 文字のライセンスコードを入力 → registry でコードの存在と種類を確認 →
/// <c>license</c> テーブルに「PC の識別値」とコードを保存し、HMAC 署名を付ける。
/// 判定時は保存行の署名を再計算して照合するため、日付などを直す改ざんは検出される。
/// 時計の巻き戻し対策として「最終起動日時（LastSeenAt）」を進める。<para/>
/// 同じコードは同じ PC で二度使えない（<c>license_history</c> にコードの
/// ハッシュを控えておき、使ったコードを入口で拒否する）。有効期間中に登録したコードは
/// 今の期間に足されるのではなく今の期間の後ろにつながる。
/// </summary>
public sealed class LicenseManager
{
    /// <summary>時刻の戻しの許容幅（時計を少し直しただけで使えなくならないように）。</summary>
    public static readonly TimeSpan ClockGrace = TimeSpan.FromHours(6);

    /// <summary>
    /// All stored dates use this format with invariant culture, so fractions of a second are
    /// dropped on save, and the signature is computed over the same formatted text.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

    private readonly CineDatabase _db;
    private readonly CodeRegistry _registry;

    public LicenseManager(CineDatabase db, CodeRegistry? registry = null)
    {
        _db = db;
        _registry = registry ?? CodeRegistry.LoadEmbedded();
    }

    /// <summary>登録済みのコード数。</summary>
    public int RegisteredCodeCount => _registry.Count;

    /// <summary>現在のライセンス状態。<paramref name="nowOverride"/> を渡すと時刻判定をそれで行う（テスト用）。</summary>
    public LicenseStatus GetStatus(DateTime? nowOverride = null)
    {
        DateTime now = nowOverride ?? DateTime.Now;
        string machineDisplay = MachineId.GetDisplayCode();
        Row? row = ReadRow();
        if (row is null)
        {
            return new LicenseStatus(LicenseState.NoLicense, null, null, null, 0, machineDisplay);
        }

        // 署名が合わない（あるいは署名そのものが無い）= 内容を直した
        if (row.Signature != SignRow(row))
        {
            return new LicenseStatus(LicenseState.NoLicense, null, null, null, 0, machineDisplay);
        }

        // 別の PC のライセンス
        if (!MachineId.Matches(row.MachineId))
        {
            return new LicenseStatus(LicenseState.NoLicense, null, null, null, 0, machineDisplay);
        }

        // 時刻のこと
        bool rollback = now < row.LastSeenAt - ClockGrace;
        // The check is strict, so with LastSeenAt at 12:00 and a 6-hour grace, 05:59 counts as
        // rollback and 06:00 does not. On rollback the last seen time stands in for now, so the
        // remaining days are not stretched.
        DateTime effectiveNow = rollback ? row.LastSeenAt : now;
        // This writes to the database on every status read, but only when effectiveNow is later
        // than the stored LastSeenAt.
        TouchLastSeen(effectiveNow);

        LicenseKind? kind = LicenseKindExtensions.FromStorageKey(row.Kind);
        double rawDays = (row.ExpiresAt - effectiveNow).TotalDays;
        // Ceiling rounds partial days up, so 2.3 days shows as 3, while -1.5 becomes -1 and is
        // then clamped to 0 below.
        int daysLeft = rawDays > int.MaxValue ? int.MaxValue : (int)Math.Ceiling(rawDays);
        if (daysLeft < 0)
        {
            daysLeft = 0;
        }

        LicenseState state = effectiveNow > row.ExpiresAt ? LicenseState.Expired : LicenseState.Active;

        // A suspected clock rollback overrides both Active and Expired.
        if (rollback)
        {
            state = LicenseState.ClockSuspect;
        }

        return new LicenseStatus(state, kind, row.StartsAt, row.ExpiresAt, daysLeft, machineDisplay);
    }

    /// <summary>16 文字のライセンスコードで有効化する。</summary>
    /// <remarks>
    /// 順序が大事: ① 形式 ② コードの存在（registry） ③ このコードを前に使っていないか
    /// （使ったコードは一切受け付けない） ④ 期に重ねて足していく。
    /// ①②は「間違いかも」、③は「もう使った」なので、分けて言う。
    /// </remarks>
    public ActivationResult Activate(string input, DateTime? nowOverride = null)
    {
        DateTime now = nowOverride ?? DateTime.Now;

        if (!LicenseCode.TryNormalize(input, out string code))
        {
            return Fail("コードの形式が違います。16文字のコードを入力してください。", now);
        }

        LicenseKind? kind = _registry.Lookup(code);
        if (kind is null)
        {
            return Fail("このコードは使えません。入力に誤りがないかご確認ください。", now);
        }

        // 同じコードは同じ PC で二度使えない
        string codeHash = Convert.ToHexString(CodeRegistry.HashOf(code)).ToLowerInvariant();
        // Only the hash is looked up. Clear does not touch license_history, so a code stays
        // rejected on this PC even after the license is cleared.
        HistoryRow? used = ReadHistory(codeHash);
        if (used is not null)
        {
            return Fail(
                $"このコードは、このPCで既に使用済みです（{used.ActivatedAt:yyyy年M月d日} に有効化）。"
                + "別のコードを入力してください。",
                now);
        }

        // This read also advances LastSeenAt before the new row is written.
        LicenseStatus current = GetStatus(now);
        // Only an Active license is extended. Expired, ClockSuspect or no license all start from
        // now. Example: Active with 10 days left plus a kind whose Days is 30 gives a start 10
        // days from now and an expiry 40 days from now.
        DateTime baseDate = current.State == LicenseState.Active && current.ExpiresAt is DateTime expiresAt
            ? expiresAt
            : now; // 有効期間中なら「その終わりの日」に、そうでなければ「今」に足す

        DateTime startsAt = baseDate;
        // Unlimited kinds get the fixed far-future expiry instead of a day count.
        DateTime expiresAt2 = LicenseKindExtensions.IsUnlimited(kind.Value)
            ? new DateTime(9999, 12, 31)
            : startsAt.AddDays(LicenseKindExtensions.Days(kind.Value));

        // The signature starts empty and is filled next. SignRow ignores the Signature field, so
        // the value placed here does not affect the result.
        Row row = new(code, LicenseKindExtensions.StorageKey(kind.Value), MachineId.GetStorageValue(), now, startsAt, expiresAt2, now, string.Empty);
        WriteRow(row with { Signature = SignRow(row) });
        // ON CONFLICT DO NOTHING keeps the first history row if the same hash is ever written
        // twice.
        WriteHistory(codeHash, kind.Value, now, startsAt, expiresAt2);

        LicenseStatus status = GetStatus(now);
        string message = LicenseKindExtensions.IsUnlimited(kind.Value)
            ? $"{LicenseKindExtensions.DisplayName(kind.Value)}を有効にしました。期限はありません。"
            : startsAt > now
                ? $"{LicenseKindExtensions.DisplayName(kind.Value)}を登録しました。"
                  + $"今のライセンスが切れる {startsAt:yyyy年M月d日} から使えます（{expiresAt2:yyyy年M月d日} まで）。"
                : $"{LicenseKindExtensions.DisplayName(kind.Value)}を有効にしました。{expiresAt2:yyyy年M月d日} まで使えます。";

        return new ActivationResult(true, message, status);
    }

    /// <summary>保存済みのライセンスを消す。</summary>
    public void Clear()
    {
        // Only the license row is removed. The history of used codes remains.
        Execute("DELETE FROM license;");
    }

    private ActivationResult Fail(string message, DateTime now)
        => new(false, message, GetStatus(now));

    private Row? ReadRow()
    {
        using SqliteCommand command = _db.Connection.CreateCommand();
        command.CommandText = "SELECT code, kind, machine_id, activated_at, starts_at, expires_at, last_seen_at, signature "
            + "FROM license WHERE id = 1;";
        using SqliteDataReader reader = command.ExecuteReader();
        // Only row id 1 is ever read or written, so at most one license exists at a time.
        if (!reader.Read())
        {
            return null;
        }

        // starts_at が無い行は、有効化した日を起算日とする
        try
        {
            // A NULL code becomes an empty string. GetString on any other NULL column, or a date
            // in another format, throws and lands in the catch.
            return new Row(
                reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                ParseDate(reader.GetString(3)),
                ParseDate(reader.IsDBNull(4) ? reader.GetString(3) : reader.GetString(4)),
                ParseDate(reader.GetString(5)),
                ParseDate(reader.GetString(6)),
                reader.GetString(7));
        }
        catch
        {
            // Any unreadable row is reported as no row, which GetStatus shows as NoLicense.
            return null;
        }
    }

    private void WriteRow(Row row)
    {
        using SqliteCommand command = _db.Connection.CreateCommand();
        // This upsert replaces every column of row 1, so the caller must pass a row that has
        // already been signed.
        command.CommandText = """
            INSERT INTO license(id, code, kind, machine_id, activated_at, starts_at, expires_at,
                                last_seen_at, signature)
            VALUES(1, $code, $kind, $mid, $act, $start, $exp, $seen, $sig)
            ON CONFLICT(id) DO UPDATE SET
                code = excluded.code, kind = excluded.kind, machine_id = excluded.machine_id,
                activated_at = excluded.activated_at, starts_at = excluded.starts_at,
                expires_at = excluded.expires_at, last_seen_at = excluded.last_seen_at,
                signature = excluded.signature;
            """;
        command.Parameters.AddWithValue("$code", row.Code);
        command.Parameters.AddWithValue("$kind", row.Kind);
        command.Parameters.AddWithValue("$mid", row.MachineId);
        command.Parameters.AddWithValue("$act", Fmt(row.ActivatedAt));
        command.Parameters.AddWithValue("$start", Fmt(row.StartsAt));
        command.Parameters.AddWithValue("$exp", Fmt(row.ExpiresAt));
        command.Parameters.AddWithValue("$seen", Fmt(row.LastSeenAt));
        command.Parameters.AddWithValue("$sig", row.Signature);
        command.ExecuteNonQuery();
    }

    /// <summary>最終起動日時を進める（署名も作り直す）。</summary>
    private void TouchLastSeen(DateTime now)
    {
        Row? row = ReadRow();
        if (row is null)
        {
            return;
        }

        // LastSeenAt only ever moves forward. An equal or earlier time leaves the row and its
        // signature unchanged.
        if (now <= row.LastSeenAt)
        {
            return;
        }

        // 署名は保存行の内容から作るので、署名を作り直してから保存する
        Row updatedRow = row with { LastSeenAt = now };
        // Writing updatedRow without re-signing would make the next GetStatus report NoLicense.
        WriteRow(updatedRow with { Signature = SignRow(updatedRow) });
    }

    private HistoryRow? ReadHistory(string codeHash)
    {
        using SqliteCommand command = _db.Connection.CreateCommand();
        command.CommandText = "SELECT kind, activated_at, expires_at FROM license_history WHERE code_hash = $h;";
        command.Parameters.AddWithValue("$h", codeHash);
        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        try
        {
            return new HistoryRow(reader.GetString(0), ParseDate(reader.GetString(1)), ParseDate(reader.GetString(2)));
        }
        catch
        {
            // A malformed history date is treated as "not used", so that code would pass the reuse
            // check.
            return null;
        }
    }

    private void WriteHistory(string codeHash, LicenseKind kind, DateTime activatedAt, DateTime startsAt, DateTime expiresAt)
    {
        using SqliteCommand command = _db.Connection.CreateCommand();
        command.CommandText = """
            INSERT INTO license_history(code_hash, kind, activated_at, starts_at, expires_at)
            VALUES($h, $k, $a, $s, $e)
            ON CONFLICT(code_hash) DO NOTHING;
            """;
        command.Parameters.AddWithValue("$h", codeHash);
        command.Parameters.AddWithValue("$k", LicenseKindExtensions.StorageKey(kind));
        command.Parameters.AddWithValue("$a", Fmt(activatedAt));
        command.Parameters.AddWithValue("$s", Fmt(startsAt));
        command.Parameters.AddWithValue("$e", Fmt(expiresAt));
        command.ExecuteNonQuery();
    }

    private void Execute(string sql)
    {
        using SqliteCommand command = _db.Connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// 保存行の改ざん検知用 HMAC。鍵は「定数 + この PC の識別値」の SHA-256。
    /// </summary>
    private static string SignRow(Row row)
    {
        // The row fields are joined in a fixed order with "|". Changing this order or the date
        // format invalidates every row already stored.
        string material = string.Join("|", row.Code, row.Kind, row.MachineId, Fmt(row.ActivatedAt), Fmt(row.StartsAt), Fmt(row.ExpiresAt), Fmt(row.LastSeenAt));
        // The key mixes in this machine's storage value, so a row copied to another PC fails here
        // even before the machine id check.
        return Convert.ToHexString(HMACSHA256.HashData(
                SHA256.HashData(Encoding.UTF8.GetBytes("REPLACE_WITH_LICENSE_ROW_SECRET|"
                                                            + MachineId.GetStorageValue())),
                Encoding.UTF8.GetBytes(material)))
            .ToLowerInvariant();
    }

    private static string Fmt(DateTime value)
        => value.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// ParseExact throws on any other format. Both readers catch this and return null.
    /// </summary>
    private static DateTime ParseDate(string value)
        => DateTime.ParseExact(value, DateFormat, CultureInfo.InvariantCulture);

    private sealed record Row(
        string Code,
        string Kind,
        string MachineId,
        DateTime ActivatedAt,
        DateTime StartsAt,
        DateTime ExpiresAt,
        DateTime LastSeenAt,
        string Signature);

    private sealed record HistoryRow(string Kind, DateTime ActivatedAt, DateTime ExpiresAt);
}
