/*
 * Picks a playback rate for a DICOM dataset from the first usable of four tags, in the order
 * FrameTime, FrameTimeVector, CineRate and RecommendedDisplayFrameRate, and otherwise falls back
 * to a fixed default. Missing and non-positive values are skipped so that the next source is
 * tried, and each result carries a text naming the tag or default it came from.
 */
using System.Globalization;
using FellowOakDicom;

namespace Cine.Core.Dicom;

/// <summary>
/// 再生速度（1秒あたりのフレーム数）を、画像データの記録から決めます。
///
/// 速度の情報はいくつかのタグに分かれて、部門や装置ごとに書かれる
/// タグが違います。参照するのは次の4つです。
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>FrameTime (0018,1063) — 1枚の時間。ミリ秒。</description></item>
/// <item><description>FrameTimeVector (0018,1065) — 1枚ごとの時間の列。ミリ秒。</description></item>
/// <item><description>CineRate (0018,0040) — 1秒あたりのフレーム数そのもの。</description></item>
/// <item><description>RecommendedDisplayFrameRate (0008,2144) — 同上。</description></item>
/// </list>
/// 優先順位は FrameTime → FrameTimeVector → CineRate →
/// RecommendedDisplayFrameRate の順です。上の2つはフレームごとの時間で
/// 記録されるため、ミリ秒から「1秒あたりの枚数」に直します。
/// </remarks>
public sealed record FrameRate(double Fps, string Source)
{
    /// <summary>速度の記録が無い場合の既定値。</summary>
    public const double Default = 15.0;

    /// <summary>
    /// 連番画像（1フレームずつが独立した画像を連ねたもの）に使う既定値。
    /// </summary>
    /// <remarks>
    /// 連番画像は元データに速度情報を持たないため、速度の記録が無いときは
    /// この値で再生します。
    /// </remarks>
    public const double SequenceDefault = 10.0;

    /// <summary>
    /// データセットから再生速度を決めます。
    /// 0以下の値は無いものとして読みます。
    /// </summary>
    /// <param name="isSingleFrameSequence">
    /// 1フレームずつが独立した画像の連番か。速度の記録が無いときは
    /// <see cref="SequenceDefault"/> を使います。
    /// </param>
    public static FrameRate Resolve(DicomDataset ds, bool isSingleFrameSequence = false)
    {
        // 1枚の時間（ミリ秒）。いちばん直接的。
        var frameTimeMs = DicomTagReader.GetDouble(ds, DicomTag.FrameTime);
        // The frame time is in milliseconds: a 40 ms frame time gives 1000 / 40 = 25 fps.
        if (frameTimeMs is > 0)
            return new FrameRate(1000.0 / frameTimeMs.Value, "FrameTime (0018,1063)");

        // 1枚ごとの時間の列（ミリ秒）。可変の場合は平均を取る。
        var vector = DicomTagReader.GetStrings(ds, DicomTag.FrameTimeVector);
        if (vector.Length > 0)
        {
            double sum = 0;
            int count = 0;
            foreach (var s in vector)
            {
                // Entries that do not parse, or that are zero or negative, are skipped, so 0, 40,
                // 40 averages to 40 ms, i.e. 25 fps.
                if (double.TryParse(
                    s.Trim(),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var v) && v > 0)
                {
                    sum += v;
                    count++;
                }
            }

            // If no entry was usable, the vector is ignored and CineRate is tried next.
            if (count > 0)
            {
                var avg = sum / count;
                if (avg > 0)
                    return new FrameRate(1000.0 / avg, "FrameTimeVector (0018,1065) の平均");
            }
        }

        // 1秒あたりの枚数そのもの。
        var cineRate = DicomTagReader.GetDouble(ds, DicomTag.CineRate);
        // These two tags already hold frames per second, so their values are used without
        // conversion.
        if (cineRate is > 0)
            return new FrameRate(cineRate.Value, "CineRate (0018,0040)");

        var displayRate = DicomTagReader.GetDouble(ds, DicomTag.RecommendedDisplayFrameRate);
        if (displayRate is > 0)
            return new FrameRate(displayRate.Value, "RecommendedDisplayFrameRate (0008,2144)");

        // どれも無い。連番画像かどうかで既定値を選びます。
        if (!isSingleFrameSequence)
            return new FrameRate(Default, "既定値（速度情報が見つからないため）");

        // The sequence flag matters only when all four tags are missing: 10 fps for a sequence, 15
        // otherwise.
        return new FrameRate(SequenceDefault, "既定値（連番画像は元データに速度情報がないため）");
    }
}
