using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VeltaTra
{
    /// <summary>
    /// Shared look and helpers of the WPF windows. It holds no WPF-typed static field, because the
    /// WinForms code calls PdfWork where WPF may not exist.
    /// </summary>
    internal static class ModernUi
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// Window-level look only; the content is usually not set yet, so the tree is not walked.
        /// </summary>
        internal static void Apply(Window window)
        {
            window.Background = Brush("#F4F6FA");
            window.Foreground = Brush("#17243C");
            window.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            window.FontSize = 13;
            window.UseLayoutRounding = true;
        }

        internal static System.Windows.Media.Brush Brush(string hex)
        {
            var brush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        internal static TextBlock Text(string text, double size, string hex)
        {
            return new TextBlock { Text = text, FontSize = size, Foreground = Brush(hex), TextWrapping = TextWrapping.Wrap, FontWeight = size >= 18 ? FontWeights.SemiBold : FontWeights.Normal };
        }

        /// <summary>
        /// Exceptions from the action are shown as a warning instead of ending the program.
        /// </summary>
        internal static System.Windows.Controls.Button Button(string text, Action action, bool primary)
        {
            var button = new System.Windows.Controls.Button { Content = text, Padding = new Thickness(12, 5, 12, 5), Cursor = System.Windows.Input.Cursors.Hand,
                Background = Brush(primary ? "#2364E8" : "#FFFFFF"), Foreground = Brush(primary ? "#FFFFFF" : "#17243C"), BorderBrush = Brush(primary ? "#1A4FBF" : "#D8E0EA") };
            button.Click += delegate {
                try { action(); }
                catch (Exception ex) { MessageBox.Show(Window.GetWindow(button), ex.Message, "LotePrint", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            return button;
        }

        internal static Border Card(UIElement content, double padding)
        {
            return new Border { Background = Brush("#FFFFFF"), BorderBrush = Brush("#DDE3EC"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(padding), Child = content };
        }

        /// <summary>
        /// Runs PDFium work on the caller's thread under one process-wide lock. The lock is
        /// reentrant, so work may nest.
        /// </summary>
        internal static T PdfWork<T>(Func<T> work) { lock (Gate) return work(); }

        /// <summary>Frozen copy, so the GDI bitmap can be disposed at once and used by any thread.</summary>
        internal static BitmapSource Bitmap(System.Drawing.Bitmap bitmap)
        {
            var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                var result = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Pbgra32, null, data.Scan0, data.Stride * bitmap.Height, data.Stride);
                result.Freeze();
                return result;
            }
            finally { bitmap.UnlockBits(data); }
        }

        internal static int? PickColor(Window owner, int currentArgb, string title, Action eyedropper)
        {
            return StudioColorPicker.Pick(owner, currentArgb, title, eyedropper);
        }

        /// <summary>
        /// Saves the element as PNG over its own background, or white. An element that was never
        /// shown is laid out at its Width and Height first.
        /// </summary>
        internal static void Snapshot(FrameworkElement element, string pngPath)
        {
            element.UpdateLayout();
            if (element.ActualWidth == 0) { element.Measure(new System.Windows.Size(element.Width, element.Height)); element.Arrange(new Rect(0, 0, element.Width, element.Height)); element.UpdateLayout(); }
            var dpi = VisualTreeHelper.GetDpi(element);
            int width = (int)Math.Ceiling(element.ActualWidth * dpi.DpiScaleX), height = (int)Math.Ceiling(element.ActualHeight * dpi.DpiScaleY);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                var window = element as Window;
                context.DrawRectangle(window != null && window.Background != null ? window.Background : Brushes.White, null, new Rect(0, 0, element.ActualWidth, element.ActualHeight));
                context.DrawRectangle(new VisualBrush(element), null, new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            }
            var bitmap = new RenderTargetBitmap(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pngPath)));
            using (var file = File.Create(pngPath)) encoder.Save(file);
        }
    }
}
