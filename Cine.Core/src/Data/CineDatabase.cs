/*
 * Owns the one SQLite connection behind the application's stored data. Open is the only way to get
 * an instance. It creates the folder, opens the connection with foreign keys on and pooling off,
 * and runs the whole schema. After that, the stores issue their commands on Connection for as long
 * as the program runs. The schema makes the settings table the key–value store used by GetSetting
 * and SetSetting. Dispose closes the connection and so releases the file.
 */
using Microsoft.Data.Sqlite;

namespace Cine.Core.Data;

/// <summary>
/// 一覧・マスクテンプレート・ライセンス・設定を入れる SQLite のデータベース。
/// 開いたときに足りない表を作る。使うのは UI のスレッドだけ。
/// </summary>
public sealed class CineDatabase : IDisposable
{
    /// <summary>
    /// Tables are created only when missing, so opening an existing file keeps its rows.
    /// mask_rects, series, instances and study_sources go with their parent row through ON DELETE
    /// CASCADE, which needs foreign keys on.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS settings(
            key   TEXT PRIMARY KEY,
            value TEXT NOT NULL);

        CREATE TABLE IF NOT EXISTS mask_templates(
            id         INTEGER PRIMARY KEY,
            device_key TEXT NOT NULL UNIQUE,
            name       TEXT,
            fill_mode  TEXT NOT NULL,
            created_at TEXT NOT NULL,
            kind       TEXT,
            width      INTEGER,
            height     INTEGER,
            crop_x REAL, crop_y REAL, crop_w REAL, crop_h REAL);

        CREATE TABLE IF NOT EXISTS mask_rects(
            id          INTEGER PRIMARY KEY,
            template_id INTEGER NOT NULL REFERENCES mask_templates(id) ON DELETE CASCADE,
            x REAL NOT NULL, y REAL NOT NULL, w REAL NOT NULL, h REAL NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_mask_rects_template ON mask_rects(template_id);

        CREATE TABLE IF NOT EXISTS license(
            id           INTEGER PRIMARY KEY,
            code         TEXT,
            kind         TEXT NOT NULL,
            machine_id   TEXT NOT NULL,
            activated_at TEXT NOT NULL,
            starts_at    TEXT,
            expires_at   TEXT NOT NULL,
            last_seen_at TEXT NOT NULL,
            signature    TEXT);

        CREATE TABLE IF NOT EXISTS license_history(
            code_hash    TEXT PRIMARY KEY,
            kind         TEXT NOT NULL,
            activated_at TEXT NOT NULL,
            starts_at    TEXT,
            expires_at   TEXT NOT NULL);

        CREATE TABLE IF NOT EXISTS studies(
            study_uid          TEXT PRIMARY KEY,
            patient_id         TEXT,
            patient_name       TEXT,
            patient_birth_date TEXT,
            patient_sex        TEXT,
            study_date         TEXT,
            study_time         TEXT,
            study_description  TEXT,
            accession_number   TEXT,
            modality           TEXT,
            body_part          TEXT,
            imported_at        TEXT NOT NULL);

        CREATE TABLE IF NOT EXISTS study_sources(
            study_uid TEXT NOT NULL REFERENCES studies(study_uid) ON DELETE CASCADE,
            label     TEXT NOT NULL,
            PRIMARY KEY(study_uid, label));

        CREATE TABLE IF NOT EXISTS series(
            series_uid         TEXT PRIMARY KEY,
            study_uid          TEXT NOT NULL REFERENCES studies(study_uid) ON DELETE CASCADE,
            series_number      INTEGER,
            series_description TEXT,
            modality           TEXT,
            body_part          TEXT,
            rows               INTEGER NOT NULL,
            columns            INTEGER NOT NULL,
            photometric        TEXT,
            transfer_syntax    TEXT,
            frame_time_ms      REAL,
            device_key         TEXT,
            device_name        TEXT,
            unsupported_note   TEXT,
            source_path        TEXT,
            input_kind         TEXT,
            frame_count        INTEGER,
            duration_ms        REAL,
            name_date          TEXT,
            original_name      TEXT,
            original_folder    TEXT,
            content_key        TEXT);
        CREATE INDEX IF NOT EXISTS ix_series_study ON series(study_uid);

        CREATE TABLE IF NOT EXISTS instances(
            sop_instance_uid TEXT PRIMARY KEY,
            series_uid       TEXT NOT NULL REFERENCES series(series_uid) ON DELETE CASCADE,
            file_path        TEXT NOT NULL,
            instance_number  INTEGER,
            slice_location   REAL,
            frame_count      INTEGER NOT NULL,
            size_bytes       INTEGER,
            fingerprint      TEXT);
        CREATE INDEX IF NOT EXISTS ix_instances_series ON instances(series_uid);
        """;

    /// <summary>
    /// The constructor is private, so every instance comes from Open with an open connection and
    /// the schema already applied.
    /// </summary>
    private CineDatabase(SqliteConnection connection) => Connection = connection;

    /// <summary>開いたままの接続。外部キーは有効。</summary>
    public SqliteConnection Connection { get; }

    /// <summary>
    /// データベースを開き（無ければ作り）、表を揃える。<paramref name="path"/> が null なら既定の場所
    ///（作業用の保管庫 work や記録 logs と並べ、work の中には置かない）。
    /// </summary>
    public static CineDatabase Open(string? path)
    {
        // With no path given, the file goes in a fixed subfolder of the user's local application
        // data folder.
        path ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuadaRo", "cine", "cine.db");
        // GetFullPath lets a bare file name resolve against the current directory.
        // GetDirectoryName returns null for a root path, and the check below then skips folder
        // creation.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        // CreateDirectory does nothing when the folder already exists.
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

        // One connection lives as long as the program, so pooling would only keep the file open
        // after Dispose.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            ForeignKeys = true,
            Pooling = false,
        }.ToString());
        try
        {
            // If the file does not exist, opening the connection creates it.
            connection.Open();
            using var cmd = connection.CreateCommand();
            // Schema holds several statements, and one ExecuteNonQuery runs all of them.
            cmd.CommandText = Schema;
            cmd.ExecuteNonQuery();
        }
        catch
        {
            // If opening or the schema fails, the connection is disposed so the file is not left
            // open, and the original exception is rethrown.
            connection.Dispose();
            throw;
        }
        return new CineDatabase(connection);
    }

    /// <returns>覚えていなければ null。</returns>
    public string? GetSetting(string key)
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key = $k;";
        cmd.Parameters.AddWithValue("$k", key);
        // ExecuteScalar gives null when no row matches the key, so a missing setting returns null.
        return cmd.ExecuteScalar() as string;
    }

    public void SetSetting(string key, string value)
    {
        using var cmd = Connection.CreateCommand();
        // This is an upsert: a new key is inserted, and an existing key has its value replaced
        // with the proposed one (excluded.value).
        cmd.CommandText = "INSERT INTO settings(key, value) VALUES($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>データベースが使っている大きさ（バイト）。</summary>
    public long GetDatabaseSizeBytes()
    {
        using var cmd = Connection.CreateCommand();
        // The size is the allocated page count times the page size. For example, 1000 pages of
        // 4096 bytes gives 4,096,000.
        cmd.CommandText = "SELECT page_count * page_size FROM pragma_page_count(), pragma_page_size();";
        // ExecuteScalar returns the product boxed, so Convert.ToInt64 unboxes it.
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// With pooling off, disposing the connection releases the database file.
    /// </summary>
    public void Dispose() => Connection.Dispose();
}
