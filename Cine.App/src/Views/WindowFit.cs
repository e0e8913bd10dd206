using System.Windows;

namespace Cine.App.Views;

/// <summary>
/// 窓を画面の作業領域（タスクバーを除いた範囲）に収める。小さい画面でも下のボタンが隠れないように。
/// </summary>
public static class WindowFit
{
    /// <summary>窓の大きさの上限を作業領域にし、はみ出したら内側へ戻す。</summary>
    public static void Attach(Window window)
    {
        window.SourceInitialized += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            window.MaxWidth = Math.Min(window.MaxWidth, area.Width);
            window.MaxHeight = Math.Min(window.MaxHeight, area.Height);
        };
        window.Loaded += (_, _) => MoveInside(window);
        window.SizeChanged += (_, _) => MoveInside(window);
    }

    /// <summary>求める高さを作業領域の高さまでに抑える。</summary>
    public static double CapHeight(Window window, double height) =>
        Math.Min(height, Math.Min(window.MaxHeight, SystemParameters.WorkArea.Height));

    private static void MoveInside(Window window)
    {
        // WorkArea is the primary screen's. A window whose centre lies off it sits on another
        // screen (or off screen, as the screenshot runner places it) and keeps its place; only
        // the size cap applies to it.
        var area = SystemParameters.WorkArea;
        if (window.WindowState != WindowState.Normal
            || double.IsNaN(window.Left) || double.IsNaN(window.Top)
            || !area.Contains(window.Left + window.ActualWidth / 2, window.Top + window.ActualHeight / 2)) return;
        // The right and bottom edges are pulled in first, then the left and top win, so a window
        // larger than the area keeps its title bar and left edge on screen.
        if (window.Left + window.ActualWidth > area.Right) window.Left = area.Right - window.ActualWidth;
        if (window.Top + window.ActualHeight > area.Bottom) window.Top = area.Bottom - window.ActualHeight;
        if (window.Left < area.Left) window.Left = area.Left;
        if (window.Top < area.Top) window.Top = area.Top;
    }
}
