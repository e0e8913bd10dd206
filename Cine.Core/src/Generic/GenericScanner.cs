using System.IO;
using System.Text.RegularExpressions;

namespace Cine.Core.Generic;

/// <summary>
/// 落とされたファイルやフォルダから、取り込める動画と静止画を探す。
/// 動画は 1 ファイルで 1 件、静止画は同じフォルダの分をファイル名の順に並べて 1 件にする。
/// ヘッダーが読めない動画・画像と、対応外の形式は拡張子ごとに数える。
/// </summary>
public static class GenericScanner
{
    /// <summary>
    /// A path that is a folder is walked with its subfolders; a missing path yields nothing. A
    /// cancelled scan returns the items found so far with Cancelled set.
    /// </summary>
    public static GenericScanResult Scan(IEnumerable<string> paths, CancellationToken cancellationToken = default)
    {
        var result = new GenericScanResult();
        // Images are gathered by folder and become items after the walk, in the order the folders
        // were first met.
        var folders = new Dictionary<string, List<GenericFile>>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in paths.SelectMany(FilesUnder))
        {
            if (cancellationToken.IsCancellationRequested)
            {
                result.Cancelled = true;
                break;
            }
            result.FilesSeen++;
            if (!GenericFileTypes.IsMediaLike(file))
            {
                continue;
            }
            // 対応外の形式と、ヘッダーの読めない動画・画像は「使えなかったもの」
            var info = GenericFileTypes.IsSupported(file) ? MediaHeaderProbe.Probe(file) : null;
            if (info is null)
            {
                var label = GenericFileTypes.ExtensionLabel(file);
                result.Unusable[label] = result.Unusable.GetValueOrDefault(label) + 1;
            }
            else if (info.Kind == GenericKind.Video)
            {
                result.Items.Add(new GenericItem
                {
                    Kind = GenericKind.Video,
                    SourcePath = file,
                    Files = [new GenericFile { Path = file, Info = info }],
                    NameDate = FileNameDate.Parse(Path.GetFileName(file)),
                });
            }
            else
            {
                var folder = Path.GetDirectoryName(file) ?? "";
                if (!folders.TryGetValue(folder, out var list))
                {
                    folders[folder] = list = [];
                }
                list.Add(new GenericFile { Path = file, Info = info });
            }
        }
        foreach (var (folder, files) in folders)
        {
            files.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(NameKey(a.Path), NameKey(b.Path)));
            result.Items.Add(new GenericItem
            {
                Kind = GenericKind.Image,
                SourcePath = folder,
                Files = files,
                // The folder's name is read first; photos straight from a camera carry the date in
                // the file names instead.
                NameDate = FileNameDate.Parse(Path.GetFileName(folder)) ?? FileNameDate.Parse(Path.GetFileName(files[0].Path)),
            });
        }
        return result;
    }

    /// <summary>
    /// DICOM と同じ場所にある動画の数（取り込まずに知らせるだけ）。取り消されたらそこまでの数。
    /// </summary>
    public static int CountVideos(string root, CancellationToken cancellationToken)
        => FilesUnder(root).TakeWhile(_ => !cancellationToken.IsCancellationRequested).Count(GenericFileTypes.IsVideo);

    /// <summary>
    /// 名前の順に並べるための鍵。数字の並びは数として比べる（2.jpg は 10.jpg より前）。
    /// </summary>
    private static string NameKey(string path) =>
        Regex.Replace(Path.GetFileName(path), @"\d+", m => m.Value.PadLeft(20, '0'));

    private static IEnumerable<string> FilesUnder(string path)
    {
        if (File.Exists(path))
        {
            return [path];
        }
        if (!Directory.Exists(path))
        {
            return [];
        }
        // Hidden and system files are skipped and unreadable folders are passed over (the
        // options' defaults). Sorting keeps the item order the same across runs.
        return Directory.EnumerateFiles(path, "*", new EnumerationOptions { RecurseSubdirectories = true })
            .Order(StringComparer.OrdinalIgnoreCase);
    }
}
