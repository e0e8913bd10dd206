/*
 * Builds the string keys that mask templates are stored and found under. A per-device key gets the
 * image size appended, and a named template gets a fixed prefix, a checked name and the size. A
 * null key means there is nothing to store or load.
 */
namespace Cine.Core.Data;

/// <summary>
/// マスクテンプレートを識別するキー。
/// 装置単位では「この解像度」という区別まで言えないため、画像のサイズを足して決める。
/// 名前つきの汎用テンプレートは <see cref="GenericPrefix"/> で始まるキーを持つ。
/// </summary>
public static class MaskTemplateKey
{
    public const string UnknownSize = "unknown";
    public const string GenericPrefix = "generic:";
    public const int MaxNameLength = 40;

    /// <summary>
    /// 装置が分からないときは null。null では保存も読み出しもしない。
    /// 画像の大きさが読めないときは unknown のキーを返す。
    /// </summary>
    public static string? For(string? deviceKey, int columns, int rows) =>
        string.IsNullOrEmpty(deviceKey) ? null
        : columns > 0 && rows > 0 ? deviceKey + "/" + columns + "x" + rows
        : deviceKey + "/" + UnknownSize;

    /// <summary>
    /// 名前の前後の空白を除く。空・長すぎる・制御文字を含む名前は null。
    /// </summary>
    public static string? NormalizeName(string? name)
    {
        if (name is null) return null;
        var trimmed = name.Trim();
        // After trimming, an empty name or one over MaxNameLength is rejected. Forty characters
        // pass and forty-one do not.
        if (trimmed.Length == 0 || trimmed.Length > MaxNameLength) return null;
        foreach (var ch in trimmed)
            if (char.IsControl(ch)) return null;
        return trimmed;
    }

    /// <summary>名前つきテンプレートのキー。名前か大きさが使えなければ null。</summary>
    public static string? ForGeneric(string? name, int columns, int rows)
    {
        var normalized = NormalizeName(name);
        if (normalized is null || columns <= 0 || rows <= 0) return null;
        // For example, name " Left " with 512 columns and 512 rows gives "generic:Left/512x512".
        return $"{GenericPrefix}{normalized}/{columns}x{rows}";
    }

    public static bool IsGeneric(string? templateKey) =>
        templateKey is not null && templateKey.StartsWith(GenericPrefix, StringComparison.Ordinal);
}
