/*
 * Shows a modal WPF color picker built entirely in code, along with an HSV-to-RGB helper that also
 * paints its spectrum. Pick takes the current color as a packed ARGB int and returns the chosen
 * color as an opaque ARGB int, or null when the dialog closes without confirming. The hex text box
 * holds the working color. Swatches, spectrum clicks and the brightness slider write into it
 * through choose, and setState brings hue, saturation and the slider in line with a chosen color.
 * The updating flag stops these handlers from triggering one another.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VeltaTra
{
    internal static class StudioColorPicker
    {
        /// <summary>
        /// Hue is in degrees and saturation and value are 0–1. The code computes chroma c, the
        /// secondary component x and the offset m, then places them by 60° sector. For example,
        /// Hsv(120, 1, 1) gives c = 1, x = 0 and m = 0, takes the under-180 branch and returns (0,
        /// 255, 0). Hues of 300 or more fall into the last branch.
        /// </summary>
        internal static Color Hsv(double hue, double saturation, double value)
        {
            var c = value * saturation;
            var x = c * (1 - Math.Abs((hue / 60d) % 2 - 1));
            var m = value - c;
            double r = 0, g = 0, b = 0;
            if (hue < 60) { r = c; g = x; }
            else if (hue < 120) { r = x; g = c; }
            else if (hue < 180) { g = c; b = x; }
            else if (hue < 240) { g = x; b = c; }
            else if (hue < 300) { r = x; b = c; } else { r = c; b = x; }
            return Color.FromRgb((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
        }

        internal static int? Pick(
            Window owner,
            int current,
            string title,
            Action eyedropper,
            string qaSnapshot = null)
        {
            int? result = null;
            var dialog = new Window { Title = title, Owner = owner, Width = 470, Height = 630, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
            ModernUi.Apply(dialog);
            var panel = new StackPanel { Margin = new Thickness(22) };
            dialog.Content = new ScrollViewer { Content = panel, Background = ModernUi.Brush("#F4F6FA"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            panel.Children.Add(ModernUi.Text(title, 21, "#17243C"));
            panel.Children.Add(ModernUi.Text("Escolha na paleta, no espectro ou copie uma cor da arte.", 12, "#69788E"));

            // Alpha in the incoming value is ignored; the result is always made opaque.
            var currentColor = System.Drawing.Color.FromArgb(current);
            double hue = currentColor.GetHue();
            var max = Math.Max(currentColor.R, Math.Max(currentColor.G, currentColor.B)) / 255d;
            var min = Math.Min(currentColor.R, Math.Min(currentColor.G, currentColor.B)) / 255d;
            // HSV saturation is (max−min)/max; black is given 0 to avoid dividing by zero.
            var saturation = max == 0 ? 0 : (max - min) / max;
            // Set while code changes the text box or slider, so their change handlers don't
            // recompute and overwrite the color.
            var updating = false;
            var brightness = new Slider { Minimum = 0, Maximum = 100, Value = max * 100, Margin = new Thickness(0, 5, 0, 8) };
            var code = new TextBox { Text = string.Format("#{0:X2}{1:X2}{2:X2}", currentColor.R, currentColor.G, currentColor.B) };
            var preview = new Border { Height = 28, CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 4, 0, 4), Background = ModernUi.Brush(code.Text) };
            // Updates only the hex text and the preview; the stored hue and saturation are left as
            // they are.
            Action<Color> choose = color =>
            {
                updating = true;
                code.Text = string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
                preview.Background = ModernUi.Brush(code.Text);
                updating = false;
            };
            // Derives hue, saturation and brightness from a picked color, and moves the slider
            // under the updating flag so its ValueChanged handler doesn't rebuild a color from
            // those rounded values.
            Action<Color> setState = color =>
            {
                var rgb = System.Drawing.Color.FromArgb(color.R, color.G, color.B);
                var pickedMax = Math.Max(rgb.R, Math.Max(rgb.G, rgb.B)) / 255d;
                var pickedMin = Math.Min(rgb.R, Math.Min(rgb.G, rgb.B)) / 255d;
                hue = rgb.GetHue(); saturation = pickedMax == 0 ? 0 : (pickedMax - pickedMin) / pickedMax;
                updating = true; brightness.Value = pickedMax * 100; updating = false;
            };

            var palette = new WrapPanel { Margin = new Thickness(0, 12, 0, 10) };
            panel.Children.Add(palette);
            foreach (var hex in new[] {
                "#FFFFFF", "#000000", "#17243C", "#69788E", "#FFAAAA", "#FFD4B8", "#FFF0A6", "#C9F2B1", "#B2EFE7", "#B3DBFF",
                "#D9C2FF", "#FFC6E5", "#E84545", "#F17638", "#FFAA00", "#F7DE00", "#24A869", "#00B4A8", "#00A9C7", "#2364E8",
                "#744FE3", "#B448D7", "#EF609B", "#784A36"
            })
            {
                // Each swatch syncs the HSV state first and then shows the exact hex it stands
                // for.
                var swatch = ModernUi.Button("", () => { var chosen = (Color)ColorConverter.ConvertFromString(hex); setState(chosen); choose(chosen); }, false);
                swatch.Background = ModernUi.Brush(hex); swatch.Width = 29; swatch.Height = 29; swatch.Padding = new Thickness(0); swatch.ToolTip = hex;
                palette.Children.Add(swatch);
            }

            // Builds the spectrum bitmap with hue 0–359 across x and saturation rising from 0 at
            // the top to 1 at the bottom, at full value. Bytes are written as B, G, R, A to match
            // Bgra32.
            const int spectrumWidth = 360, spectrumHeight = 130;
            var pixels = new byte[spectrumWidth * spectrumHeight * 4];
            for (var y = 0; y < spectrumHeight; y++)
                for (var x = 0; x < spectrumWidth; x++)
                {
                    var c = Hsv(x * 359d / (spectrumWidth - 1), y / (double)(spectrumHeight - 1), 1);
                    var i = (y * spectrumWidth + x) * 4; pixels[i] = c.B; pixels[i + 1] = c.G; pixels[i + 2] = c.R; pixels[i + 3] = 255;
                }
            var source = System.Windows.Media.Imaging.BitmapSource.Create(spectrumWidth, spectrumHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, spectrumWidth * 4);
            source.Freeze();
            var spectrum = new Image { Source = source, Height = spectrumHeight, Stretch = System.Windows.Media.Stretch.Fill, Cursor = System.Windows.Input.Cursors.Cross };
            panel.Children.Add(spectrum); spectrum.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
            {
                // Maps the click through the rendered size, because Stretch.Fill may scale the
                // image, and clamps both values. Raising brightness to at least 35 fires the
                // slider's handler, which chooses the same color before the explicit call does.
                var point = e.GetPosition(spectrum); hue = Math.Max(0, Math.Min(359, point.X * 359 / spectrum.ActualWidth)); saturation = Math.Max(0, Math.Min(1, point.Y / spectrum.ActualHeight));
                brightness.Value = Math.Max(35, brightness.Value); choose(Hsv(hue, saturation, brightness.Value / 100d));
            };
            // Rebuilds the color from the stored hue and saturation whenever the user moves the
            // slider.
            brightness.ValueChanged += delegate { if (!updating) choose(Hsv(hue, saturation, brightness.Value / 100d)); };
            panel.Children.Add(ModernUi.Text("Luminosidade", 12, "#69788E"));
            panel.Children.Add(brightness);
            panel.Children.Add(preview);
            panel.Children.Add(code);
            // Typed text takes effect only once ColorConverter can parse it; until then,
            // incomplete input is ignored.
            code.TextChanged += delegate
            {
                if (updating) return;
                try
                {
                    var c = (Color)ColorConverter.ConvertFromString(code.Text.Trim());
                    preview.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(c.R, c.G, c.B));
                    setState(c);
                }
                catch { }
            };
            var pickFromArt = false;
            // The eyedropper only sets a flag and closes the dialog; the callback itself runs
            // after ShowDialog returns.
            if (eyedropper != null) panel.Children.Add(ModernUi.Button("Conta-gotas · escolher na arte", () => { pickFromArt = true; dialog.DialogResult = false; }, false));
            panel.Children.Add(ModernUi.Button("Usar esta cor", () =>
            {
                try
                {
                    var c = (Color)ColorConverter.ConvertFromString(code.Text.Trim());
                    // Forces full opacity whatever the parsed text contained.
                    result = System.Drawing.Color.FromArgb(255, c.R, c.G, c.B).ToArgb();
                    dialog.DialogResult = true;
                }
                catch { MessageBox.Show(dialog, "Informe uma cor como #FFAA00."); }
            }, true));
            if (qaSnapshot != null)
            {
                dialog.Loaded += delegate
                {
                    // At ApplicationIdle priority the window has finished layout, so the snapshot
                    // is taken and the dialog closes, making Pick return null.
                    dialog.Dispatcher.BeginInvoke((Action)delegate { ModernUi.Snapshot(dialog, qaSnapshot); dialog.DialogResult = false; }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                };
            }
            dialog.ShowDialog();
            // Runs after the dialog has closed; Pick still returns null in this case.
            if (pickFromArt) eyedropper();
            return result;
        }
    }
}
