namespace Cine.Core.Imaging;

/// <summary>表示窓（中心, 幅）。生の値をこの範囲で 256 階調に割り当てる。</summary>
public readonly record struct GrayscaleWindow(double Center, double Width);
