/*
 * Keeps the imported list of studies, series, instances and source labels in the CineDatabase
 * tables. Each import runs in one transaction, whether it adds DICOM headers or generic video and
 * image items. GetStudies reads studies, labels and series in three queries and joins them in
 * memory by study UID. Deletions first use Remove to collect file paths and counts. They then
 * delete the parent rows and let ON DELETE CASCADE take the instances, while the files themselves
 * are left to the caller. Every command goes through Cmd, which binds parameters and turns null
 * into DBNull.
 */
using System.Globalization;
using Cine.Core.Dicom;
using Cine.Core.Generic;
using Microsoft.Data.Sqlite;

namespace Cine.Core.Data;

/// <summary>
/// 取り込んだ検査・シリーズ・画像の一覧（ライブラリ）の保存と読み出し。
/// ファイルそのものは持たず、パスだけを覚える。
/// </summary>
public sealed class LibraryStore
{
    /// <summary>検査一覧の並べ方。先頭（検査日の新しい順）が既定。</summary>
    public enum StudyListSort
    {
        /// <summary>
        /// The value 0 matches the default branch of the sort switch, so any unlisted value also
        /// sorts by study date, newest first.
        /// </summary>
        StudyDateDescending = 0,
        StudyDateAscending,
        Patient,
        Modality,
        BodyPart,
        Imported,
    }

    /// <summary>
    /// GetSeriesFiles, GetSeriesSliceLocations and the series' FilePath all use this order, so
    /// their lists line up. Files without an instance number go last.
    /// </summary>
    private const string FileOrder = "instance_number IS NULL, instance_number, file_path";

    /// <summary>
    /// The shared connection; every command here runs on it.
    /// </summary>
    private readonly CineDatabase _db;

    public LibraryStore(CineDatabase db) => _db = db;

    /// <summary>
    /// This is local time in a fixed, zero-padded format, so sorting the text with "imported_at
    /// DESC" gives newest first.
    /// </summary>
    private static string Now =>
        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>検査の一覧。各検査にシリーズと取り込み元の名前（一度ずつ）を付ける。</summary>
    public IReadOnlyList<StudyRecord> GetStudies(StudyListSort sort)
    {
        // Studies without the sorted value go last in every order.
        var order = sort switch
        {
            StudyListSort.StudyDateAscending => "study_date IS NULL, study_date, study_time",
            StudyListSort.Patient => "patient_name IS NULL, patient_name COLLATE NOCASE, study_date DESC",
            StudyListSort.Modality => "modality IS NULL, modality, study_date DESC",
            StudyListSort.BodyPart => "body_part IS NULL, body_part COLLATE NOCASE, study_date DESC",
            StudyListSort.Imported => "imported_at DESC",
            _ => "study_date IS NULL, study_date DESC, study_time DESC",
        };
        // The list keeps the SQL order, and the dictionary lets labels and series find their study
        // by UID.
        var studies = new List<StudyRecord>();
        var byUid = new Dictionary<string, StudyRecord>(StringComparer.Ordinal);
        // study_uid is the final sort key, so studies that tie on every sort value still come out
        // in a fixed order.
        using (var cmd = Cmd(null, @"SELECT study_uid, patient_id, patient_name, patient_birth_date, patient_sex,
       study_date, study_time, study_description, accession_number, modality, body_part, imported_at
FROM studies ORDER BY " + order + ", study_uid;"))
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                var study = new StudyRecord
                {
                    StudyUid = r.GetString(0),
                    PatientId = Text(r, 1),
                    PatientName = Text(r, 2),
                    PatientBirthDate = Text(r, 3),
                    PatientSex = Text(r, 4),
                    StudyDate = Text(r, 5),
                    StudyTime = Text(r, 6),
                    StudyDescription = Text(r, 7),
                    AccessionNumber = Text(r, 8),
                    Modality = Text(r, 9),
                    BodyPart = Text(r, 10),
                    ImportedAt = Text(r, 11),
                };
                studies.Add(study);
                byUid[study.StudyUid] = study;
            }
        }

        // The primary key keeps each label once per study.
        using (var cmd = Cmd(null, "SELECT study_uid, label FROM study_sources ORDER BY rowid;"))
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
                if (byUid.TryGetValue(r.GetString(0), out var study)) study.SourceLabels.Add(r.GetString(1));
        }

        // A video counts as multi-frame even while its frame count is unknown (0). A sequence is
        // two or more single-frame files.
        using (var cmd = Cmd(null, $@"SELECT s.series_uid, s.study_uid, s.series_number, s.series_description,
       s.modality, s.body_part, s.rows, s.columns, s.photometric, s.transfer_syntax, s.frame_time_ms,
       s.device_key, s.device_name, s.unsupported_note, s.input_kind, s.name_date, s.duration_ms,
       s.original_name, s.original_folder,
       COALESCE(s.frame_count, MAX(i.frame_count)), COUNT(*), SUM(i.frame_count <= 1),
       (SELECT file_path FROM instances WHERE series_uid = s.series_uid ORDER BY {FileOrder} LIMIT 1)
FROM series s JOIN instances i ON i.series_uid = s.series_uid
GROUP BY s.series_uid
ORDER BY s.series_number IS NULL, s.series_number, s.series_uid;"))
        using (var r = cmd.ExecuteReader())
        {
            // The inner join drops series that have no instances. The GROUP BY gives one row per
            // series: its own frame_count or else the largest instance frame count, the instance
            // count, the number of single-frame files, and the first file in FileOrder.
            while (r.Read())
            {
                // A series whose study is not in the list is skipped.
                if (!byUid.TryGetValue(r.GetString(1), out var study)) continue;
                var inputKind = Text(r, 14);
                // This column is never null: the join guarantees at least one instance, and
                // instances.frame_count is NOT NULL.
                var frameCount = r.GetInt32(19);
                // Example: three single-frame files give frameCount 1, three instances and three
                // single-frame files, so the series is a sequence but not multi-frame. A video
                // stored with frame_count 0 still counts as multi-frame. IsSupported is true
                // exactly when unsupported_note is NULL.
                study.Series.Add(new SeriesRecord
                {
                    SeriesUid = r.GetString(0),
                    StudyUid = study.StudyUid,
                    SeriesNumber = r.IsDBNull(2) ? null : r.GetInt32(2),
                    SeriesDescription = Text(r, 3),
                    Modality = Text(r, 4),
                    BodyPart = Text(r, 5),
                    Rows = r.GetInt32(6),
                    Columns = r.GetInt32(7),
                    Photometric = Text(r, 8),
                    TransferSyntax = Text(r, 9),
                    FrameTimeMs = r.IsDBNull(10) ? null : r.GetDouble(10),
                    DeviceKey = Text(r, 11),
                    DeviceName = Text(r, 12),
                    UnsupportedNote = Text(r, 13),
                    IsSupported = r.IsDBNull(13),
                    InputKind = inputKind,
                    NameDate = Text(r, 15),
                    DurationMs = r.IsDBNull(16) ? null : r.GetDouble(16),
                    OriginalName = Text(r, 17),
                    OriginalFolder = Text(r, 18),
                    FrameCount = frameCount,
                    InstanceCount = r.GetInt32(20),
                    IsMultiFrame = inputKind == "video" || frameCount >= 2,
                    IsSequence = r.GetInt32(21) >= 2,
                    FilePath = r.GetString(22),
                });
            }
        }
        return studies;
    }

    /// <summary>
    /// 未対応として覚えたシリーズの転送構文を今の対応表で見直し、読めるようになったものの印を外す。
    /// </summary>
    /// <returns>読めるようになったシリーズの数。</returns>
    public int RecheckSupport()
    {
        // The UIDs are collected first and updated only after the reader is disposed, so the rows
        // being read are not changed during the read.
        var recovered = new List<string>();
        using (var cmd = Cmd(null, "SELECT series_uid, transfer_syntax FROM series WHERE unsupported_note IS NOT NULL;"))
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
                if (TransferSyntaxSupport.Resolve(Text(r, 1)).IsSupported) recovered.Add(r.GetString(0));
        }
        foreach (var uid in recovered)
            Exec(null, "UPDATE series SET unsupported_note = NULL WHERE series_uid = $u;", ("$u", uid));
        return recovered.Count;
    }

    /// <summary>
    /// DICOM のヘッダを一覧へ入れる。同じ SOP Instance UID の画像は足さずに差し替える。
    /// 検査・シリーズ・画像の UID のどれかが無いヘッダは飛ばす。
    /// </summary>
    public ImportSummary Import(IReadOnlyList<DicomHeader> headers, string sourcePath, string? sourceLabel)
    {
        var summary = new ImportSummary();
        var now = Now;
        // All headers go in one transaction. If anything throws, the transaction is disposed
        // without a commit and none of the headers are kept.
        using var tx = _db.Connection.BeginTransaction();
        foreach (var h in headers)
        {
            if (string.IsNullOrEmpty(h.StudyUid) || string.IsNullOrEmpty(h.SeriesUid)
                || string.IsNullOrEmpty(h.SopInstanceUid)) continue;

            // The first header of a study or series decides its fields; later ones leave them as
            // they are.
            summary.NewStudies += Exec(tx, @"INSERT INTO studies(study_uid, patient_id, patient_name, patient_birth_date,
    patient_sex, study_date, study_time, study_description, accession_number, modality, body_part, imported_at)
VALUES($u, $pid, $pn, $pb, $ps, $d, $t, $desc, $acc, $mod, $bp, $at)
ON CONFLICT(study_uid) DO NOTHING;",
                ("$u", h.StudyUid), ("$pid", h.PatientId), ("$pn", h.PatientName), ("$pb", h.PatientBirthDate),
                ("$ps", h.PatientSex), ("$d", h.StudyDate), ("$t", h.StudyTime), ("$desc", h.StudyDescription),
                ("$acc", h.AccessionNumber), ("$mod", h.Modality), ("$bp", h.BodyPart), ("$at", now));
            // The source label is added for every header; the composite primary key and ON
            // CONFLICT DO NOTHING keep one row per study and label.
            if (sourceLabel is not null)
                Exec(tx, "INSERT INTO study_sources(study_uid, label) VALUES($u, $l) ON CONFLICT DO NOTHING;",
                    ("$u", h.StudyUid), ("$l", sourceLabel));

            // An unsupported transfer syntax is stored with a note holding its display name;
            // RecheckSupport can clear it later.
            var ts = h.TransferSyntax;
            // Exec returns the number of rows affected, which is 0 when ON CONFLICT skips the
            // insert. So NewSeries, like NewStudies above, grows only for a UID first seen here.
            summary.NewSeries += Exec(tx, @"INSERT INTO series(series_uid, study_uid, series_number, series_description,
    modality, body_part, rows, columns, photometric, transfer_syntax, frame_time_ms, device_key, device_name,
    unsupported_note, source_path)
VALUES($u, $st, $n, $desc, $mod, $bp, $rows, $cols, $ph, $ts, $ft, $dk, $dn, $note, $src)
ON CONFLICT(series_uid) DO NOTHING;",
                ("$u", h.SeriesUid), ("$st", h.StudyUid), ("$n", h.SeriesNumber), ("$desc", h.SeriesDescription),
                ("$mod", h.Modality), ("$bp", h.BodyPart), ("$rows", h.Rows), ("$cols", h.Columns),
                ("$ph", h.PhotometricInterpretation), ("$ts", ts.Uid), ("$ft", h.FrameTimeMs),
                ("$dk", h.DeviceKey), ("$dn", h.DeviceName),
                ("$note", ts.IsSupported ? null : "未対応の形式: " + ts.DisplayName), ("$src", sourcePath));

            // The update comes first: a known SOP Instance UID has its row rewritten, including a
            // move to another series, and known counts the rows that matched.
            var known = Exec(tx, @"UPDATE instances SET series_uid = $s, file_path = $p, instance_number = $n,
    slice_location = $loc, frame_count = $f WHERE sop_instance_uid = $u;",
                ("$u", h.SopInstanceUid), ("$s", h.SeriesUid), ("$p", h.FilePath), ("$n", h.InstanceNumber),
                ("$loc", h.SliceLocation), ("$f", h.FrameCount));
            if (known > 0)
            {
                summary.UpdatedInstances++;
                continue;
            }
            // The insert runs only when no existing row matched, so each SOP Instance UID stays a
            // single row.
            Exec(tx, @"INSERT INTO instances(sop_instance_uid, series_uid, file_path, instance_number, slice_location, frame_count)
VALUES($u, $s, $p, $n, $loc, $f);",
                ("$u", h.SopInstanceUid), ("$s", h.SeriesUid), ("$p", h.FilePath), ("$n", h.InstanceNumber),
                ("$loc", h.SliceLocation), ("$f", h.FrameCount));
            summary.NewInstances++;
        }
        // Without this commit, disposing the transaction would roll back every row written above.
        tx.Commit();
        return summary;
    }

    /// <summary>
    /// 動画・画像の素材を一つの検査として入れる。UID はここで作る。
    /// 検査日は取り込んだ日、検査の説明は <paramref name="studyName"/>。
    /// </summary>
    public GenericImportSummary ImportGeneric(IReadOnlyList<GenericImportItem> items, string sourceRoot,
        string studyName, DateTime importedAt)
    {
        // Every call makes a new study UID, so importing the same material again creates a
        // separate study.
        var studyUid = GenericUid.New();
        int videos = 0, imageFolders = 0, images = 0;
        using var tx = _db.Connection.BeginTransaction();
        // study_date uses the DICOM YYYYMMDD form, so generic studies sort by date alongside DICOM
        // studies.
        Exec(tx, "INSERT INTO studies(study_uid, study_date, study_description, imported_at) VALUES($u, $d, $n, $at);",
            ("$u", studyUid), ("$d", importedAt.ToString("yyyyMMdd", CultureInfo.InvariantCulture)), ("$n", studyName),
            ("$at", importedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
        // Series are numbered 1, 2, 3 and so on in item order, which is the order GetStudies lists
        // them.
        var seriesNumber = 0;
        foreach (var item in items)
        {
            var video = item.Kind == GenericKind.Video;
            if (video) videos++;
            else { imageFolders++; images += item.Files.Count; }
            // A video keeps its frame count (0 = not known yet, see FillGenericCounts); every image
            // is one frame.
            var frames = video ? item.FrameCount : 1;
            var seriesUid = GenericUid.New();
            // content_key is stored here so that GetGenericKeys can later map it back to the
            // item's first file.
            Exec(tx, @"INSERT INTO series(series_uid, study_uid, series_number, rows, columns, frame_time_ms, source_path,
    input_kind, frame_count, duration_ms, name_date, original_name, original_folder, content_key)
VALUES($u, $st, $n, $rows, $cols, $ft, $src, $kind, $f, $dur, $nd, $on, $of, $key);",
                ("$u", seriesUid), ("$st", studyUid), ("$n", ++seriesNumber), ("$rows", item.Height),
                ("$cols", item.Width), ("$ft", item.FrameTimeMs), ("$src", sourceRoot), ("$kind", video ? "video" : "image"),
                ("$f", frames), ("$dur", item.DurationMs),
                ("$nd", item.NameDate?.ToString("yyyyMMdd", CultureInfo.InvariantCulture)),
                ("$on", item.OriginalName), ("$of", item.OriginalFolder), ("$key", item.ContentKey));
            // Instance numbers run from 1 in list order, so FileOrder plays the files back in the
            // order they were given.
            for (var i = 0; i < item.Files.Count; i++)
            {
                var file = item.Files[i];
                // Every file of an item gets the same frame count: the video's count, or 1 for an
                // image.
                Exec(tx, @"INSERT INTO instances(sop_instance_uid, series_uid, file_path, instance_number, frame_count,
    size_bytes, fingerprint) VALUES($u, $s, $p, $n, $f, $size, $fp);",
                    ("$u", GenericUid.New()), ("$s", seriesUid), ("$p", file.Path), ("$n", i + 1), ("$f", frames),
                    ("$size", file.Size), ("$fp", file.Fingerprint));
            }
        }
        tx.Commit();
        // The summary counts videos, image folders and the total number of image files.
        return new GenericImportSummary { StudyUid = studyUid, Videos = videos, ImageFolders = imageFolders, Images = images };
    }

    /// <summary>SOP Instance UID → ファイルのパス。</summary>
    public IReadOnlyDictionary<string, string> GetInstancePaths() =>
        ReadPairs("SELECT sop_instance_uid, file_path FROM instances;");

    /// <summary>汎用素材の中身のキー → 先頭のファイルのパス。</summary>
    public IReadOnlyDictionary<string, string> GetGenericKeys() =>
        ReadPairs($@"SELECT s.content_key,
    (SELECT file_path FROM instances WHERE series_uid = s.series_uid ORDER BY {FileOrder} LIMIT 1)
FROM series s WHERE s.content_key IS NOT NULL AND EXISTS(SELECT 1 FROM instances WHERE series_uid = s.series_uid);");

    /// <summary>シリーズのファイル（再生する順）。</summary>
    public IReadOnlyList<string> GetSeriesFiles(string seriesUid)
    {
        // An unknown series gives an empty list.
        var files = new List<string>();
        using var cmd = Cmd(null, $"SELECT file_path FROM instances WHERE series_uid = $s ORDER BY {FileOrder};", ("$s", seriesUid));
        using var r = cmd.ExecuteReader();
        while (r.Read()) files.Add(r.GetString(0));
        return files;
    }

    /// <summary>シリーズの各ファイルのスライス位置（<see cref="GetSeriesFiles"/> と同じ順）。</summary>
    public IReadOnlyList<double?> GetSeriesSliceLocations(string seriesUid)
    {
        // FileOrder is the same as in GetSeriesFiles, so index i here belongs to file i there; a
        // missing location is null.
        var locations = new List<double?>();
        using var cmd = Cmd(null, $"SELECT slice_location FROM instances WHERE series_uid = $s ORDER BY {FileOrder};", ("$s", seriesUid));
        using var r = cmd.ExecuteReader();
        while (r.Read()) locations.Add(r.IsDBNull(0) ? null : r.GetDouble(0));
        return locations;
    }

    /// <summary>コマ数の分からなかった動画に、開いて数えたコマ数と長さを覚える。</summary>
    /// <returns>書き換えたら true。</returns>
    public bool FillGenericCounts(string seriesUid, int frameCount, double durationMs) =>
        Exec(null, @"UPDATE series SET frame_count = $f, duration_ms = $d
WHERE series_uid = $s AND input_kind = 'video' AND COALESCE(frame_count, 0) = 0;",
            ("$s", seriesUid), ("$f", frameCount), ("$d", durationMs)) > 0;

    /// <summary>
    /// The file list is collected before the delete, while the instance rows still exist. Deleting
    /// the study cascades to its series, instances and sources, and Studies is 0 or 1.
    /// </summary>
    public RemovedEntries DeleteStudy(string studyUid)
    {
        using var tx = _db.Connection.BeginTransaction();
        var removed = Remove(tx, "s.study_uid = $k", studyUid);
        var studies = Exec(tx, "DELETE FROM studies WHERE study_uid = $k;", ("$k", studyUid));
        tx.Commit();
        // Remove leaves Studies at 0, so it is filled in here from the delete count.
        return removed with { Studies = studies };
    }

    /// <summary>シリーズを消す。シリーズが無くなった検査も消す。</summary>
    public RemovedEntries DeleteSeries(string seriesUid) => DeleteSeriesMany(new[] { seriesUid });

    /// <summary>
    /// If a UID is repeated, its second pass finds nothing, so it adds no series and no paths.
    /// </summary>
    public RemovedEntries DeleteSeriesMany(IReadOnlyCollection<string> seriesUids)
    {
        using var tx = _db.Connection.BeginTransaction();
        var series = 0;
        var instances = 0;
        var paths = new List<string>();
        foreach (var uid in seriesUids)
        {
            var removed = Remove(tx, "s.series_uid = $k", uid);
            Exec(tx, "DELETE FROM series WHERE series_uid = $k;", ("$k", uid));
            series += removed.Series;
            instances += removed.Instances;
            paths.AddRange(removed.FilePaths);
        }
        // This deletes every study that has no series, including studies outside the given UIDs.
        var studies = Exec(tx, "DELETE FROM studies WHERE study_uid NOT IN (SELECT study_uid FROM series);");
        tx.Commit();
        return new RemovedEntries(studies, series, instances, paths);
    }

    /// <summary>設定画面に出す検査とシリーズの数。</summary>
    public (int Studies, int Series) CountStudiesAndSeries()
    {
        // The COUNT subqueries always return exactly one row, so a single Read is enough.
        using var cmd = Cmd(null, "SELECT (SELECT COUNT(*) FROM studies), (SELECT COUNT(*) FROM series);");
        using var r = cmd.ExecuteReader();
        r.Read();
        return (r.GetInt32(0), r.GetInt32(1));
    }

    /// <summary>一覧をすべて空にする（ファイルは呼び出し側が消す）。</summary>
    public RemovedEntries Clear()
    {
        // "1 = 1" matches every series, so Remove lists every file. Deleting all studies then
        // cascades through series, instances and sources.
        using var tx = _db.Connection.BeginTransaction();
        var removed = Remove(tx, "1 = 1", null);
        var studies = Exec(tx, "DELETE FROM studies;");
        tx.Commit();
        return removed with { Studies = studies };
    }

    /// <summary>
    /// Counts the series and files that match <paramref name="where"/> (on series s, with $k) and
    /// lists the files. Deleting is left to the caller; the cascade takes the instances along.
    /// </summary>
    private RemovedEntries Remove(SqliteTransaction tx, string where, string? key)
    {
        // Instances equals the number of paths because every instance row has exactly one
        // file_path. Studies is left at 0 for the caller to fill in.
        var paths = new List<string>();
        using (var cmd = Cmd(tx, $"SELECT i.file_path FROM instances i JOIN series s ON s.series_uid = i.series_uid WHERE {where};", ("$k", key)))
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read()) paths.Add(r.GetString(0));
        }
        // The same where clause is applied to series s here, so the count covers exactly the
        // series whose files were listed.
        using var count = Cmd(tx, $"SELECT COUNT(*) FROM series s WHERE {where};", ("$k", key));
        return new RemovedEntries(0, Convert.ToInt32(count.ExecuteScalar()), paths.Count, paths);
    }

    /// <summary>
    /// A repeated key keeps the last value read. The second column must not be null; in
    /// GetGenericKeys the EXISTS clause guarantees a first file.
    /// </summary>
    private Dictionary<string, string> ReadPairs(string sql)
    {
        var pairs = new Dictionary<string, string>(StringComparer.Ordinal);
        using var cmd = Cmd(null, sql);
        using var r = cmd.ExecuteReader();
        while (r.Read()) pairs[r.GetString(0)] = r.GetString(1);
        return pairs;
    }

    /// <summary>
    /// Returns the number of rows the statement affected. The insert and update counters depend on
    /// this value.
    /// </summary>
    private int Exec(SqliteTransaction? tx, string sql, params (string Name, object? Value)[] values)
    {
        using var cmd = Cmd(tx, sql, values);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The caller owns the returned command and must dispose it.
    /// </summary>
    private SqliteCommand Cmd(SqliteTransaction? tx, string sql, params (string Name, object? Value)[] values)
    {
        var cmd = _db.Connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // A null value is bound as DBNull.Value, so it is stored as SQL NULL.
        foreach (var (name, value) in values) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Maps SQL NULL to null so that optional text columns read as null strings.
    /// </summary>
    private static string? Text(SqliteDataReader r, int ordinal) => r.IsDBNull(ordinal) ? null : r.GetString(ordinal);
}
