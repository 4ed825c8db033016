using Avalonia;
using Avalonia.Media;

namespace PdfApp.Views;

/// <summary>
/// 保存済みのキャレット注釈。
/// </summary>
/// <param name="Page">ページ。</param>
/// <param name="Area">領域。</param>
/// <param name="Text">文字の補足。</param>
/// <param name="Color">色情報。</param>
internal sealed record SavedCaret(int Page, Rect Area, string Text, Color Color) : SavedAnnotation(Page);

/// <summary>
/// 保存済みの添付ファイル注釈。
/// </summary>
/// <param name="Page">番号。</param>
/// <param name="Area">領域。</param>
/// <param name="Name">名前。</param>
/// <param name="Data">バイトデータ。</param>
internal sealed record SavedFile(int Page, Rect Area, string Name, byte[] Data) : SavedAnnotation(Page);

/// <summary>
/// 保存済画像。
/// </summary>
/// <param name="Page">ページ。</param>
/// <param name="Area">領域。</param>
/// <param name="Image">データ。</param>
/// <param name="Text">テキスト。</param>
/// <param name="Label">補足。</param>
internal sealed record SavedImage(int Page, Rect Area, RasterImage Image, string Text, string? Label = null) : SavedAnnotation(Page);
