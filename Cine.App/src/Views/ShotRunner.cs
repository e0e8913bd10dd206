/*
 * Builds each of the app's windows with fixed sample state and saves a PNG of each one, plus a
 * separate diagnostic pass that reports how theme resources and brushes resolve. CaptureAll first
 * calls EnsureApplication so a WPF Application and its theme dictionary exist. For each shot, a
 * Build* method creates a window and fills its view model directly. Capture then shows that window
 * off screen, pumps the dispatcher, renders it over a dark background and writes the PNG before
 * closing it. Sample players opened by BuildMask are held in the shared Opened list and disposed
 * only after every capture has finished. As with any WPF window code, all of it must run on an STA
 * thread that owns the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cine.App.Import;
using Cine.App.Localization;
using Cine.App.Playback;
using Cine.App.ViewModels;
using Cine.Core.Data;
using Cine.Core.Dicom;
using Cine.Core.Diagnostics;
using Cine.Core.Generic;
using Cine.Core.Licensing;
using Cine.Core.Imaging;
using Cine.Core.Video;

namespace Cine.App.Views;

/// <summary>
/// 取扱説明書 2.0 の本文で指している画面を 1 枚ずつ PNG に出す
/// </summary>
/// <remarks>
/// スクリーンショットを手で撮ると，コードを直すたびに撮り直しになる．説明書に出すものは
/// ひとつずつ順に写真を撮るのではなく，手順と当てはめて 1 回で出す．撮る対象は
/// ウィンドウ本体だけなので，ほかのアプリの画面が間に入って隠れる場合は起こらない
/// </remarks>
public static class ShotRunner
{
    /// <summary>メイン画面の見本で見せるライセンスの状態</summary>
    public enum LicenseSample
    {
        /// <summary>
        /// Trial drives BuildMain with LicenseState.NoLicense and the trial text, with no warning
        /// styling and with the watermark notice shown.
        /// </summary>
        Trial,
        /// <summary>
        /// NearEnd is treated as an Active license with 2 days remaining, with warning styling on
        /// and the watermark notice hidden.
        /// </summary>
        NearEnd,
        /// <summary>
        /// Expired uses LicenseState.Expired for both the action and the watermark notice text,
        /// with warning styling on.
        /// </summary>
        Expired
    }

    /// <summary>
    /// Holds sample players that captured windows still draw from. CaptureAll disposes them and
    /// empties the list once all shots are done, so each run starts with an empty list.
    /// </summary>
    static readonly List<IDisposable> Opened = new();

    /// <summary>撮った 1 枚のファイル先と寸法</summary>
    public sealed record Shot(string Name, string Path, int Width, int Height);

    /// <summary>
    /// この機械で資源と描画の様子を調べる
    /// </summary>
    public static List<string> Diagnose()
    {
        // The window below looks up theme resources, so the Application and its merged Theme.xaml
        // must exist before it is constructed.
        EnsureApplication();
        List<string> clue = new() { $"Application.Current = {(Application.Current == null ? "なし" : "あり")}" };

        // Writes -1 when there is no Application, so that case stays distinct from an Application
        // with zero merged dictionaries.
        clue.Add($"Application.Resources 件数 = {Application.Current?.Resources.MergedDictionaries.Count ?? -1}");

        MainWindow window = new();
        // Showing the window and forcing layout builds the visual tree, so the Border and
        // TextBlock searches below can find templated elements.
        window.Show();
        window.UpdateLayout();

        clue.Add($"Window.Background = {Describe(window.Background)}");
        // TryFindResource returns null for a missing key. The catch keeps any other failure during
        // lookup as a clue instead of ending the diagnosis.
        try
        {
            clue.Add($"FindResource(PanelBrush) = {Describe(window.TryFindResource("PanelBrush") as Brush)}");
            clue.Add($"FindResource(TextBrush)  = {Describe(window.TryFindResource("TextBrush") as Brush)}");
            clue.Add($"Window.Resources 件数    = {window.Resources.MergedDictionaries.Count}");
        }
        catch (Exception ex)
        {
            clue.Add($"リソース参照で例外: {ex.Message}");
        }

        // Adds a line only when a Border is found, so the number of clues returned can vary from
        // machine to machine.
        Border? border = VisualTreeFinder.FindFirst<Border>(window);
        if (border != null)
        {
            clue.Add($"最初の Border の Background = {Describe(border.Background)}");
        }

        TextBlock? text = VisualTreeFinder.FindFirst<TextBlock>(window);
        if (text != null)
        {
            clue.Add($"最初の TextBlock「{text.Text}」の Foreground = {Describe(text.Foreground)}");
        }

        // Pumping the dispatcher after Close lets the close finish before the clues are returned.
        window.Close();
        Dispatch();
        return clue;
    }

    /// <summary>
    /// Solid brushes show their colour in #AARRGGBB form. Any other brush shows only its type name,
    /// such as LinearGradientBrush, and a missing brush shows the literal "null".
    /// </summary>
    static string Describe(Brush? brush) => brush switch
    {
        null => "null",
        SolidColorBrush s => s.Color.ToString(),
        _ => brush.GetType().Name
    };

    /// <summary>すべての画面を写して，撮った内容を返す</summary>
    public static List<Shot> CaptureAll(string outputDirectory, string? testDataRoot = null)
    {
        // Does nothing if the folder already exists. Existing PNGs with the same names are
        // overwritten later by File.Create in Capture.
        Directory.CreateDirectory(outputDirectory);
        EnsureApplication();

        List<Shot> shots = new();

        // ── メイン画面 ──
        shots.Add(Capture(outputDirectory, "01_メイン_取り込み前", BuildMain(empty: true)));
        // The five positional false values are customFps, singleFrame, grayscaleAuto, generic and
        // dicomWithVideos. timeRange keeps its default of false.
        shots.Add(Capture(outputDirectory, "02_メイン_体験版", BuildMain(false, testDataRoot, LicenseSample.Trial, false, false, false, false, false)));
        shots.Add(Capture(outputDirectory, "03_メイン_残り2日", BuildMain(false, testDataRoot, LicenseSample.NearEnd, false, false, false, false, false)));
        shots.Add(Capture(outputDirectory, "04_メイン_期限切れ", BuildMain(false, testDataRoot, LicenseSample.Expired, false, false, false, false, false)));

        // ── マスク編集 ──
        shots.Add(Capture(outputDirectory, "05_マスク編集_確認の途中", BuildMask(testDataRoot, 23)));
        // Marks all 60 sample frames as reviewed and applies the mosaic template, which gives the
        // finished state of the mask editor.
        shots.Add(Capture(outputDirectory, "06_マスク編集_確認おわり", BuildMask(testDataRoot, 60, mosaic: true)));

        // ── 変換設定 ──
        shots.Add(Capture(outputDirectory, "07_変換設定_MP4", BuildConvert(false)));
        // Same converter window as shot 07, with GIF chosen instead of MP4.
        shots.Add(Capture(outputDirectory, "08_変換設定_GIF", BuildConvert(true)));

        // ── 設定 ──
        shots.Add(Capture(outputDirectory, "09_設定", BuildSettings()));

        // ── ログイン ──
        shots.Add(Capture(outputDirectory, "10_ライセンス_体験版", BuildLicense(false)));
        // Activated state: remaining days, expiry date and a result message, with the trial
        // explanation hidden.
        shots.Add(Capture(outputDirectory, "11_ライセンス_登録後", BuildLicense(true)));

        // ── 処理中の表示 ──
        shots.Add(Capture(outputDirectory, "12_取り込み_走査中", BuildProgress(new ImportProgress(ImportPhase.Scanning, 128, 1842, @"D:\DICOM\ST000001\SE000002"))));
        // The two numbers appear to be done and total counts: 96 of 128 here, and 128 of 1842 in
        // the scanning shot above.
        shots.Add(Capture(outputDirectory, "13_取り込み_コピー中", BuildProgress(new ImportProgress(ImportPhase.Copying, 96, 128, "IM000096"))));
        // Selects the custom speed option at 8 fps on the same sample studies as shot 02.
        shots.Add(Capture(outputDirectory, "14_メイン_速度を直接指定", BuildMain(false, testDataRoot, LicenseSample.Trial, customFps: true)));
        shots.Add(Capture(outputDirectory, "15_変換設定_変換中", BuildConvert(false, running: true)));

        // ── 変換のあとのほうのメッセージ ──
        shots.Add(Capture(outputDirectory, "16_変換設定_完了", BuildConvert(false, done: true)));
        shots.Add(Capture(outputDirectory, "17_変換設定_出力先がまだ", BuildConvert(false, noFolder: true)));
        // The numbers in the file names do not follow call order (20–25 come before 18 and 19).
        // Only the names decide where each image sorts in the output folder.
        shots.Add(Capture(outputDirectory, "20_変換設定_1シリーズ", BuildConvert(false, singleSeries: true)));
        shots.Add(Capture(outputDirectory, "21_変換設定_1シリーズ完了", BuildConvert(false, done: true, singleSeries: true)));
        shots.Add(Capture(outputDirectory, "22_変換設定_完了_一部失敗", BuildConvert(false, done: true, withFailure: true)));

        // ── 1 枚のシリーズ・階調 ──
        shots.Add(Capture(outputDirectory, "23_メイン_1枚のシリーズ", BuildMain(false, testDataRoot, singleFrame: true)));
        shots.Add(Capture(outputDirectory, "24_マスク編集_階調を自動", BuildMask(testDataRoot, 12, grayscaleAuto: true)));
        shots.Add(Capture(outputDirectory, "25_メイン_階調を自動", BuildMain(false, testDataRoot, grayscaleAuto: true)));

        // ── 問題報告 ──
        shots.Add(Capture(outputDirectory, "18_問題報告_落ちたとき", BuildReport(crash: true)));
        shots.Add(Capture(outputDirectory, "19_問題報告_自分から", BuildReport(crash: false)));

        // ── 汎用ファイルと時刻指定 ──
        shots.Add(Capture(outputDirectory, "30_取り込み_汎用_小窓1_フォルダ", new GenericImportWindow(SampleGenericScan(withItems: true), fromMedia: false)));
        shots.Add(Capture(outputDirectory, "31_取り込み_汎用_小窓1_CD", new GenericImportWindow(SampleGenericScan(withItems: true), fromMedia: true)));
        // With no items, the scan result holds only the unusable .mov count, which gives the
        // "cannot import" variant.
        shots.Add(Capture(outputDirectory, "32_取り込み_汎用_小窓2_取り込めない", new GenericImportWindow(SampleGenericScan(withItems: false), fromMedia: false)));
        // Fingerprinting progress with a null path; the other progress shots pass a path or file
        // name.
        shots.Add(Capture(outputDirectory, "33_取り込み_確かめ中", BuildProgress(new ImportProgress(ImportPhase.Fingerprinting, 7, 13, null))));
        shots.Add(Capture(outputDirectory, "34_メイン_汎用ファイル", BuildMain(false, testDataRoot, generic: true)));
        shots.Add(Capture(outputDirectory, "35_メイン_DICOMと動画", BuildMain(false, testDataRoot, dicomWithVideos: true)));
        // Combines the generic sample with the 0:05–0:15 range applied to the main view model.
        shots.Add(Capture(outputDirectory, "36_メイン_時刻で指定", BuildMain(false, testDataRoot, generic: true, timeRange: true)));
        shots.Add(Capture(outputDirectory, "37_時刻で指定_小窓", BuildTimeRange()));
        shots.Add(Capture(outputDirectory, "38_時刻で指定_小窓_長さを超える", BuildTimeRange(tooLong: true)));
        shots.Add(Capture(outputDirectory, "39_マスク編集_矩形に文字", BuildMask(testDataRoot, 23, withText: true)));
        shots.Add(Capture(outputDirectory, "40_変換設定_1本につなぐ", BuildConvert(false, join: true)));
        // Built with exactly the same arguments as shot 07: the converter before the join choice
        // is made.
        shots.Add(Capture(outputDirectory, "41_変換設定_つなぐか選ぶ前", BuildConvert(false)));

        // 作った見本を片づける
        foreach (IDisposable d in Opened)
        {
            // Every window has already been closed by Capture, so no captured window is still
            // using a player when it is disposed.
            d.Dispose();
        }
        // Clearing the static list keeps a later CaptureAll from disposing the same players twice.
        Opened.Clear();

        return shots;
    }

    /// <summary>
    /// ShowStateForShot puts the progress window into the given phase without running an import.
    /// </summary>
    static Window BuildProgress(ImportProgress progress)
    {
        ProgressWindow window = new();
        window.ShowStateForShot(progress);
        return window;
    }

    /// <summary>
    /// The flags are applied in a fixed order: status texts and license first, then the sample
    /// studies, then the generic study inserted above them, then the time range and import message.
    /// RefreshStudies runs last.
    /// </summary>
    static Window BuildMain(bool empty, string? testDataRoot = null, LicenseSample license = LicenseSample.Trial, bool customFps = false, bool singleFrame = false, bool grayscaleAuto = false, bool generic = false, bool dicomWithVideos = false, bool timeRange = false)
    {
        MainWindow window = new();
        MainViewModel model = window.Model;

        if (grayscaleAuto)
        {
            model.GrayscaleNotice = Loc.S("Main_GrayscaleAuto");
            model.GrayscaleDetail = Loc.S("Main_GrayscaleAutoDetail");
        }

        if (customFps)
        {
            // First throws if SpeedOptions has no Custom entry. The custom rate is set after the
            // option is selected.
            model.SelectedSpeed = model.SpeedOptions.First(o => o.Kind == SpeedKind.Custom);
            model.CustomFps = 8;
        }

        model.StorageText = Loc.F("Main_Storage", "128 MB");
        // NearEnd gets the remaining-days text with 2. Trial and any other value fall back to the
        // trial text.
        model.LicenseText = license switch
        {
            LicenseSample.NearEnd => Loc.F("License_Remaining", 2),
            LicenseSample.Expired => Loc.S("License_Expired"),
            _ => Loc.S("License_Trial")
        };
        model.LicenseAction = MainViewModel.LicenseActionFor(license switch
        {
            LicenseSample.NearEnd => Cine.Core.Licensing.LicenseState.Active,
            LicenseSample.Expired => Cine.Core.Licensing.LicenseState.Expired,
            _ => Cine.Core.Licensing.LicenseState.NoLicense
        });
        // Warning styling is on for NearEnd and Expired and off only for Trial.
        model.LicenseWarn = license != LicenseSample.Trial;
        // The notice is hidden only for the Active-like NearEnd sample. Its text is built from
        // Expired for the Expired sample and from NoLicense otherwise, since a hidden notice's
        // text is never seen.
        model.ShowWatermarkNotice = license != LicenseSample.NearEnd;
        model.WatermarkNoticeText = MainViewModel.WatermarkNoticeFor(license == LicenseSample.Expired
            ? Cine.Core.Licensing.LicenseState.Expired : Cine.Core.Licensing.LicenseState.NoLicense);

        // With empty set, the library stays blank. CaptureAll passes empty only together with the
        // default flags.
        if (!empty)
        {
            FillSampleStudies(model, testDataRoot, window, singleFrame);
        }

        if (generic)
        {
            // Runs after FillSampleStudies, so the generic study goes to index 0 and its video
            // replaces the DICOM series as the selection.
            AddSampleGeneric(model, window);
        }

        // Uses the 709-frame sample timeline at 30 fps, moves the frame index to the start of the
        // 0:05–0:15 range, then applies that range.
        if (timeRange)
        {
            var sampleTimeline = SampleTimeline();
            model.FrameCount = sampleTimeline.FrameCount;
            model.SourceFps = 30;
            model.FrameIndex = SampleTimeRange(sampleTimeline).Start;
            model.Timeline = sampleTimeline;
            // SampleTimeRange is resolved again here. Both calls use the same inputs, so the frame
            // index and the applied range agree.
            model.SetRange(SampleTimeRange(sampleTimeline));
        }

        // Only the status line changes: 60 new instances with 2 videos alongside and no
        // unsupported formats, which gives the DICOM-plus-video message.
        if (dicomWithVideos)
        {
            (string message, string detail) = MainViewModel.BuildImportMessage(
                newStudies: 0, newSeries: 0, newInstances: 60, updatedInstances: 0, copiedFiles: 0,
                alreadyRegistered: 0, unsupportedByFormat: new Dictionary<string, int>(), videosAlongside: 2);
            model.SetStatus(message, detail);
        }

        model.RefreshStudies();
        return window;
    }

    /// <summary>DICOM ではないファイルを足す（シリーズ一覧・右の情報・状態表示まで合わせて）</summary>
    /// <remarks>
    /// 数だけ足して TreeView を直さないと，「3件」と書いてあるのにシリーズが 1 つしか見えない
    /// ほんとうの動作と同じことを見本で起こす．ここを飛ばすと，本文に出す絵が嘘を連れてくる
    /// </remarks>
    static void AddSampleGeneric(MainViewModel model, MainWindow window)
    {
        // One study with two video series and one 12-image sequence, built through
        // LibraryPresenter.ToGenericStudy, so the tree shows all three series that the status text
        // counts.
        StudyItemVm study = LibraryPresenter.ToGenericStudy(new StudyRecord
        {
            StudyUid = "g",
            StudyDate = "20261027",
            ImportedAt = "2026-10-27 17:40:12",
            Series =
            {
                // 同じ検査に動画が 2 本．取扱説明書 2.0 2.8 の絵
                new SeriesRecord { SeriesUid = "g1", StudyUid = "g", SeriesNumber = 1, FilePath = "v1.mp4", InputKind = "video", NameDate = "20260315", DurationMs = 23633, FrameCount = 709, InstanceCount = 1, Columns = 1920, Rows = 1080, IsMultiFrame = true, IsSupported = true },
                new SeriesRecord { SeriesUid = "g2", StudyUid = "g", SeriesNumber = 2, FilePath = "v2.mp4", InputKind = "video", NameDate = "20260315", DurationMs = 4_502_000, FrameCount = 135060, InstanceCount = 1, Columns = 1920, Rows = 1080, IsMultiFrame = true, IsSupported = true },
                new SeriesRecord { SeriesUid = "g3", StudyUid = "g", SeriesNumber = 3, FilePath = "001.jpg", InputKind = "image", FrameCount = 1, InstanceCount = 12, Columns = 1024, Rows = 768, IsSequence = true, IsSupported = true }
            }
        });
        // Inserting at 0 puts the generic study above any sample DICOM studies that are already
        // listed.
        model.Studies.Insert(0, study);

        // Series[0] is the 709-frame, 23633 ms video from the first record.
        SeriesItemVm video = study.Series[0];
        model.SelectedSeries = video;
        // Frame count, source rate and preview are cleared, so nothing left from the DICOM series
        // selected by FillSampleStudies shows beside the video's info panel.
        model.FrameCount = 0;
        model.SourceFps = 0;
        model.PreviewImage = null;
        model.PreviewError = "";
        window.ShowSeriesInfo(video);

        (string message, string detail) = MainViewModel.BuildGenericImportMessage(videos: 2, imageFolders: 1, images: 12, alreadyRegistered: 0, fromRemovable: false);
        model.SetStatus(message, detail);
    }

    /// <summary>
    /// Frame i sits at i × 23633 / 709 ms, about 33.3 ms per frame (roughly 30 fps). For example,
    /// frame 30 lands at about 1000 ms. 23633 is also passed as the last argument.
    /// </summary>
    static ElapsedTimeline SampleTimeline() => new(709, i => i * 23633d / 709, 23633);

    /// <summary>0:05〜0:15 を指している選択</summary>
    static FrameRange SampleTimeRange(ElapsedTimeline timeline) =>
        TimeRangeInput.Resolve(timeline, 5, 15, out _) ?? throw new InvalidOperationException("見本の範囲 0:05〜0:15 が作れない");

    /// <summary>
    /// The dialog opens on the 0:05–0:15 range with its current frame at the range start.
    /// </summary>
    static Window BuildTimeRange(bool tooLong = false)
    {
        ElapsedTimeline timeline = SampleTimeline();
        FrameRange initial = SampleTimeRange(timeline);
        TimeRangeWindow window = new(new TimeRangeViewModel(timeline, initial, initial.Start));

        if (tooLong)
        {
            // An end of 0:30 is past the roughly 23.6 s timeline. Apply makes the window handle
            // that input so the shot shows its response.
            window.Model.EndText = "0:30";
            window.Apply();
        }

        return window;
    }

    /// <summary>
    /// Builds the scan result that the generic import dialog receives, without touching the disk.
    /// </summary>
    static GenericScanResult SampleGenericScan(bool withItems)
    {
        GenericScanResult result = new();

        if (withItems)
        {
            // Video values match the first generic series record: 1920×1080, 709 frames and 23633.
            // The image entry is a single 1024×768 frame.
            MediaInfo video = new(GenericKind.Video, 1920, 1080, 709, 23633, "avc1");
            MediaInfo image = new(GenericKind.Image, 1024, 768, 1, 0, "JPEG");

            // Two video items, each made of one file that shares the same MediaInfo.
            foreach (string path in new[] { "a.mp4", "b.mp4" })
            {
                result.Items.Add(new GenericItem
                {
                    Kind = GenericKind.Video,
                    SourcePath = path,
                    Files = new List<GenericFile> { new GenericFile { Path = path, Info = video } }
                });
            }

            // One image-folder item with files imgs\1.jpg to imgs\12.jpg, all sharing one
            // MediaInfo.
            result.Items.Add(new GenericItem
            {
                Kind = GenericKind.Image,
                SourcePath = "imgs",
                Files = Enumerable.Range(1, 12).Select(i => new GenericFile { Path = $"imgs\\{i}.jpg", Info = image }).ToList()
            });
        }

        // Set in both variants. With withItems false, this single unusable .mov is all the result
        // holds.
        result.Unusable[".mov"] = 1;
        return result;
    }

    /// <summary>見本の検査を 4 つ入れる</summary>
    static void FillSampleStudies(MainViewModel model, string? testDataRoot, MainWindow window, bool singleFrame = false)
    {
        // The studies differ in modality, photometric type, series count and merge badge, so one
        // list shows the main variants. Study A's cine series is the one selected by default.
        StudyItemVm studyA = new()
        {
            StudyUid = "1", PatientName = "TEST^PATIENT-A", PatientId = "00000001", StudyDate = "20260915", Modality = "US", MergeBadge = null, IsExpanded = true
        };
        studyA.Series.Add(new SeriesItemVm
        {
            SeriesUid = "a1", Parent = studyA, SeriesNumber = 1, Description = "Cardiac 4CH cine",
            SizeText = "640 × 480", CountText = Loc.F("Main_Frames", 60), Photometric = "YBR_FULL_422", TransferSyntax = "1.2.840.10008.1.2.4.50", DeviceName = "ACME EchoView 700",
            IsMultiFrame = true, CanConvert = true
        });

        StudyItemVm studyB = new()
        {
            StudyUid = "2", PatientName = "TEST^PATIENT-B", PatientId = "00000002", StudyDate = "20260915", Modality = "US", MergeBadge = Loc.F("Main_MergedBadge", 2), IsExpanded = true
        };
        studyB.Series.Add(new SeriesItemVm
        {
            SeriesUid = "b1", Parent = studyB, SeriesNumber = 2, Description = "Color Doppler",
            SizeText = "512 × 384", CountText = Loc.F("Main_Frames", 30), Photometric = "RGB", TransferSyntax = "1.2.840.10008.1.2.1", DeviceName = "Nordic SonoPro 12",
            IsMultiFrame = true, CanConvert = true
        });
        // A single-image series: convertible but carrying a disabled reason. It is the series the
        // singleFrame shot selects.
        studyB.Series.Add(new SeriesItemVm
        {
            SeriesUid = "b2", Parent = studyB, SeriesNumber = 3, Description = "Palette sample",
            SizeText = "512 × 384", CountText = Loc.F("Main_Images", 1), Photometric = "PALETTE COLOR", TransferSyntax = "1.2.840.10008.1.2.1", DeviceName = "Nordic SonoPro 12",
            CanConvert = true, DisabledReason = Loc.S("Main_SingleFrameHint")
        });

        StudyItemVm studyD = new()
        {
            StudyUid = "3", PatientName = "TEST^PATIENT-D", PatientId = "00000004", StudyDate = "20260915", Modality = "CT", IsExpanded = true
        };
        studyD.Series.Add(new SeriesItemVm
        {
            SeriesUid = "d1", Parent = studyD, SeriesNumber = 2, Description = "Chest plain",
            SizeText = "512 × 512", CountText = Loc.F("Main_SequenceHint", 40), Photometric = "MONOCHROME2", TransferSyntax = "1.2.840.10008.1.2.1", DeviceName = "Meridian VoluCT 64",
            IsSequence = true, CanConvert = true
        });

        // The only collapsed study. Its series stays hidden in the tree.
        StudyItemVm studyC = new()
        {
            StudyUid = "4", PatientName = "TEST^PATIENT-C", PatientId = "00000003", StudyDate = "20260915", Modality = "XA", IsExpanded = false
        };
        studyC.Series.Add(new SeriesItemVm
        {
            SeriesUid = "c1", Parent = studyC, SeriesNumber = 1, Description = "LCA run 1",
            SizeText = "448 × 448", CountText = Loc.F("Main_Frames", 40), Photometric = "MONOCHROME2", TransferSyntax = "1.2.840.10008.1.2.1", DeviceName = "Meridian AngioOne 5",
            IsMultiFrame = true, CanConvert = true
        });

        // Added as A, B, D, C, which puts StudyUid 1 to 4 in list order.
        foreach (StudyItemVm s in new[] { studyA, studyB, studyD, studyC })
        {
            model.Studies.Add(s);
        }

        // Checks the series that the convert step would take.
        studyA.Series[0].IsChecked = true;

        // singleFrame selects study B's one-image series: 1 frame, index 0, no source rate.
        if (singleFrame)
        {
            // 1 枚だけのシリーズを選ぶ
            model.SelectedSeries = studyB.Series[1];
            model.FrameCount = 1;
            model.FrameIndex = 0;
            model.SourceFps = 0;
            window.ShowSeriesInfo(studyB.Series[1]);
        }
        else
        {
            // Frame 17 of 60 at 50 fps. It matches the frame index 17 that LoadPreview decodes for
            // the preview image.
            model.SelectedSeries = studyA.Series[0];
            model.FrameCount = 60;
            model.FrameIndex = 17;
            model.SourceFps = 50;
            window.ShowSeriesInfo(studyA.Series[0]);
        }

        // プレビューは 1 枚ディスクから引いて置く
        model.PreviewImage = LoadPreview(testDataRoot);
    }

    /// <summary>
    /// reviewed is how many frames are marked reviewed; the current frame is moved to the last of
    /// them.
    /// </summary>
    static Window BuildMask(string? testDataRoot, int reviewed, bool mosaic = false, bool grayscaleAuto = false, bool withText = false)
    {
        MaskWindow window = new();
        MaskViewModel model = window.Model;

        // Null when there is no test data or no matching file. The window is then filled with text
        // and a frame count only.
        SeriesPlayer? player = OpenSamplePlayer(testDataRoot);
        if (player != null)
        {
            // Disposed in CaptureAll after all captures, because the window still reads from the
            // player while being drawn.
            Opened.Add(player);
            // 本番では MainWindow から対象の文を渡す．見本でもここで渡す
            window.Attach(player, "TEST^PATIENT-A　#1 Cardiac 4CH cine", mosaic ? "" : Loc.F("Mask_OfJobs", 2, 3), "", null);
            // Shows the template size from the pixel size of the attached preview, when that
            // preview is a BitmapSource.
            if (window.Model.PreviewImage is BitmapSource probe)
            {
                model.TemplateSizeText = $"{probe.PixelWidth} × {probe.PixelHeight}";
            }
        }
        else
        {
            model.TargetText = "TEST^PATIENT-A　#1 Cardiac 4CH cine";
            // Without a player, 60 frames gives the reviewed-position arithmetic below the same
            // range as the real sample.
            model.FrameCount = 60;
        }

        if (grayscaleAuto)
        {
            model.CanChooseGrayscale = true;
            // Sets grayscale without going through the normal setter's side effects, if
            // SetGrayscaleSilently behaves as named, and shows the automatic-grayscale notice.
            model.SetGrayscaleSilently(true);
            model.GrayscaleNotice = Loc.S("Mask_GrayscaleNotice");
        }

        // The first rectangle is kept so the withText shot can put two lines of text in it.
        MaskRectVm first = model.AddRect(new MaskRect(0.02, 0.02, 0.38, 0.09));
        model.AddRect(new MaskRect(0.66, 0.9, 0.32, 0.07));
        if (withText)
        {
            first.Text = "造影 3 mL/s\n総量 12 mL";
        }

        if (mosaic)
        {
            model.IsMosaic = true;
            model.IsBlack = false;
            model.Notice = Loc.S("Mask_TemplateApplied");
        }

        // ここで打った確認済みを載せる
        window.MarkReviewedForShot(reviewed);
        // Clamps to the range 0 to FrameCount−1. For example, reviewed 23 with 60 frames gives 22,
        // reviewed 60 gives 59, and a FrameCount of 0 gives 0.
        model.FrameIndex = Math.Max(0, Math.Min(reviewed - 1, model.FrameCount - 1));
        return window;
    }

    /// <summary>
    /// Builds the converter over an empty job list and sets its view model directly for each state.
    /// </summary>
    static Window BuildConvert(bool gif, bool running = false, bool done = false, bool noFolder = false, bool singleSeries = false, bool withFailure = false, bool join = false)
    {
        int seriesCount = singleSeries ? 1 : 3;
        // A separate MainViewModel supplies the speed options and the speed text the converter is
        // built from; it is never shown.
        MainViewModel main = new();
        main.SelectedSpeed = main.SpeedOptions.First(o => o.Kind == SpeedKind.Half);

        // One source rate per series. The mixed 15/30/15 values make the speed text cover series
        // with different rates.
        double[] rates = singleSeries ? new[] { 15d } : new[] { 15d, 30d, 15d };

        // NoLicense is passed, and the watermark warning is switched on further down.
        ConvertWindow window = new(Array.Empty<ConvertJob>(), main.Speed, main.ConvertSpeedText(rates), true, null, null, Cine.Core.Licensing.LicenseState.NoLicense, main, rates);
        ConvertViewModel model = window.Model;
        model.SeriesCount = seriesCount;
        // Join choices appear only when there are at least two series, so the single-series shots
        // have none.
        if (seriesCount >= 2)
        {
            model.SetJoinItems(new[] { "元のファイル：録画_01.avi", "元のファイル：録画_02.avi", "元のファイル：録画_03.avi" });
        }

        if (join)
        {
            model.IsJoin = true;
        }

        // The empty string gives the state in which no output folder has been chosen yet.
        model.OutputFolder = noFolder ? "" : @"D:\cine_出力";
        model.ShowWatermarkWarn = true;

        if (singleSeries)
        {
            // 29 frames, and the file name follows the actual-name rule for the given date and
            // series number 3.
            model.TotalFrames = 29;
            model.UseActualFileName(null, "20260315", 3);
        }

        if (gif)
        {
            model.IsMp4 = false;
            model.IsGif = true;
        }

        // Running state shows 46 percent and job 2 of 3.
        if (running)
        {
            model.IsRunning = true;
            model.ProgressValue = 46;
            model.ProgressText = Loc.F("Convert_Running", 2, 3, "#2　Color Doppler");
        }

        if (done)
        {
            model.ProgressValue = 100;
            // With one failure, the done count is seriesCount − 1: 3 series give 2.
            string countText = Loc.F("Convert_DoneCount", withFailure ? seriesCount - 1 : seriesCount);
            if (withFailure)
            {
                countText += "　" + Loc.F("Convert_SomeFailed", 1) + "（#4　Chest plain: この形式には対応していません（JPEG 2000）。）";
            }

            // The title and failure flag depend on withFailure; the count text already carries the
            // failure detail.
            model.ShowDone(withFailure ? Loc.S("Convert_DoneWithFailureTitle") : Loc.S("Convert_Done"), countText, withFailure);

            // 出力場所の欄に出す名前も手順と合わせる．
            // 一部失敗の見本では 1 本だけ足りない形にする
            List<string> outputs = new();
            // One series gives one file. Three series give three files, or two when one failed, so
            // the list matches the count text.
            if (singleSeries)
            {
                outputs.Add(@"D:\cine_出力\case001_20260315_S3 (3).mp4");
            }
            else
            {
                outputs.Add(@"D:\cine_出力\case001_20260315_S1.mp4");
                outputs.Add(@"D:\cine_出力\case002_20260315_S2 (2).mp4");
                if (!withFailure)
                {
                    outputs.Add(@"D:\cine_出力\case003_20260315_S3.mp4");
                }
            }

            model.ShowDoneFiles(outputs);

            // IsDone and HasFailure are set after the result texts and file list are in place.
            model.IsDone = true;
            model.HasFailure = withFailure;
        }

        return window;
    }

    static SeriesPlayer? OpenSamplePlayer(string? testDataRoot)
    {
        try
        {
            // Returns null when the root is missing, when no file matches, or when anything
            // throws, so BuildMask can fall back.
            if (string.IsNullOrEmpty(testDataRoot) || !Directory.Exists(testDataRoot))
            {
                return null;
            }

            // Takes the first .dcm whose full path contains US0001 (case-insensitive). GetFiles
            // gives no fixed order if several paths match.
            string? file = Directory.GetFiles(testDataRoot, "*.dcm", SearchOption.AllDirectories)
                .FirstOrDefault(f => f.Contains("US0001", StringComparison.OrdinalIgnoreCase));

            return file == null ? null : SeriesPlayer.Open("sample", true, file, Array.Empty<string>(), null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 問題報告の 2 つのきっかけと保存後の文面
    /// </summary>
    static Window BuildReport(bool crash)
    {
        // A crash report gets a real thrown exception, so it carries a stack trace; a manual
        // report passes null.
        Exception? ex = null;
        if (crash)
        {
            try
            {
                ThrowSampleForShot();
            }
            catch (Exception caught)
            {
                ex = caught;
            }
        }

        // 見本の検査から実際に取れる形
        DataStructureSnapshot snapshot = new()
        {
            TransferSyntaxUid = "1.2.840.10008.1.2.4.50",
            TransferSyntaxName = "JPEG Baseline (Process 1)",
            SopClassUid = "1.2.840.10008.5.1.4.1.1.3.1",
            Modality = "US",
            PhotometricInterpretation = "YBR_FULL_422",
            SamplesPerPixel = 3,
            Rows = 480,
            Columns = 640,
            NumberOfFrames = 60,
            BitsAllocated = 8,
            BitsStored = 8,
            Manufacturer = "ACME Medical Systems",
            ManufacturerModelName = "EchoView 700",
            HasBasicOffsetTable = true,
            FragmentCount = 60,
            StudyKey = "QWRTZPMK",
            SeriesKey = "HJDNBVCX"
        };

        // Sample operation log lines with times, as the report window receives them.
        string[] operations =
        [
            "09:41:02 cine を起動",
            "09:41:18 フォルダから取り込み",
            "09:41:24 取り込み完了: 読めたファイル 46 件 / 新規 検査4・シリーズ7・画像46",
            "09:41:33 シリーズを開いた [HJDNBVCX] US/YBR_FULL_422/8bit/60frames/JPEG Baseline (Process 1)",
            "09:41:52 マスク編集を開いた [HJDNBVCX] US/YBR_FULL_422/8bit/60frames/JPEG Baseline (Process 1)",
            "09:42:31 目視確認おわり [HJDNBVCX] 矩形 2 個 / Black",
            "09:42:35 変換へ進む（1 シリーズ）",
            "09:42:48 変換を開始: 1 件 / MP4 / 透かしあり"
        ];

        // Conversion conditions as label–value pairs, in the order the report lists them.
        var conditions = new KeyValuePair<string, string>[]
        {
            new("出力形式", "MP4 (H.264)"),
            new("解像度", "元のまま"),
            new("画質", "Normal"),
            new("再生速度", "等倍（50 fps）"),
            new("動画に残す患者情報", "残さない"),
            new("透かし", "あり（体験版）"),
            new("対象シリーズ数", "1")
        };

        ReportWindow window = new(ex, snapshot, operations, conditions, crash);
        // Only the manual report gets a user note and the saved-file message.
        if (!crash)
        {
            window.Model.UserNote = "CD から取り込んだあと、心エコーのシリーズを開くと真っ黒のままになります。";
            window.ShowSavedForShot(@"cine_問題報告_20260918_094312.txt");
        }

        return window;
    }

    static void ThrowSampleForShot() =>
        throw new InvalidDataException("フレーム 37 のピクセルデータを伸長できませんでした。");

    static Window BuildSettings()
    {
        SettingsWindow window = new();
        SettingsViewModel model = window.Model;
        model.LicenseText = Loc.F("License_Remaining", 18);
        model.ExpiresText = Loc.S("License_Expires") + "  2026/10/03";
        model.StorageText = Loc.F("Settings_StorageUsed", "128 MB");
        model.StorageCounts = Loc.F("Settings_Storage_Counts", 4, 6);
        model.MachineCode = "7K4M-9QXB-2R5T";
        return window;
    }

    static Window BuildLicense(bool activated)
    {
        LicenseWindow window = new();
        LicenseViewModel model = window.Model;

        model.MachineCode = "7K4M-9QXB-2R5T";
        if (activated)
        {
            model.StatusText = Loc.F("License_Remaining", 30);
            model.ExpiresText = "2026/10/15";
            model.ShowTrialExplain = false;
            window.ShowResultForShot(Loc.F("License_Result_Ok", 3), false);
        }
        else
        {
            model.StatusText = Loc.S("License_Trial");
            model.CodeInput = "4K7M-QX2B-9R5T-HW38\n8P3N-2VYC-6M4D-KJ57\nTQ59-BX7F-3H2W-PM64";
        }

        return window;
    }

    /// <summary>
    /// Uses the same file rule as OpenSamplePlayer and decodes frame 17, which matches the main
    /// window's frame index.
    /// </summary>
    static ImageSource? LoadPreview(string? testDataRoot)
    {
        try
        {
            if (!string.IsNullOrEmpty(testDataRoot) && Directory.Exists(testDataRoot))
            {
                string? first = Directory.GetFiles(testDataRoot, "*.dcm", SearchOption.AllDirectories)
                    .FirstOrDefault(f => f.Contains("US0001", StringComparison.OrdinalIgnoreCase));
                if (first != null)
                {
                    using DicomImageFile image = DicomImageFile.Open(first);
                    PixelFrame frame = image.GetFrame(17);
                    // Builds a 96-dpi Bgra32 bitmap from the frame's pixel buffer and stride, so
                    // image pixels match display units one to one.
                    BitmapSource bitmap = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null, frame.Bgra, frame.Stride);
                    // Freezing makes the bitmap read-only and usable after the DicomImageFile is
                    // disposed at the end of the using scope.
                    bitmap.Freeze();
                    return bitmap;
                }
            }
        }
        catch
        {
            // 読めなかったら枠のままにする
        }

        // Null when there is no data, no match or a read error, so the preview area stays empty.
        return null;
    }

    /// <summary>呼んだときの見た目をそのまま PNG にする</summary>
    static Shot Capture(string outputDirectory, string name, Window window)
    {
        // Placing the window far off screen and out of the taskbar lets it be shown and rendered
        // without appearing on the desktop.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = -20000;
        window.Top = -20000;
        window.ShowInTaskbar = false;
        window.Show();
        window.UpdateLayout();
        // Lets binding, layout and rendering work queued at higher priority finish before the size
        // is read.
        Dispatch();

        // Uses the laid-out size rounded to whole pixels and falls back to the declared Width or
        // Height when the laid-out size is not positive.
        int width = (int)Math.Round(window.ActualWidth);
        int height = (int)Math.Round(window.ActualHeight);
        if (width <= 0)
        {
            width = (int)window.Width;
        }

        if (height <= 0)
        {
            height = (int)window.Height;
        }

        // 窓の大きさの暗い地を敷いてから，その上に窓を描く
        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen())
        {
            // A dark fill under the window keeps transparent parts from coming out transparent in
            // the PNG.
            context.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x1E, 0x1F, 0x22)), null,
                new Rect(0, 0, width, height));
            // Stretch none with top-left alignment draws the window at its own size from the
            // origin, without scaling.
            context.DrawRectangle(new VisualBrush(window) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top },
                null, new Rect(0, 0, width, height));
        }

        // 96 dpi makes one device-independent unit one pixel, so the PNG is width by height
        // pixels.
        RenderTargetBitmap bitmap = new(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);

        // The file name is the shot name plus .png; File.Create overwrites any earlier file with
        // that name.
        string path = Path.Combine(outputDirectory, name + ".png");
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (FileStream stream = File.Create(path))
        {
            encoder.Save(stream);
        }

        // Closing and pumping again frees the window before the next shot is built.
        window.Close();
        Dispatch();

        return new Shot(name, path, width, height);
    }

    /// <summary>
    /// Runs a nested message loop until a ContextIdle callback fires. That callback runs only after
    /// all higher-priority work such as layout, render and data binding.
    /// </summary>
    static void Dispatch()
    {
        DispatcherFrame frame = new();
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => frame.Continue = false));
        Dispatcher.PushFrame(frame);
    }

    static void EnsureApplication()
    {
        // An AppDomain can hold only one Application, so an existing one is reused as it is.
        if (Application.Current != null)
        {
            return;
        }

        // OnExplicitShutdown keeps the Application running as each captured window closes.
        // Theme.xaml is merged so the windows' theme resources resolve.
        Application application = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        application.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/cine;component/Views/Theme.xaml", UriKind.Absolute)
        });
    }
}
