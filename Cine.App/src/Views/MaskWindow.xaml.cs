/*
 * Lets the user place mask rectangles and a crop frame over a series of frames, and keeps Proceed
 * locked until the model counts the frames in the review range as seen. Attach connects a
 * SeriesPlayer and a template store, loads either the previously confirmed masks or a device
 * template, and shows the first frame. When masks that may expose new content, the crop, the
 * grayscale mode or an applied template change, the window asks the model to restart the review,
 * and only the current frame is marked seen again. Frames go through ShowFrame, which burns the
 * masks into the pixels and caches the bitmap by index; a true result is the only signal callers
 * use to mark a frame reviewed. Overlay drags become normalized rectangles, while crop drafts stay
 * in panel pixels until the drag ends.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Cine.App.ViewModels;
using Cine.Core.Data;
using Cine.Core.Imaging;
using System.Collections.Generic;
using Cine.App.Playback;
using System.Windows.Media.Imaging;
using System;
using System.Windows.Input;

namespace Cine.App.Views;

/// <summary>
/// マスク矩形と切り出し枠を置き、範囲のコマをすべて確認してから次へ進む窓。
/// </summary>
public partial class MaskWindow : Window
{
    /// <summary>
    /// Cap on the cached rendered frames: 48 MiB, which is 50,331,648 bytes. Each frame is counted
    /// as the source pixel frame's stride times its height. The check runs before each insert, so
    /// the cache can pass the cap by one frame until the next insert empties it.
    /// </summary>
    private const long MaxCacheBytes = 48 * 1024 * 1024;

    /// <summary>
    /// Drives review playback. Each tick steps one frame forward and wraps inside the review range,
    /// and ApplyReviewSpeed sets its interval.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Debounce for scrubbing. It is restarted on every frame change while the thumb is held, so it
    /// fires only after the slider has rested for MainWindow.ScrubSettle.
    /// </summary>
    private readonly DispatcherTimer _scrubSettleTimer;

    /// <summary>
    /// Bound as DataContext. It holds the rectangles, crop, review state and notices, and this
    /// window reacts to its events.
    /// </summary>
    public MaskViewModel Model { get; }

    /// <summary>確認を終えて次へ渡った。</summary>
    public bool Accepted { get; private set; }

    /// <summary>
    /// 前回の確認をそのまま引き継いだ。
    /// </summary>
    public bool ReviewKept { get; private set; }

    /// <summary>テンプレートが対象とする画像の大きさの表示。</summary>
    public string TemplateSizeText { get; set; } = "";

    /// <summary>見本に当てた装置テンプレートの矩形数。ログに渡す。</summary>
    public int TemplateRectCount { get; private set; }

    /// <summary>見本に当てた装置テンプレートに切り出し枠があった。ログに渡す。</summary>
    public bool TemplateHadCrop { get; private set; }

    /// <summary>当てた汎用テンプレートの名前つき件数。ログに渡す。</summary>
    public int GenericTemplateCount { get; private set; }

    /// <summary>名前を尋ねる処理の差し替え。null なら名前の窓を出す。</summary>
    public Func<TemplateNameViewModel, string?>? NamePrompt { get; set; }

    /// <summary>削除の確認の差し替え。null ならメッセージボックスで尋ねる。</summary>
    public Func<string, bool>? ConfirmDelete { get; set; }

    /// <summary>確認したマスク。呼び出し側は <see cref="Accepted"/> が立った時に読む。</summary>
    public MaskSet Result => Model.ToMaskSet(TemplateKey);

    /// <summary>装置テンプレートを探した結果。ログに渡す。</summary>
    public MaskTemplateLookup TemplateLookup { get; private set; } = MaskTemplateLookup.NotFound;

    /// <summary>ログに出す識別子。</summary>
    public string LogKey { get; set; } = "";

    /// <summary>ログの出力先。</summary>
    public Action<string>? LogSink { get; set; }

    /// <summary>切り出し枠のログ用の文。</summary>
    public string CropLogText
    {
        // Returns an empty string when there is no crop. If the source size is unknown, the crop
        // fractions are printed as percentages, so a width of 0.5 prints 50%. Otherwise
        // FrameCropper.SizeAfter gives the output pixel size, shown next to the source size.
        get
        {
            var crop = Model.Crop;
            if (crop == null || crop.Value.IsEmpty) return "";
            if (Model.SourceWidth <= 0 || Model.SourceHeight <= 0)
                return $" / 切り出し {crop.Value.Width * 100:0}%×{crop.Value.Height * 100:0}%";
            var (w, h) = FrameCropper.SizeAfter(
                Model.SourceWidth, Model.SourceHeight, crop.Value);
            return $" / 切り出し {w}×{h}（元 {Model.SourceWidth}×{Model.SourceHeight}）";
        }
    }

    /// <summary>装置テンプレートの署名。空なら保存・読み書きしない。</summary>
    public string TemplateKey { get; set; }

    /// <summary>テンプレートを当てた結果のログ用の文。</summary>
    public string TemplateLogText => TemplateLookup switch
    {
        MaskTemplateLookup.Applied => $" / 装置テンプレートを当てた" +
            $"（矩形 {TemplateRectCount} 個{(TemplateHadCrop ? "・切り出し枠あり" : "")}）",
        MaskTemplateLookup.GenericChoose =>
            $" / 汎用ファイルなので自動では当てない（この大きさの名前つきテンプレート " +
            $"{GenericTemplateCount} 件）",
        MaskTemplateLookup.NotFound => " / この装置・この画像サイズのテンプレートは無かった",
        MaskTemplateLookup.Empty => " / テンプレートはあったが矩形が 0 個だった",
        MaskTemplateLookup.NoDevice => " / 装置を識別できないので、テンプレートは探していない",
        _ => ReviewKept ? " / 前回の確認を引き継いだ" : " / 前回と見え方が違うのでやり直し",
    };

    /// <summary>
    /// Creates the model and timers and wires every event. Nothing can render until Attach supplies
    /// a player, so ShowFrame returns false before that.
    /// </summary>
    public MaskWindow()
    {
        InitializeComponent();
        WindowFit.Attach(this);

        Model = new MaskViewModel();
        DataContext = Model;

        // The 66 ms set here is replaced at once by ApplyReviewSpeed below. With no player yet,
        // that call uses the 15 fps base, which is about 66.7 ms.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(66) };
        _timer.Tick += (_, _) => Step(+1);

        // 確認の再生の速さ 1 倍／2 倍／4 倍。
        ReviewSpeedCombo.ItemsSource = new[]
        {
            Localization.Loc.S("Mask_ReviewSpeedNormal"),
            Localization.Loc.S("Mask_ReviewSpeedX2"),
            Localization.Loc.S("Mask_ReviewSpeedX4"),
        };
        // The index is set before the SelectionChanged handler is attached, so the initial choice
        // is not logged.
        ReviewSpeedCombo.SelectedIndex = 0;
        ApplyReviewSpeed();
        ReviewSpeedCombo.SelectionChanged += (_, _) =>
        {
            ApplyReviewSpeed();
            LogSink?.Invoke($"確認の再生の速さ {ReviewSpeedMultiplier} 倍（{LogKey}）");
        };

        // Tick calls SettleScrub, which shows the exact frame under the thumb while the thumb is
        // still held.
        _scrubSettleTimer = new DispatcherTimer { Interval = MainWindow.ScrubSettle };
        _scrubSettleTimer.Tick += (_, _) => SettleScrub();

        // 矩形を置くドラッグは、画像に重ねたパネルで受ける。
        Overlay.MouseLeftButtonDown += OnDragBegin;
        Overlay.MouseMove += OnDragMove;
        Overlay.MouseLeftButtonUp += OnDragEnd;
        // Leaving the panel ends any drag, and an unfinished crop draft is dropped with it.
        Overlay.MouseLeave += (_, _) => CancelDrag();

        // Manual stepping stops playback first, so a timer tick does not move the frame again
        // right after.
        PrevButton.Click += (_, _) => { Stop(); Step(-1); };
        NextButton.Click += (_, _) => { Stop(); Step(+1); };
        PlayButton.Click += (_, _) => Toggle();

        SaveTemplateButton.Click += (_, _) => SaveTemplate();
        ClearAllButton.Click += (_, _) => Model.Rects.Clear();
        ApplyGenericTemplateButton.Click += (_, _) =>
            ApplyGenericTemplate(Model.SelectedGenericTemplate);
        DeleteGenericTemplateButton.Click += (_, _) =>
            DeleteGenericTemplate(Model.SelectedGenericTemplate);
        // Switches between drawing a crop frame and drawing mask rectangles. OnDragBegin reads
        // this flag to decide which one a drag produces.
        CropButton.Click += (_, _) => Model.IsDrawingCrop = !Model.IsDrawingCrop;
        DeleteCropButton.Click += (_, _) =>
        {
            Model.IsDrawingCrop = false;
            // Passing null asks the model to remove the crop. Any resulting change arrives through
            // CropChanged.
            Model.TrySetCrop(null);
        };
        Model.CropChanged += OnCropChanged;
        Model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(MaskViewModel.IsDrawingCrop)) return;
            if (Model.IsDrawingCrop)
            {
                // 今どちらに描いているかを、見た目でも示す。
                CropButton.Style = (Style)FindResource("PrimaryButton");
            }
            else
            {
                CropButton.ClearValue(StyleProperty);
            }
            // Leaving crop mode also ends a drag in progress, so a half-drawn crop draft does not
            // stay on screen.
            if (!Model.IsDrawingCrop) CancelDrag();
        };

        // 切り出し枠の角ハンドル。
        foreach (var handle in new[] { CropHandleTL, CropHandleTR, CropHandleBL, CropHandleBR })
        {
            // Each corner handle edits a pixel draft of the crop, which is written back to the
            // model only when the drag completes.
            handle.DragStarted += OnCropHandleStarted;
            handle.DragDelta += OnCropHandleDelta;
            handle.DragCompleted += OnCropHandleCompleted;
        }

        ProceedButton.Click += (_, _) => Proceed();
        CancelButton.Click += (_, _) => Close();
        // Clicks on this area are reported to the model as a rejected attempt to proceed.
        ProceedHitArea.MouseLeftButtonDown += (_, _) => Model.NotifyProceedRejected();

        // つまみをドラッグしている間は粗く見せ、離したら今のコマを 1 回だけ正しく出す。
        FrameSlider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(
                (_, _) => BeginScrub()), true);
        // The trailing true, here and on the drag-start handler, asks for the event even after
        // another handler has marked it handled. Without it the scrub state could miss its start
        // or end.
        FrameSlider.AddHandler(Thumb.DragCompletedEvent,
            new DragCompletedEventHandler((_, _) => EndScrub()), true);

        // The overlay must follow the image area. Every resize and the first load recompute the
        // fitted box.
        ImageArea.SizeChanged += (_, _) => LayoutOverlay();
        Loaded += (_, _) => LayoutOverlay();

        Model.MasksChanged += OnMasksChanged;
        Model.GrayscaleChanged += OnGrayscaleChanged;
        Model.PropertyChanged += OnModelPropertyChanged;

        // Stops both timers so no tick calls into the closed window, and drops the cached bitmaps.
        Closed += (_, _) =>
        {
            _timer.Stop();
            _scrubSettleTimer.Stop();
            ClearRendered();
        };

        UpdatePlayButton();
    }

    /// <summary>自動の階調を使っている時、その窓。使っていなければ null。</summary>
    public GrayscaleWindow? Grayscale =>
        Model.IsGrayscaleAuto && _player?.Grayscale is { CanAuto: true } plan ? plan.Auto : null;

    /// <summary>
    /// 再生器と保存先をつなぎ、前回の確認か装置テンプレートを当てて最初のコマを出す。
    /// </summary>
    public void Attach(
        SeriesPlayer player, string targetText, string jobText, string templateKey,
        MaskTemplateStore? templates, MaskSet? confirmedMasks = null,
        GrayscaleWindow? confirmedGrayscale = null, string templateSizeText = "",
        FrameRange? reviewRange = null, bool previousCovers = true,
        bool isGeneric = false, int columns = 0, int rows = 0)
    {
        // Player and store are saved first so that ApplyReviewSpeed can use the player's source
        // frame rate.
        _player = player;
        _templates = templates;
        ApplyReviewSpeed();
        TemplateKey = templateKey;
        this.TemplateSizeText = templateSizeText;
        Model.TemplateSizeText = templateSizeText;

        // A generic file counts as generic only when both grid counts are positive. Otherwise
        // columns and rows are set to 0 and the device-template path is used; for example,
        // isGeneric true with columns 0 takes the normal path.
        var isGenericFile = isGeneric && columns > 0 && rows > 0;
        _columns = isGenericFile ? columns : 0;
        _rows = isGenericFile ? rows : 0;
        Model.IsGenericTemplate = isGenericFile;
        // Fills the list of named templates for this columns×rows size and sets
        // GenericTemplateCount for the log.
        if (isGenericFile) RefreshGenericTemplateNames(null);

        Model.TargetText = targetText;
        Model.JobText = jobText ?? "";
        Model.FrameCount = player.FrameCount;
        Model.Timeline = ElapsedTimeline.For(player.Generic, player.FrameCount);
        Model.SetReviewRange(reviewRange);
        Model.CanChooseGrayscale = player.Grayscale.CanAuto;

        // 前回確認したマスクを引き継ぐ。
        if (confirmedMasks != null)
        {
            // The earlier grayscale choice is rebuilt from whether a window was confirmed: a
            // confirmed window means auto was on. Setting it silently keeps OnGrayscaleChanged
            // from running and resetting the review, so the player is told directly.
            Model.SetGrayscaleSilently(confirmedGrayscale.HasValue);
            player.UseAutoGrayscale = Model.IsGrayscaleAuto;
            Model.LoadFrom(confirmedMasks);
            // TemplateLogText has no arm of its own for this value. It falls to the last arm,
            // which reports whether the review was kept.
            TemplateLookup = MaskTemplateLookup.SkippedByReview;
        }
        else
        {
            Model.SetGrayscaleSilently(player.UseAutoGrayscale);
            // Device templates are not looked up for generic files or when the key is empty.
            var loaded = isGenericFile || string.IsNullOrEmpty(templateKey)
                ? null
                : templates?.Load(templateKey);
            // A template counts as applied only if it has rectangles or a crop. One that exists
            // but holds neither is reported as Empty below.
            if (loaded != null && (loaded.HasAny || loaded.HasCrop))
            {
                Model.LoadFrom(loaded);
                var appliedNotice = Model.HasTemplateSizeText
                    ? Localization.Loc.F("Mask_TemplateAppliedSized", templateSizeText)
                    : Localization.Loc.S("Mask_TemplateApplied");
                Model.Notice = loaded.HasCrop
                    ? appliedNotice + "\n" + Localization.Loc.S("Mask_TemplateCropApplied")
                    : appliedNotice;
                TemplateLookup = MaskTemplateLookup.Applied;
                TemplateRectCount = loaded.Rects.Count;
                TemplateHadCrop = loaded.HasCrop;
            }
            else
            {
                // The checks run in order: generic file, then missing key, then template not
                // found, then empty template.
                TemplateLookup = isGenericFile ? MaskTemplateLookup.GenericChoose
                    : string.IsNullOrEmpty(templateKey) ? MaskTemplateLookup.NoDevice
                    : loaded == null ? MaskTemplateLookup.NotFound
                    : MaskTemplateLookup.Empty;
            }
        }

        Model.GrayscaleNotice = player.Grayscale.CanAuto && Model.IsGrayscaleAuto
            ? Localization.Loc.S("Mask_GrayscaleNotice") : "";

        // The review starts fresh. The first frame of the range counts as reviewed only if it
        // actually rendered.
        Model.ResetReview();
        var first = Model.RangeFirst;
        Model.FrameIndex = first;
        if (ShowFrame(first)) Model.MarkReviewed(first);

        // The earlier review carries over only when three things hold: the caller says it covered
        // this range, the loaded masks equal the confirmed ones, and the current auto-grayscale
        // window equals the confirmed one. Nullable.Equals treats two nulls as equal, so manual
        // grayscale on both sides passes.
        ReviewKept = confirmedMasks != null && previousCovers &&
            Model.ToMaskSet(templateKey).SameAs(confirmedMasks) &&
            Nullable.Equals(Grayscale, confirmedGrayscale);
        if (ReviewKept)
        {
            Model.KeepReviewFromLastTime();
            Model.Notice = Localization.Loc.S("Mask_ReviewKept");
        }
        else if (confirmedMasks != null && !previousCovers)
        {
            // Masks were confirmed before, but the earlier review did not cover this range.
            Model.Notice = Localization.Loc.S("Mask_ReviewRedoRange");
        }
        else if (confirmedMasks != null)
        {
            // Masks were confirmed before, but the loaded masks or the grayscale window no longer
            // match.
            Model.Notice = Localization.Loc.S("Mask_ReviewRedoChanged");
        }

        // Runs after the first frame is shown, so the overlay and crop are fitted to that image.
        LayoutOverlay();
    }

    /// <summary>
    /// 矩形が変わった。隠していた所が見えるかもしれない時だけ確認をやり直す。
    /// 増えただけの時は確認を捨てない。
    /// </summary>
    private void OnMasksChanged(bool mayExpose)
    {
        // マスクは描いたコマに焼き込んでいるので、作り置きを捨てる。
        ClearRendered();

        // The current frame is always redrawn so the new masks appear. When mayExpose is false,
        // nothing that was hidden can have become visible, so the review stands.
        var shown = ShowFrame(Model.FrameIndex);
        if (!mayExpose) return;

        Model.ResetReview();
        if (shown) Model.MarkReviewed(Model.FrameIndex);
        Model.Notice = Localization.Loc.S("Mask_ReviewReset");
    }

    /// <summary>
    /// 階調の選び方が変わった。見え方が変わるので確認をやり直す。
    /// </summary>
    private void OnGrayscaleChanged()
    {
        // This path always resets the review, because switching grayscale changes how every frame
        // looks. The player is told first so the redraw uses the new mode.
        Stop();
        if (_player != null) _player.UseAutoGrayscale = Model.IsGrayscaleAuto;
        ClearRendered();

        var shown = ShowFrame(Model.FrameIndex);
        Model.ResetReview();
        if (shown) Model.MarkReviewed(Model.FrameIndex);
        Model.GrayscaleNotice = Model.IsGrayscaleAuto
            ? Localization.Loc.S("Mask_GrayscaleNotice") : "";
        Model.Notice = Localization.Loc.S("Mask_GrayscaleReset");
    }

    private void OnModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MaskViewModel.FrameIndex)) return;
        // While the thumb is held, the player supplies a thinned-out display frame for the slider
        // position. If that frame lies before the range start, the exact frame is used instead. A
        // coarse frame that renders is marked reviewed, and restarting the settle timer delays the
        // exact frame until the slider stops.
        if (Model.IsScrubbing && _player != null)
        {
            // つかんでいる間は間引いた表示コマを見せ、止まったら今のコマを出す。
            var coarse = _player.ScrubFrameFor(Model.FrameIndex);
            if (coarse < Model.RangeFirst) coarse = Model.FrameIndex;
            if (ShowFrame(coarse)) Model.MarkReviewed(coarse);
            _scrubSettleTimer.Stop();
            _scrubSettleTimer.Start();
            return;
        }
        // Outside scrubbing, the frame is shown here without being marked reviewed.
        ShowFrame(Model.FrameIndex);
    }

    /// <summary>つまみをつかんだ。再生を止めて粗い表示に切り替える。</summary>
    private void BeginScrub()
    {
        Stop();
        Model.IsScrubbing = true;
    }

    /// <summary>つまみが止まったら、今のコマを出して確認済みにする。</summary>
    private void SettleScrub()
    {
        _scrubSettleTimer.Stop();
        // A tick that arrives after EndScrub has cleared scrubbing does nothing.
        if (!Model.IsScrubbing) return;
        if (ShowFrame(Model.FrameIndex)) Model.MarkReviewed(Model.FrameIndex);
    }

    /// <summary>離したら粗い表示をやめ、今のコマをマスクつきで 1 度だけ正しく作る。</summary>
    private void EndScrub()
    {
        _scrubSettleTimer.Stop();
        if (!Model.IsScrubbing) return;
        Model.IsScrubbing = false;
        // The exact frame is rendered again even if SettleScrub already did so; the cache turns
        // this into a lookup.
        if (ShowFrame(Model.FrameIndex)) Model.MarkReviewed(Model.FrameIndex);
    }

    /// <summary>
    /// コマをマスクつきで表示する。表示できた時だけ true を返し、呼び出し側はそれで
    /// 確認済みにする。失敗した時は再生を止める。
    /// </summary>
    private bool ShowFrame(int index)
    {
        // Without a player, or for an index outside 0..FrameCount-1, nothing is shown and false is
        // returned, so no frame gets marked.
        if (_player == null) return false;
        if (index < 0 || index >= Model.FrameCount) return false;

        // Cached bitmaps already carry their masks, which is why mask changes, grayscale changes
        // and applied templates clear the cache.
        if (_rendered.TryGetValue(index, out var cached))
        {
            Model.PreviewImage = cached;
            return true;
        }
        try
        {
            var frame = _player.GetPixelFrame(index);
            // The source size is recorded on each fresh render. CropLogText and the crop-handle
            // minimum size read it.
            Model.SetSourceSize(frame.Width, frame.Height);
            var maskSet = Model.ToMaskSet(TemplateKey);
            // Masks are applied to the pixel frame before it is converted to a bitmap.
            if (maskSet.HasAny) MaskApplier.Apply(frame, maskSet);
            var bmp = SeriesPlayer.ToBitmap(frame);

            // Example: if each frame costs 1,048,576 bytes (stride 2048, height 512), 48 frames
            // fill the cap exactly, and the 49th insert first empties the cache.
            if (_cachedBytes >= MaxCacheBytes) ClearRendered();
            _rendered[index] = bmp;
            _cachedBytes += (long)frame.Stride * frame.Height;
            Model.PreviewImage = bmp;
            return true;
        }
        catch (Exception ex)
        {
            // Any failure stops playback so the timer does not keep retrying. A missing source
            // file gets its own notice and log line; other errors show the exception message.
            Stop();
            if (Core.Dicom.SourceFileErrors.IsMissingFile(ex))
            {
                Model.Notice = Localization.Loc.S("Preview_SourceMissing");
                LogSink?.Invoke("元のファイルが見つからない [" + LogKey + "]");
            }
            else
            {
                Model.Notice = Localization.Loc.F("Preview_OpenFailed", ex.Message);
            }
            return false;
        }
    }

    private void ClearRendered()
    {
        _rendered.Clear();
        _cachedBytes = 0;
    }

    /// <summary>
    /// 重ねるパネルを、表示している画像の範囲に合わせ、矩形と切り出し枠を置き直す。
    /// </summary>
    public void LayoutOverlay()
    {
        var areaW = ImageArea.ActualWidth;
        var areaH = ImageArea.ActualHeight;
        // Returns before the image area has a size.
        if (areaW <= 0 || areaH <= 0) return;

        var drawnW = areaW;
        var drawnH = areaH;
        var offX = 0.0;
        var offY = 0.0;
        // The image is fitted uniformly and centred. For example, an 800×600 area and a 1024×512
        // source give scale min(0.78125, 1.171875) = 0.78125, a drawn box of 800×400 and a 100 px
        // top offset. Without an image source, the panel fills the whole area.
        if (PreviewImage.Source is { Width: > 0, Height: > 0 } source)
        {
            var scale = Math.Min(areaW / source.Width, areaH / source.Height);
            drawnW = source.Width * scale;
            drawnH = source.Height * scale;
            offX = (areaW - drawnW) / 2;
            offY = (areaH - drawnH) / 2;
        }

        Overlay.Width = drawnW;
        Overlay.Height = drawnH;
        Overlay.Margin = new Thickness(offX, offY, 0, 0);

        // Each rectangle view model converts its normalized coordinates into this box.
        foreach (var vm in Model.Rects)
            vm.Layout(drawnW, drawnH);

        // 切り出し枠も、見えているマスクと同じ箱に合わせる。
        Model.LayoutCrop(drawnW, drawnH);
        LayoutCropVisuals();
    }

    /// <summary>
    /// 切り出し枠の形を変えたら初見に戻す。
    ///
    /// 見た画像と違うものを出力するので、確認を捨てないと出力を見ない確認になる。矩形と
    /// まったく同じ取り扱いにする。
    /// </summary>
    private void OnCropChanged(bool mayExpose)
    {
        // Visuals follow every crop change, but only changes that may expose new output restart
        // the review.
        LayoutCropVisuals();
        if (!mayExpose) return;
        Stop();
        Model.ResetReview();
        if (ShowFrame(Model.FrameIndex)) Model.MarkReviewed(Model.FrameIndex);
        Model.Notice = Localization.Loc.S("Mask_CropReset");
    }

    /// <summary>枠・暗くする範囲の四隅・ハンドル。</summary>
    private void LayoutCropVisuals()
    {
        // Overlay.Width and Height stay NaN until LayoutOverlay first sets them, which is why NaN
        // is checked below.
        var w = Overlay.Width;
        var h = Overlay.Height;

        Rect? rect;
        // A pixel draft from a drag in progress wins over the model's crop. The model stores the
        // crop as fractions of the panel, so X 0.25 on a 400 px panel lands at 100 px.
        if (_cropDraft is { } draft) rect = draft;
        else if (Model.Crop is { } crop && !crop.IsEmpty && w > 0 && h > 0)
            rect = new Rect(crop.X * w, crop.Y * h, crop.Width * w, crop.Height * h);
        else rect = null;

        var visibility = rect == null || double.IsNaN(w) || double.IsNaN(h)
            ? Visibility.Collapsed : Visibility.Visible;
        foreach (var e in new UIElement[]
        {
            CropDimTop, CropDimBottom, CropDimLeft, CropDimRight, CropFrame,
            CropHandleTL, CropHandleTR, CropHandleBL, CropHandleBR,
        })
            e.Visibility = visibility;
        if (rect is not { } r || visibility is not Visibility.Visible) return;

        // Four dim bands surround the frame. Top and bottom span the full width, while left and
        // right cover only the frame's height, so the corners are not darkened twice.
        PlaceOnCanvas(CropDimTop, 0, 0, w, r.Top);
        PlaceOnCanvas(CropDimBottom, 0, r.Bottom, w, h - r.Bottom);
        PlaceOnCanvas(CropDimLeft, 0, r.Top, r.Left, r.Height);
        PlaceOnCanvas(CropDimRight, r.Right, r.Top, w - r.Right, r.Height);
        PlaceOnCanvas(CropFrame, r.Left, r.Top, r.Width, r.Height);

        // ハンドル（16 px）の中心を枠の角に置く。
        const double sz = 16;
        // Subtracting half of the size centres each handle on its corner.
        Canvas.SetLeft(CropHandleTL, r.Left - sz / 2); Canvas.SetTop(CropHandleTL, r.Top - sz / 2);
        Canvas.SetLeft(CropHandleTR, r.Right - sz / 2); Canvas.SetTop(CropHandleTR, r.Top - sz / 2);
        Canvas.SetLeft(CropHandleBL, r.Left - sz / 2); Canvas.SetTop(CropHandleBL, r.Bottom - sz / 2);
        Canvas.SetLeft(CropHandleBR, r.Right - sz / 2); Canvas.SetTop(CropHandleBR, r.Bottom - sz / 2);
    }

    private void OnCropHandleStarted(object sender, DragStartedEventArgs e)
    {
        Stop();
        // Without an existing non-empty crop no draft is made, and the delta and completed
        // handlers then do nothing.
        if (!(Model.Crop is { } crop) || crop.IsEmpty) return;
        // Converts the normalized crop into panel pixels for editing.
        _cropDraft = new Rect(
            crop.X * Overlay.Width, crop.Y * Overlay.Height,
            crop.Width * Overlay.Width, crop.Height * Overlay.Height);
        LogSink?.Invoke("切り出し枠の角をつまんだ [" + LogKey + "]");
    }

    private void OnCropHandleDelta(object sender, DragDeltaEventArgs e)
    {
        if (_cropDraft is not { } d) return;
        var w = Overlay.Width;
        var h = Overlay.Height;
        // 小さすぎる枠にしない。元の大きさが分かれば元の 32 px、分からなければ画面の 8 px。
        var minW = Model.SourceWidth > 0 ? Math.Min(w, FrameCropper.MinimumSize * w / Model.SourceWidth) : 8;
        var minH = Model.SourceHeight > 0 ? Math.Min(h, FrameCropper.MinimumSize * h / Model.SourceHeight) : 8;

        var left = d.Left;
        var top = d.Top;
        var right = d.Right;
        var bottom = d.Bottom;
        // The handle decides which edges move: TL moves the left and top edges, BR moves the right
        // and bottom edges.
        var isLeft = sender == CropHandleTL || sender == CropHandleBL;
        var isTop = sender == CropHandleTL || sender == CropHandleTR;

        // ドラッグの差分ではなく、ポインタの位置から枠を決める。
        var cursor = Mouse.GetPosition(Overlay);
        // Each moving edge is clamped between the panel border and the opposite edge less the
        // minimum. For example, with the right edge at 300 and minW 12, the left edge stays within
        // 0..288.
        if (isLeft) left = Fit(cursor.X, 0, right - minW); else right = Fit(cursor.X, left + minW, w);
        if (isTop) top = Fit(cursor.Y, 0, bottom - minH); else bottom = Fit(cursor.Y, top + minH, h);

        _cropDraft = new Rect(new Point(left, top), new Point(right, bottom));
        LayoutCropVisuals();

        // If the range is inverted, for instance when the opposite edge is closer to the border
        // than the minimum, lo is returned.
        static double Fit(double v, double lo, double hi) =>
            hi < lo ? lo : Math.Max(lo, Math.Min(v, hi));
    }

    private void OnCropHandleCompleted(object sender, DragCompletedEventArgs e)
    {
        if (_cropDraft is not { } d) return;
        // The draft is cleared before the model is updated, so the redraw at the end shows
        // whatever crop the model holds afterwards.
        _cropDraft = null;
        var w = Overlay.Width;
        var h = Overlay.Height;
        if (w > 0 && h > 0)
        {
            // Pixel corners are divided by the panel size to get fractions, passed as left, top,
            // right, bottom.
            Model.TrySetCrop(MaskRect.FromCorners(
                d.Left / w, d.Top / h, d.Right / w, d.Bottom / h));
            LogSink?.Invoke("切り出し枠の大きさを変えた [" + LogKey + "]" + CropLogText);
        }
        LayoutCropVisuals();
    }

    /// <summary>
    /// 要素を Canvas 上の位置と大きさに置く。負の大きさは 0 にする。
    /// </summary>
    private static void PlaceOnCanvas(FrameworkElement e, double left, double top, double w, double h)
    {
        Canvas.SetLeft(e, left);
        Canvas.SetTop(e, top);
        e.Width = Math.Max(0, w);
        e.Height = Math.Max(0, h);
    }

    private void OnDragBegin(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(Overlay);
        _dragging = true;
        // Capturing the mouse keeps move and button-up events coming to the panel for the whole
        // drag.
        Overlay.CaptureMouse();
        if (Model.IsDrawingCrop)
        {
            // In crop mode, the drag starts a zero-size pixel draft instead of showing the mask
            // rubber band.
            DragRect.Visibility = Visibility.Collapsed;
            _cropDraft = new Rect(_dragStart, _dragStart);
            LogSink?.Invoke("切り出し枠のドラッグを始めた [" + LogKey + "]");
            return;
        }
        DragRect.Visibility = Visibility.Visible;
        DragRect.Width = 0;
        DragRect.Height = 0;
        Canvas.SetLeft(DragRect, _dragStart.X);
        Canvas.SetTop(DragRect, _dragStart.Y);
    }

    private void OnDragMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        var p = e.GetPosition(Overlay);
        if (Model.IsDrawingCrop)
        {
            // Both corners are clamped to the panel so the crop draft cannot leave the image. Rect
            // orders the two points itself.
            _cropDraft = new Rect(ClampToOverlay(_dragStart), ClampToOverlay(p));
            LayoutCropVisuals();
            return;
        }
        // The mask rubber band is not clamped. Its top-left takes the smaller coordinate on each
        // axis, so dragging up or to the left also works.
        var left = Math.Min(_dragStart.X, p.X);
        var top = Math.Min(_dragStart.Y, p.Y);
        Canvas.SetLeft(DragRect, left);
        Canvas.SetTop(DragRect, top);
        DragRect.Width = Math.Abs(p.X - _dragStart.X);
        DragRect.Height = Math.Abs(p.Y - _dragStart.Y);
    }

    private void OnDragEnd(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        var end = e.GetPosition(Overlay);
        // Ends capture and hides the band before the drag is judged. _dragStart keeps its value,
        // because CancelDrag does not reset it.
        CancelDrag();

        var w = Overlay.Width;
        var h = Overlay.Height;
        if (w <= 0 || h <= 0) return;

        // 押しただけ・小さすぎるドラッグは捨てる。切り出し枠を置くつもりだった時は、
        // その旨を知らせる。
        if (Math.Abs(end.X - _dragStart.X) < 4 || Math.Abs(end.Y - _dragStart.Y) < 4)
        {
            if (Model.IsDrawingCrop)
            {
                Model.Notice = Localization.Loc.S("Mask_CropDrawing");
                LogSink?.Invoke("切り出し枠を置かなかった [" + LogKey + "] ドラッグが短すぎた");
            }
            return;
        }

        // パネルの大きさで割って正規化矩形にする。
        var rect = MaskRect.FromCorners(_dragStart.X / w, _dragStart.Y / h, end.X / w, end.Y / h);
        if (Model.IsDrawingCrop)
        {
            // TrySetCrop may refuse the rectangle. Crop mode is left only when the crop is
            // accepted, so the user can draw again after a refusal.
            if (Model.TrySetCrop(rect))
            {
                Model.IsDrawingCrop = false;
                LogSink?.Invoke("切り出し枠を置いた [" + LogKey + "]" + CropLogText);
            }
            else
            {
                // 小さすぎた。矩形としては置かない。
                LogSink?.Invoke("切り出し枠を置かなかった [" + LogKey + "] 小さすぎた");
            }
            LayoutCropVisuals();
            return;
        }
        // The new mask rectangle is laid out at once for the current panel size.
        Model.AddRect(rect).Layout(w, h);
    }

    private void CancelDrag()
    {
        // Returns early when no drag is active, so callers can invoke it at any time.
        if (!_dragging) return;
        _dragging = false;
        Overlay.ReleaseMouseCapture();
        DragRect.Visibility = Visibility.Collapsed;
        if (_cropDraft != null)
        {
            _cropDraft = null;
            LayoutCropVisuals();
        }
    }

    /// <summary>ポインタが重ねたパネルの外に出ても、パネルの中に留める。</summary>
    private Point ClampToOverlay(Point p)
    {
        var w = Overlay.Width;
        var h = Overlay.Height;
        // Before the first layout the panel size is NaN, and the point is returned unchanged.
        if (double.IsNaN(w) || double.IsNaN(h)) return p;
        return new Point(Math.Max(0, Math.Min(p.X, w)), Math.Max(0, Math.Min(p.Y, h)));
    }

    private void OnDeleteRect(object sender, RoutedEventArgs e)
    {
        // The rectangle comes from the button's Tag; any other sender or Tag is ignored.
        if (sender is not Button b || b.Tag is not MaskRectVm vm) return;
        Model.Rects.Remove(vm);
        LayoutOverlay();
    }

    /// <summary>確認の再生の倍率（1／2／4）。</summary>
    public int ReviewSpeedMultiplier => ReviewSpeedCombo.SelectedIndex switch
    {
        1 => 2,
        2 => 4,
        _ => 1,
    };

    /// <summary>今の再生の間隔。</summary>
    public TimeSpan PlaybackInterval => _timer.Interval;

    /// <summary>
    /// Null until Attach. Every rendering path checks it.
    /// </summary>
    private SeriesPlayer? _player;
    /// <summary>
    /// Optional store from Attach. While it is null, applying and deleting named templates return
    /// false.
    /// </summary>
    private MaskTemplateStore? _templates;
    /// <summary>
    /// Rendered bitmaps keyed by frame index, with masks already burned in.
    /// </summary>
    private readonly Dictionary<int, BitmapSource> _rendered = new();
    /// <summary>
    /// Running total compared against MaxCacheBytes. It is reset together with the dictionary.
    /// </summary>
    private long _cachedBytes;
    private Point _dragStart;
    private bool _dragging;
    /// <summary>
    /// Grid size used to key generic-file templates. Both are 0 when the file is not generic.
    /// </summary>
    private int _columns;
    private int _rows;
    /// <summary>
    /// Crop being edited, in panel pixels rather than fractions. It is null whenever no crop drag
    /// is active.
    /// </summary>
    private Rect? _cropDraft;

    /// <summary>再生の間隔を、元の速さと倍率に合わせる。</summary>
    private void ApplyReviewSpeed()
    {
        // Called again from Attach, because the player's frame rate is not known at construction.
        _timer.Interval = ReviewInterval(_player?.SourceFps ?? 0, ReviewSpeedMultiplier);
    }

    /// <summary>
    /// 確認の再生の間隔。元が 15 fps より遅ければ 15 fps を基準にし、倍率をかける。下限は 10 ms。
    /// </summary>
    public static TimeSpan ReviewInterval(double sourceFps, int multiplier)
    {
        // Example: a source of 0 or NaN fps at 2× gives 30 fps, or 33.3 ms. A 60 fps source at 4×
        // gives 240 fps, or 4.2 ms, which is raised to the 10 ms floor. Multipliers below 1 count
        // as 1.
        var baseFps = double.IsFinite(sourceFps) && sourceFps > 15 ? sourceFps : 15.0;
        var fps = baseFps * Math.Max(1, multiplier);
        return TimeSpan.FromMilliseconds(Math.Max(10, 1000.0 / fps));
    }

    private void Toggle()
    {
        if (_timer.IsEnabled) Stop(); else Play();
    }

    private void Play()
    {
        _timer.Start();
        UpdatePlayButton();
    }

    private void Stop()
    {
        _timer.Stop();
        UpdatePlayButton();
    }

    private void UpdatePlayButton()
    {
        // The button text and tooltip always follow the timer's real state.
        var playing = _timer.IsEnabled;
        PlayButton.Content = playing ? "❚❚" : "▶";
        PlayButton.ToolTip = Localization.Loc.S(playing ? "Preview_Pause" : "Preview_Play");
    }

    private void Step(int delta)
    {
        // Does nothing when there are no frames. Steps stay inside the review range and wrap: with
        // a range of 10..20, forward from 20 gives 10 and back from 10 gives 20.
        if (Model.FrameCount <= 0) return;
        var first = Model.RangeFirst;
        var last = Model.RangeLast;
        var next = Model.FrameIndex + delta;
        if (next > last) next = first;
        if (next < first) next = last;
        Model.FrameIndex = next;
    }

    private void SaveTemplate()
    {
        var savedNotice = Model.HasTemplateSizeText
            ? Localization.Loc.F("Mask_TemplateSavedSized", TemplateSizeText)
            : Localization.Loc.S("Mask_TemplateSaved");
        if (_templates == null)
        {
            Model.Notice = savedNotice;
            return;
        }
        // Generic files are saved under a chosen name instead of the device key.
        if (Model.IsGenericTemplate)
        {
            SaveGenericTemplate();
            return;
        }
        if (string.IsNullOrEmpty(TemplateKey))
        {
            Model.Notice = Localization.Loc.S("Mask_TemplateNoDevice");
            LogSink?.Invoke($"テンプレートに保存できない [" + LogKey + "] 装置を識別できない");
            return;
        }
        try
        {
            // The whole mask set, including the crop, is stored under the device key. If text
            // rectangles exist, an extra notice line is added below.
            _templates.Save(TemplateKey, Model.ToMaskSet(TemplateKey));
            Model.Notice = Model.HasCrop
                ? savedNotice + "\n" + Localization.Loc.S("Mask_TemplateCropSaved")
                : savedNotice;
            if (Model.TextRectCount > 0)
                Model.Notice += "\n" + Localization.Loc.S("Mask_TemplateTextNotSaved");
            LogSink?.Invoke(
                $"テンプレートに保存 [{LogKey}] 矩形 {Model.Rects.Count} 個 / {Model.FillMode}" +
                $"{(Model.HasCrop ? " / 切り出し枠あり" : "")}" +
                $"{(Model.HasTemplateSizeText ? " / " + TemplateSizeText : "")}");
        }
        catch (Exception ex)
        {
            // The notice carries the exception message, while the log records only the exception
            // type.
            Model.Notice = Localization.Loc.F("Mask_TemplateSaveFailed", ex.Message);
            LogSink?.Invoke(
                $"テンプレートに保存できなかった [{LogKey}] {ex.GetType().Name}");
        }
    }

    /// <summary>コンボの中身を保存済みの名前つきテンプレートに合わせ直す。</summary>
    private void RefreshGenericTemplateNames(string? select)
    {
        // With no store the list is empty. The selection falls back to the applied name, and the
        // count feeds TemplateLogText.
        var names = _templates?.ListGenericNames(_columns, _rows) ?? Array.Empty<string>();
        Model.SetGenericTemplateNames(names, select ?? Model.AppliedTemplateName);
        GenericTemplateCount = names.Count;
    }

    /// <summary>いまの状態を、名前をつけて保存する（汎用ファイルの見本のとき）。</summary>
    private void SaveGenericTemplate()
    {
        // Saving is refused when there are neither rectangles nor a crop.
        if (Model.Rects.Count == 0 && !Model.HasCrop)
        {
            Model.Notice = Localization.Loc.S("Mask_GenericTemplateNothing");
            LogSink?.Invoke($"名前つきテンプレートに保存しなかった（矩形も切り出し枠も無い）" +
                            $" [{LogKey}]");
            return;
        }

        // 名前を尋ね、今ある名前と重なれば上書きとして扱う。
        var names = _templates?.ListGenericNames(_columns, _rows) ?? Array.Empty<string>();
        var prompt = new TemplateNameViewModel(
            Model.AppliedTemplateName, TemplateSizeText,
            Model.Rects.Count, Model.HasCrop, names);
        // A replacement prompt is used when one is set, otherwise the modal name window. A null
        // result means cancel, and nothing is saved.
        var name = (NamePrompt ?? ShowNameWindow)(prompt);
        if (name == null) return;

        if (_templates == null)
        {
            Model.AppliedTemplateName = name;
            Model.Notice = Localization.Loc.F(
                "Mask_GenericTemplateSaved", name, TemplateSizeText);
            return;
        }
        // Whether the name was listed before saving decides between the overwrite wording and the
        // new-template wording.
        var overwrite = names.Contains(name);
        try
        {
            _templates.SaveGeneric(name, _columns, _rows, Model.ToMaskSet(TemplateKey));
            Model.AppliedTemplateName = name;
            RefreshGenericTemplateNames(name);
            Model.Notice = Localization.Loc.F(
                overwrite ? "Mask_GenericTemplateOverwritten" : "Mask_GenericTemplateSaved",
                name, TemplateSizeText);
            if (Model.TextRectCount > 0)
                Model.Notice += "\n" + Localization.Loc.S("Mask_TemplateTextNotSaved");
            LogSink?.Invoke(
                $"名前つきテンプレートに保存 [{LogKey}] 矩形 {Model.Rects.Count} 個 / {Model.FillMode}" +
                $"{(Model.HasCrop ? " / 切り出し枠あり" : "")} / {TemplateSizeText}" +
                (overwrite ? " / 上書き" : " / 新規"));
        }
        catch (Exception ex)
        {
            Model.Notice = Localization.Loc.F("Mask_TemplateSaveFailed", ex.Message);
            LogSink?.Invoke(
                $"名前つきテンプレートに保存できなかった [{LogKey}] {ex.GetType().Name}");
        }
    }

    /// <summary>選んだ名前つきテンプレートを削除する。</summary>
    public bool DeleteGenericTemplate(string? name)
    {
        if (!Model.IsGenericTemplate) return false;
        if (string.IsNullOrEmpty(name) || _templates == null) return false;

        var text = Localization.Loc.F("Mask_DeleteGenericTemplateConfirm", name, TemplateSizeText);
        var confirm = ConfirmDelete ?? ShowDeleteConfirm;
        // On cancel, false is returned before anything is changed.
        if (!confirm(text)) return false;

        var deleted = _templates.DeleteGeneric(name, _columns, _rows);
        // Cleared before the refresh so the deleted name is not selected again.
        if (Model.AppliedTemplateName == name) Model.AppliedTemplateName = null;
        RefreshGenericTemplateNames(null);
        // A false result from the store means the template was already gone, which gets the
        // missing notice.
        Model.Notice = deleted
            ? Localization.Loc.F("Mask_GenericTemplateDeleted", name)
            : Localization.Loc.F("Mask_GenericTemplateMissing", name);
        LogSink?.Invoke(
            deleted
                ? $"名前つきテンプレートを削除 [{LogKey}] / {TemplateSizeText}"
                : $"名前つきテンプレートを削除できなかった（見つからない） [{LogKey}] / {TemplateSizeText}");
        return deleted;
    }

    /// <summary>削除してよいかを尋ねる。</summary>
    private bool ShowDeleteConfirm(string text)
    {
        // Cancel is the default result, so pressing Enter does not delete.
        return MessageBox.Show(this, text,
            Localization.Loc.S("Mask_DeleteGenericTemplateCaption"),
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK;
    }

    private string? ShowNameWindow(TemplateNameViewModel prompt)
    {
        // 持ち主はこの窓にする。
        var win = new TemplateNameWindow(prompt) { Owner = this };
        // ShowDialog returns a nullable bool, and only true yields the entered name.
        return win.ShowDialog() == true ? win.Result : null;
    }

    /// <summary>選んだ名前つきテンプレートを当てる。</summary>
    public bool ApplyGenericTemplate(string? name)
    {
        if (!Model.IsGenericTemplate) return false;
        if (string.IsNullOrEmpty(name) || _templates == null) return false;

        var masks = _templates.LoadGeneric(name, _columns, _rows);
        if (masks == null)
        {
            // A name that no longer loads triggers a refresh, so it drops out of the list.
            RefreshGenericTemplateNames(null);
            Model.Notice = Localization.Loc.F("Mask_GenericTemplateMissing", name);
            return false;
        }

        Stop();
        // 矩形と切り出し枠をまとめて入れ替える前に、枠を描く操作を終える。
        Model.IsDrawingCrop = false;
        Model.LoadFrom(masks);
        Model.AppliedTemplateName = name;
        LayoutCropVisuals();
        // The cache is cleared after the masks are replaced, because the cached bitmaps still
        // carry the old masks.
        ClearRendered();
        Model.ResetReview();
        if (ShowFrame(Model.FrameIndex)) Model.MarkReviewed(Model.FrameIndex);
        Model.Notice = Localization.Loc.F(
            masks.HasCrop ? "Mask_GenericTemplateAppliedCrop" : "Mask_GenericTemplateApplied", name);

        LogSink?.Invoke(
            $"名前つきテンプレートを当てた [{LogKey}] 矩形 {masks.Rects.Count} 個" +
            $"{(masks.HasCrop ? " / 切り出し枠あり" : "")} / {TemplateSizeText}");
        return true;
    }

    private void Proceed()
    {
        // Does nothing until the model allows proceeding.
        if (!Model.CanProceed) return;
        Stop();

        Accepted = true;
        // Setting DialogResult throws InvalidOperationException when the window was not opened
        // with ShowDialog. In that case the window is just closed, and callers read Accepted.
        try { DialogResult = true; }
        catch (InvalidOperationException) { Close(); }
    }

    /// <summary>先頭から count コマを確認済みにする。</summary>
    internal void MarkReviewedForShot(int count)
    {
        // Marks indices 0..count-1 directly, without regard to RangeFirst. A count of zero or less
        // marks nothing.
        for (var i = 0; i < count; i++) Model.MarkReviewed(i);
    }
}
