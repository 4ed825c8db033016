using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.Filters;
using PdfSharp.Pdf.IO;

namespace PdfApp.Views;

public sealed partial class PdfDocumentView : UserControl, IDisposable
{
   /// <summary>One entry of the comments panel and the annotation it belongs to.</summary>
   private sealed record CommentEntry(
      int Page, double Top, string Kind, string Text, string Author,
      PageAnnotation Annotation);

   /// <summary>Raw render before the current brightness and contrast are applied.</summary>
   private readonly record struct RawPage(int Width, int Height, byte[] Pixels);

   /// <summary>One widget while its text edit is open: the typed text, and where the widget goes
   /// if it was dragged in the same gesture (PDF space, zero when it was only retyped).</summary>
   private sealed class ContentEditBuilder {
      public ContentAction Action;
      public int Page;
      public ContentItem Item;
      public Vector Shift;
      public Rect Target;
      public string Text = string.Empty;
      public ContentEdit Build() {
         return new ContentEdit {
            Action = Action, Page = Page, Index = Item.Index, Members = Item.Members,
            Kind = Item.Kind, Expected = Item.Box, Shift = Shift, Target = Target, Text = Text,
         };
      }
   }

   /// <summary>One form field as drawn: the value it opens with, the value on screen, and every
   /// place it appears.</summary>
   private sealed class FieldState {
      /// <summary>Whether its value differs from the one it opened with.</summary>
      public bool Changed => !FormField.Same(Value, Original);

      /// <summary>Whether its edit is already in the file.</summary>
      public bool InFile;
      public string[] Value = Array.Empty<string>();
      public string[] Original = Array.Empty<string>();
      public readonly List<FieldControl> Controls = new();
      public required FormField Field;
   }

   /// <summary>One drawn appearance of a field.</summary>
   private sealed class FieldControl {
      public bool Focused;
      public Size Size = new(100, 20);

      /// <summary>Text fields only, the on-screen border and fill.</summary>
      public Color? Border, Background;

      /// <summary>Repaints the control, set once when the controls are built.</summary>
      public Action Refresh = () => { };
      public required FieldState State;

      /// <summary>A button's on state.</summary>
      public required string OnState;

      /// <summary>The box's own appearance.</summary>
      public FieldWidget Widget;

      public bool HasAppearance;

      /// <summary>The control shown for it.</summary>
      public Control Visual;
   }

   /// <summary>One field on a page: the widget it shows, its box, and the frame it is edited by.</summary>
   private sealed class FieldAnnotation : PageAnnotation
   {
      public required FieldControl Control;
      public Rect Area;
      public FieldState State => Control.State;
      public FormField Spec => Control.State.Field;
      public override bool HasColor => false;
      public override Rect Bounds => Area;
      public override void Move(Vector delta) => Area = Area.Translate(delta);

      public override void UpdateVisual() {
         Place(Area);
         Control.Size = Area.Size;
         Label.Text = Spec.Name;
         Control.Refresh();
      }

      public readonly Rectangle Frame = new() {
         Stroke = DesignBrush, StrokeThickness = 0.8,
         StrokeDashArray = new AvaloniaList<double> { 3, 2 }, IsHitTestVisible = false,
      };

      public readonly TextBlock Label = new() {
         FontSize = 6, Foreground = DesignBrush, IsHitTestVisible = false,
      };

      public readonly Canvas LabelHolder = new() { IsHitTestVisible = false };
   }

   /// <summary>One attachment panel entry and where it sits.</summary>
   private sealed record AttachmentEntry(string Name, int Page, long Size,
      FileAnnotation Annotation, int FileIndex);

   /// <summary>Extracted text of one page and the box of each character.</summary>
   private sealed record TextPage(string Text, Rect[] Boxes)
   {
      /// <summary>The text with line breaks turned into spaces, for searching.</summary>
      public string Search { get; } = Text.Replace('\r', ' ').Replace('\n', ' ');
   }


   private sealed partial class GridLines : Control
   {
      private readonly Func<double> _widthPoints;

      public GridLines(Func<double> widthPoints) {
         _widthPoints = widthPoints;
         IsHitTestVisible = false;
      }

      protected override Size ArrangeOverride(Size finalSize) {
         InvalidateVisual();
         return base.ArrangeOverride(finalSize);
      }

     public override void Render(DrawingContext context) {
         double width = Bounds.Width, height = Bounds.Height;
         double pointsWidth = _widthPoints();
         if (width <= 0 || pointsWidth <= 0)
         {
            return;
         }

         double spacing = GridStepPoints * width / pointsWidth;
         if (spacing < 3)
         {
            return;
         }

         int index = 0;
         for (double x = 0; x <= width; x += spacing, index++)
         {
            context.DrawLine(index % 5 == 0 ? Major : Minor, new Point(Math.Round(x) + 0.5, 0),
               new Point(Math.Round(x) + 0.5, height));
         }

         index = 0;
         for (double y = 0; y <= height; y += spacing, index++)
         {
            context.DrawLine(index % 5 == 0 ? Major : Minor, new Point(0, Math.Round(y) + 0.5),
               new Point(width, Math.Round(y) + 0.5));
         }
      }
   }
   private sealed record FileLink(PdfLink Link, Border Visual);

   /// <summary>A live link and where to send it.</summary>
   private sealed class LinkAnnotation : PageAnnotation
   {
      public Rect Area;
      public string Uri;
      public int TargetPage = -1;
      public bool HasTarget => Uri != null || TargetPage >= 0;
      public override Rect Bounds => Area;
      public override void Move(Vector delta) => Area = Area.Translate(delta);
      public override void UpdateVisual() => Place(Area);
   }

   /// <summary>An on-screen redaction box.</summary>
   private sealed class RedactAnnotation : PageAnnotation
   {
      public Rect Area;
      public override bool HasColor => false;
      public override Rect Bounds => Area;
      public override void Move(Vector delta) => Area = Area.Translate(delta);
      public override void UpdateVisual() => Place(Area);
      public override void ApplyStyle() {
         var border = (Border)Visual;
         border.BorderBrush = Solid(RedactColor);
         border.BorderThickness = new Thickness(1.2);
         border.Background = Translucent(RedactColor, 60);
      }
   }
}
