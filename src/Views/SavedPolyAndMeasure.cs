using Avalonia;
using Avalonia.Media;

namespace PdfApp.Views;

/// <summary>
/// 保存済みの折れ線注釈です。
/// </summary>
/// <param name="Page">ページ番号。</param>
/// <param name="Points">各点。</param>
/// <param name="Closed">折れ線を閉じるかどうか。</param>
/// <param name="WidthPoints">太さ (ポイント)。</param>
/// <param name="Color">色。</param>
internal sealed record SavedPoly(int Page, Point[] Points, bool Closed, double WidthPoints, Color Color) : SavedAnnotation(Page);

/// <summary>
/// 保存済みの測定注釈です。
/// </summary>
/// <param name="Page">ページ番号。</param>
/// <param name="Points">座標。</param>
/// <param name="Kind">測定の種類。</param>
/// <param name="Text">表示する値。</param>
/// <param name="LabelArea">ラベルの場所。</param>
/// <param name="WidthPoints">描画の太さ。</param>
/// <param name="Color">色。</param>
/// <param name="Scale">測定の縮尺。</param>
internal sealed record SavedMeasure(
    int Page,
    Point[] Points,
    MeasureKind Kind,
    string Text,
    Rect LabelArea,
    double WidthPoints,
    Color Color,
    MeasureScale Scale) : SavedAnnotation(Page);
