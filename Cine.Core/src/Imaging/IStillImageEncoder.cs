namespace Cine.Core.Imaging;

/// <summary>静止画の形式。</summary>
public enum StillImageFormat
{
    Png,
    Jpeg
}

/// <summary>1 コマを 1 つの静止画ファイルに保存する係。</summary>
public interface IStillImageEncoder
{
    /// <summary>ログに出す名前。</summary>
    string Name { get; }

    /// <summary><paramref name="frame"/> を <paramref name="path"/> に書く。<paramref name="jpegQuality"/> は JPEG のときだけ使う。</summary>
    void Save(PixelFrame frame, string path, StillImageFormat format, int jpegQuality);
}
