/*
 * Shows a confirmation dialog for generic video and still-image files found by a scan. The static
 * Describe method turns a GenericScanResult and the fromMedia flag into a GenericImportText
 * record, and the constructor only copies those strings into the controls, so the wording can be
 * tested without a window. When nothing importable was found, the dialog becomes close-only and
 * lists the supported formats.
 */
using System.Windows;
using Cine.Core.Generic;

namespace Cine.App.Views;

/// <summary>
/// その人自身の動画／静止画群（汎用ファイル）の取り込み確認。
///
/// <para>
/// 何を読んだかと、使えなかったものを見せる。
/// 取り込めるものが無いときは、扱える形式を示して閉じるだけにする。
/// </para>
/// </summary>
public partial class GenericImportWindow : Window
{
    public GenericImportWindow(GenericScanResult scan, bool fromMedia)
    {
        InitializeComponent();
        WindowFit.Attach(this);

        var text = Describe(scan, fromMedia);
        HeadingText.Text = text.Heading;

        FoundText.Text = text.Found;
        // An empty string collapses the block, so a scan with no items shows no found line.
        FoundText.Visibility = text.Found.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        UnusableText.Text = text.Unusable;
        UnusableText.Visibility = text.Unusable.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Only in the importable case do the three notes get a bullet; otherwise the single note
        // holds the formats list without one.
        if (text.CanImport)
        {
            NoteNames.Text = "・" + text.NoteNames;
            NoteBurnedIn.Text = "・" + text.NoteBurnedIn;
            NotePlace.Text = "・" + text.NotePlace;
        }
        else
        {
            NoteNames.Text = text.NoteNames;
            NoteBurnedIn.Visibility = Visibility.Collapsed;
            NotePlace.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
            OkButton.Content = Localization.Loc.S("GenericImport_Close");
        }

        // DialogResult is true only when importable; in the close-only case OK sets false, which
        // still closes a modal dialog, and the caller sees no import.
        OkButton.Click += (_, _) => DialogResult = text.CanImport;
    }

    /// <summary>
    /// 画面に出す文言を作る（テストから呼ぶため純粋に）。
    /// </summary>
    public static GenericImportText Describe(GenericScanResult scan, bool fromMedia)
    {
        // Unusable entries are sorted by key with ordinal comparison so the text does not depend
        // on collection order; each key and value pair is formatted, then joined with a full-width
        // space.
        var unusable = scan.Unusable.Count == 0
            ? ""
            : Localization.Loc.F("GenericImport_Unusable", string.Join("　",
                scan.Unusable.OrderBy(p => p.Key, StringComparer.Ordinal)
                    .Select(p => Localization.Loc.F("GenericImport_UnusableItem", p.Key, p.Value))));

        // The unusable text is built before this branch because both branches show it.
        if (!scan.HasItems)
        {
            return new GenericImportText(
                CanImport: false,
                Heading: Localization.Loc.S("GenericImport_NoneHeading"),
                Found: "",
                Unusable: unusable,
                NoteNames: Localization.Loc.S("GenericImport_Formats"),
                NoteBurnedIn: "",
                NotePlace: "");
        }

        // Only nonzero counts get a phrase; for example, 2 videos and 0 image folders give just
        // the video phrase.
        var found = new List<string>();
        if (scan.VideoCount > 0)
        {
            found.Add(Localization.Loc.F("GenericImport_Videos", scan.VideoCount));
        }
        if (scan.ImageFolderCount > 0)
        {
            found.Add(Localization.Loc.F("GenericImport_Images", scan.ImageFolderCount, scan.ImageCount));
        }

        return new GenericImportText(
            CanImport: true,
            Heading: Localization.Loc.S("GenericImport_Heading"),
            Found: Localization.Loc.F("GenericImport_Found", string.Join("　", found)),
            Unusable: unusable,
            NoteNames: Localization.Loc.S("GenericImport_NoteNames"),
            NoteBurnedIn: Localization.Loc.S("GenericImport_NoteBurnedIn"),
            NotePlace: Localization.Loc.S(fromMedia ? "GenericImport_NoteMedia" : "GenericImport_NoteInPlace"));
    }
}

/// <summary>取り込み確認に出す文言（純粋なデータ）。</summary>
public sealed record GenericImportText(
    bool CanImport,
    string Heading,
    string Found,
    string Unusable,
    string NoteNames,
    string NoteBurnedIn,
    string NotePlace);
