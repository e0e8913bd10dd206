namespace Cine.App.Views;

/// <summary>マスク画面を開いたとき、装置テンプレートをどう扱ったか（記録に出す）。</summary>
public enum MaskTemplateLookup
{
    /// <summary>この装置・この画像サイズのテンプレートは無かった。</summary>
    NotFound,
    /// <summary>装置テンプレートを当てた。</summary>
    Applied,
    /// <summary>汎用ファイルなので自動では当てない（名前つきテンプレートから選ぶ）。</summary>
    GenericChoose,
    /// <summary>テンプレートはあったが、矩形も切り出し枠も無かった。</summary>
    Empty,
    /// <summary>装置を識別できないので探していない。</summary>
    NoDevice,
    /// <summary>前回確認したマスクを引き継いだので探していない。</summary>
    SkippedByReview,
}
