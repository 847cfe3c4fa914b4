// The sizes the Android views would ask for, worked out from their text alone (no fonts, no drawing):
// a character is about half the font size wide, a line 1.2 font sizes high.
using System;
using System.Linq;

namespace Xamarin.Forms.Platform.Android
{
    static class NativeSizes
    {
        public static SizeRequest Measure(VisualElement view, double widthConstraint, double heightConstraint)
        {
            double width = double.IsInfinity(widthConstraint) ? 360 : widthConstraint;
            double height = double.IsInfinity(heightConstraint) ? 640 : heightConstraint;
            switch (view)
            {
                case Label label:
                    return Text(LabelText(label), label.FontSize, widthConstraint, label.Padding, label.LineBreakMode != LineBreakMode.NoWrap, label.MaxLines);
                case Button button:
                    {
                        var text = Text(button.Text, button.FontSize, widthConstraint, new Thickness(16, 12), false, 1);
                        return new SizeRequest(new Size(Math.Max(text.Request.Width, 88), Math.Max(text.Request.Height, 48)), new Size(48, 48));
                    }
                case Entry entry:
                    return Field(string.IsNullOrEmpty(entry.Text) ? entry.Placeholder : entry.Text, entry.FontSize, widthConstraint);
                case Editor editor:
                    {
                        var text = Text(string.IsNullOrEmpty(editor.Text) ? editor.Placeholder : editor.Text, editor.FontSize, widthConstraint, new Thickness(4, 12), true, -1);
                        return new SizeRequest(new Size(Math.Max(text.Request.Width, 100), Math.Max(text.Request.Height, 45)));
                    }
                case Picker picker:
                    return Field(picker.SelectedItem == null ? picker.Title : picker.ItemsSource != null ? picker.ItemDisplayBinding != null ? picker.Items.ElementAtOrDefault(picker.SelectedIndex) : picker.SelectedItem.ToString() : picker.SelectedItem.ToString(), picker.FontSize, widthConstraint);
                case DatePicker date:
                    return Field(date.Date.ToString(date.Format), date.FontSize, widthConstraint);
                case Switch _:
                    return new SizeRequest(new Size(52, 32));
                case CheckBox _:
                    return new SizeRequest(new Size(32, 32));
                case Slider _:
                    return new SizeRequest(new Size(Math.Min(width, 360), 32), new Size(40, 32));
                case ProgressBar _:
                    return new SizeRequest(new Size(Math.Min(width, 360), 4), new Size(40, 4));
                case ActivityIndicator _:
                    return new SizeRequest(new Size(48, 48));
                case Image image:
                    // An image with a source always asks for 40 by 40 here, whatever it holds,
                    // while an Android image view measures to the size of its loaded picture.
                    return image.Source == null || image.Source.IsEmpty ? new SizeRequest(new Size(0, 0)) : new SizeRequest(new Size(40, 40), new Size(0, 0));
                case ListView _:
                case ItemsView _:
                case WebView _:
                    return new SizeRequest(new Size(width, height), new Size(40, 40));
                default:
                    return new SizeRequest(new Size(40, 40));
            }
        }

        public static string LabelText(Label label) =>
            label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;

        static SizeRequest Field(string text, double fontSize, double widthConstraint, double minWidth = 100)
        {
            var size = Text(text, fontSize, widthConstraint, new Thickness(4, 12), false, 1);
            return new SizeRequest(new Size(Math.Max(size.Request.Width, minWidth), Math.Max(size.Request.Height, 45)), new Size(40, 45));
        }

        static SizeRequest Text(string text, double fontSize, double widthConstraint, Thickness padding, bool wrap, int maxLines)
        {
            text = text ?? "";
            if (fontSize <= 0) fontSize = 14;
            // Widths come from the character count alone, so a 10-character label at font size 14
            // asks for 10 × 7 = 70 plus padding. Android's text view measures the shaped glyphs of
            // the real font, so its widths differ for proportional text.
            double charWidth = fontSize * 0.5, lineHeight = fontSize * 1.2;
            double available = double.IsInfinity(widthConstraint) ? double.PositiveInfinity : Math.Max(0, widthConstraint - padding.HorizontalThickness);
            double widest = 0;
            int lines = 0;
            foreach (var paragraph in text.Split('\n'))
            {
                double length = paragraph.Length * charWidth;
                int count = 1;
                if (wrap && length > available && available > charWidth)
                {
                    count = (int)Math.Ceiling(length / available);
                    length = available;
                }
                else if (length > available)
                {
                    length = available;
                }
                widest = Math.Max(widest, length);
                lines += count;
            }
            if (text.Length == 0) lines = 1;
            if (maxLines > 0) lines = Math.Min(lines, maxLines);
            var request = new Size(Math.Ceiling(widest + padding.HorizontalThickness), Math.Ceiling(lines * lineHeight + padding.VerticalThickness));
            return new SizeRequest(request, new Size(Math.Min(request.Width, charWidth + padding.HorizontalThickness), request.Height));
        }
    }
}
