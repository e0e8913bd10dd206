/*
 * Saves, loads, counts and deletes mask templates through the connection of the CineDatabase
 * passed in. Per-device and named templates share the mask_templates table and are told apart by
 * the kind column. That column is null for per-device rows and "generic" for named ones. The key
 * goes in device_key, which the upsert uses as its conflict target. Each template's rectangles
 * live in mask_rects, linked by template_id. A save runs in one transaction that upserts the
 * template row and then replaces all of its rectangles.
 */
using System.Globalization;
using Cine.Core.Imaging;

namespace Cine.Core.Data;

/// <summary>
/// マスクテンプレートの保存と読み出し。
/// 装置ごとのテンプレートと、名前つきの汎用テンプレートを同じテーブルに置く。
/// </summary>
public sealed class MaskTemplateStore
{
    private readonly CineDatabase _db;

    /// <summary>
    /// Written to the kind column for named templates only. The null-kind filters in CountTemplates
    /// and DeleteAllTemplates rely on per-device rows leaving it null.
    /// </summary>
    public const string GenericKind = "generic";

    public MaskTemplateStore(CineDatabase db) => _db = db;

    /// <summary>
    /// Local time as year-first text, written to created_at on every save, including overwrites of
    /// an existing key.
    /// </summary>
    private static string Now =>
        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    public void Save(string? templateKey, MaskSet masks)
    {
        // A null key from MaskTemplateKey.For, which means the device is unknown, is refused here
        // rather than stored.
        if (string.IsNullOrEmpty(templateKey))
            throw new ArgumentException("装置を識別できないため、テンプレートとして保存できません。", nameof(templateKey));
        // Generic keys are refused so that a named row always gets its kind, width and height.
        // Only SaveGeneric supplies those.
        if (MaskTemplateKey.IsGeneric(templateKey))
            throw new ArgumentException("名前つきテンプレートは SaveGeneric で保存します。", nameof(templateKey));
        // Per-device rows take the mask set's own name and store no kind or size.
        SaveCore(templateKey, null, masks.Name, null, null, masks);
    }

    /// <returns>保存に使ったテンプレートキー。</returns>
    public string SaveGeneric(string? name, int columns, int rows, MaskSet masks)
    {
        var key = MaskTemplateKey.ForGeneric(name, columns, rows);
        if (key is null)
            throw new ArgumentException("名前が空・長すぎる・使えない文字を含む、または画像の大きさが読めないため保存できません。", nameof(name));
        // The trimmed name is stored, so " Left " and "Left" share one row and are listed as
        // "Left".
        SaveCore(key, GenericKind, MaskTemplateKey.NormalizeName(name), columns, rows, masks);
        return key;
    }

    private void SaveCore(string templateKey, string? kind, string? name,
        int? width, int? height, MaskSet masks)
    {
        // Crop values are written only when the set reports a crop; otherwise all four crop
        // columns are null.
        MaskRect? crop = masks.HasCrop ? masks.Crop : null;
        var conn = _db.Connection;
        // The upsert, the rectangle delete and the inserts share this transaction. A throw before
        // Commit rolls back, which leaves the previous template and its rectangles in place.
        using var tx = conn.BeginTransaction();

        long templateId;
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // Inserts a new row, or overwrites every other column when the key exists. RETURNING
            // id yields the row id either way, so a resave reuses the same template id for the
            // rectangles.
            cmd.CommandText = @"INSERT INTO mask_templates(device_key, name, fill_mode, created_at,
                           kind, width, height, crop_x, crop_y, crop_w, crop_h)
VALUES($k, $n, $f, $now, $kind, $w, $h, $cx, $cy, $cw, $ch)
ON CONFLICT(device_key) DO UPDATE SET
    name       = excluded.name,
    fill_mode  = excluded.fill_mode,
    created_at = excluded.created_at,
    kind       = excluded.kind,
    width      = excluded.width,
    height     = excluded.height,
    crop_x     = excluded.crop_x,
    crop_y     = excluded.crop_y,
    crop_w     = excluded.crop_w,
    crop_h     = excluded.crop_h
RETURNING id;";
            cmd.Parameters.AddWithValue("$k", templateKey);
            cmd.Parameters.AddWithValue("$n", (object?)name ?? DBNull.Value);
            // Only Mosaic is stored as "mosaic"; every other fill mode is stored as "black".
            cmd.Parameters.AddWithValue("$f", masks.FillMode == MaskFillMode.Mosaic ? "mosaic" : "black");
            cmd.Parameters.AddWithValue("$now", Now);
            cmd.Parameters.AddWithValue("$kind", (object?)kind ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$w", (object?)width ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$h", (object?)height ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$cx", crop.HasValue ? crop.Value.X : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$cy", crop.HasValue ? crop.Value.Y : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$cw", crop.HasValue ? crop.Value.Width : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$ch", crop.HasValue ? crop.Value.Height : (object)DBNull.Value);
            templateId = Convert.ToInt64(cmd.ExecuteScalar());
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // Old rectangles are removed before inserting, so a resave replaces the set instead of
            // adding to it.
            cmd.CommandText = "DELETE FROM mask_rects WHERE template_id = $id;";
            cmd.Parameters.AddWithValue("$id", templateId);
            cmd.ExecuteNonQuery();
        }

        // One insert per rectangle in the set's order. Load reads them back ordered by their id.
        foreach (var rect in masks.Rects)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO mask_rects(template_id, x, y, w, h) VALUES($id, $x, $y, $w, $h);";
            cmd.Parameters.AddWithValue("$id", templateId);
            cmd.Parameters.AddWithValue("$x", rect.X);
            cmd.Parameters.AddWithValue("$y", rect.Y);
            cmd.Parameters.AddWithValue("$w", rect.Width);
            cmd.Parameters.AddWithValue("$h", rect.Height);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <returns>テンプレートが無ければ null。</returns>
    public MaskSet? Load(string? templateKey)
    {
        // A null or empty key, such as For's result for an unknown device, loads nothing.
        if (string.IsNullOrEmpty(templateKey)) return null;

        long templateId;
        string? name;
        MaskFillMode fillMode;
        MaskRect? crop = null;
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText = "SELECT id, name, fill_mode, crop_x, crop_y, crop_w, crop_h FROM mask_templates WHERE device_key = $k;";
            cmd.Parameters.AddWithValue("$k", templateKey);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            templateId = r.GetInt64(0);
            name = r.IsDBNull(1) ? null : r.GetString(1);
            // Any text other than "mosaic" reads as Black, matching how SaveCore writes the
            // column.
            fillMode = r.GetString(2) == "mosaic" ? MaskFillMode.Mosaic : MaskFillMode.Black;
            // The crop is restored only if all four columns are set and the rectangle is not
            // empty; otherwise the set has no crop.
            if (!r.IsDBNull(3) && !r.IsDBNull(4) && !r.IsDBNull(5) && !r.IsDBNull(6))
            {
                var rect = new MaskRect(r.GetDouble(3), r.GetDouble(4), r.GetDouble(5), r.GetDouble(6));
                if (!rect.IsEmpty) crop = rect;
            }
        }

        // TemplateKey is set to the key that was asked for, so a named load carries its generic
        // key.
        var set = new MaskSet { TemplateKey = templateKey, Name = name, FillMode = fillMode, Crop = crop };
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText = "SELECT x, y, w, h FROM mask_rects WHERE template_id = $id ORDER BY id;";
            cmd.Parameters.AddWithValue("$id", templateId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                set.Rects.Add(new MaskRect(r.GetDouble(0), r.GetDouble(1), r.GetDouble(2), r.GetDouble(3)));
        }
        return set;
    }

    /// <summary>装置ごとのテンプレートの数（名前つきは含めない）。</summary>
    public int CountTemplates()
    {
        using var cmd = _db.Connection.CreateCommand();
        // Only null-kind rows count, so templates from SaveGeneric are left out.
        cmd.CommandText = "SELECT COUNT(*) FROM mask_templates WHERE kind IS NULL;";
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    public int CountGenericTemplates()
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM mask_templates WHERE kind = $kind;";
        cmd.Parameters.AddWithValue("$kind", GenericKind);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    /// <summary>この大きさの画像に使える名前つきテンプレートの名前（並べ替え済み）。</summary>
    public IReadOnlyList<string> ListGenericNames(int columns, int rows)
    {
        var names = new List<string>();
        // A non-positive size cannot form a generic key, so an empty list comes back without a
        // query.
        if (columns <= 0 || rows <= 0) return names;

        using var cmd = _db.Connection.CreateCommand();
        // Matches on the stored width and height columns rather than on the key text.
        cmd.CommandText = "SELECT name FROM mask_templates WHERE kind = $kind AND width = $w AND height = $h AND name IS NOT NULL;";
        cmd.Parameters.AddWithValue("$kind", GenericKind);
        cmd.Parameters.AddWithValue("$w", columns);
        cmd.Parameters.AddWithValue("$h", rows);
        using var r = cmd.ExecuteReader();
        while (r.Read()) names.Add(r.GetString(0));
        // Sorted with the current culture's comparer, so the order can differ between locales.
        names.Sort(StringComparer.CurrentCulture);
        return names;
    }

    public bool DeleteGeneric(string? name, int columns, int rows)
    {
        // Rebuilds the key the way SaveGeneric does, trimming and checking the name. An unusable
        // name or size returns false without a query.
        var key = MaskTemplateKey.ForGeneric(name, columns, rows);
        if (key is null) return false;

        using var cmd = _db.Connection.CreateCommand();
        // The kind must also match, so a per-device row is never deleted here.
        cmd.CommandText = "DELETE FROM mask_templates WHERE device_key = $k AND kind = $kind;";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$kind", GenericKind);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// An unusable name or size gives a null key, which Load answers with null.
    /// </summary>
    public MaskSet? LoadGeneric(string? name, int columns, int rows) =>
        Load(MaskTemplateKey.ForGeneric(name, columns, rows));

    public int CountRects()
    {
        using var cmd = _db.Connection.CreateCommand();
        // Counts rectangles of all templates, per-device and named together.
        cmd.CommandText = "SELECT COUNT(*) FROM mask_rects;";
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    /// <returns>削除したテンプレートの数。</returns>
    public int DeleteAllTemplates()
    {
        // The count is read first and returned as the number removed.
        var count = CountTemplates();
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "DELETE FROM mask_templates WHERE kind IS NULL;";
        cmd.ExecuteNonQuery();
        return count;
    }

    /// <returns>削除した名前つきテンプレートの数。</returns>
    public int DeleteAllGenericTemplates()
    {
        // The count is read first and returned as the number removed.
        var count = CountGenericTemplates();
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "DELETE FROM mask_templates WHERE kind = $kind;";
        cmd.Parameters.AddWithValue("$kind", GenericKind);
        cmd.ExecuteNonQuery();
        return count;
    }
}
