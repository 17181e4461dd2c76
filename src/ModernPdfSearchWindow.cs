/*
 * A WPF dialog that lists the PDF files under a store's themes folder, filters them as the user
 * types, shows a thumbnail of the selected file and returns the chosen paths. On load the file
 * list is read on a background task and Filter builds the grid rows from it. Typing restarts a 180
 * ms debounce timer whose tick runs Filter. Each selection change runs Preview, which renders off
 * the UI thread and uses the shared _version counter to drop results from superseded requests.
 * Confirm copies the selected paths into SelectedFiles and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace VeltaTra
{
    internal sealed class ModernPdfSearchWindow : Window
    {
        private readonly StoreConfig _store;
        private readonly TextBox _search = new TextBox();
        private readonly DataGrid _results = new DataGrid();
        private readonly Image _preview = new Image { Stretch = System.Windows.Media.Stretch.Uniform };
        private readonly TextBlock _status = ModernUi.Text("Carregando arquivos da loja…", 12, "#69788E");
        /// <summary>
        /// Each keystroke stops and restarts this timer, so Filter runs only once typing has paused
        /// for 180 ms.
        /// </summary>
        private readonly DispatcherTimer _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        private List<string> _files = new List<string>();
        /// <summary>
        /// Each Preview call and the Closed handler increment this, so a render whose captured
        /// value no longer matches is discarded.
        /// </summary>
        private int _version;
        /// <summary>
        /// A one-entry cache: reselecting the last rendered path reuses its bitmap instead of
        /// rendering again.
        /// </summary>
        private string _lastPreviewPath;
        private BitmapSource _lastPreview;
        /// <summary>
        /// Stays empty unless Confirm finds at least one selected row, in which case it holds those
        /// rows' full paths.
        /// </summary>
        internal List<string> SelectedFiles = new List<string>();

        internal ModernPdfSearchWindow(StoreConfig store)
        {
            _store = store;
            Title = "Pesquisar PDFs • " + store.Name;
            Width = 1050; Height = 730; MinWidth = 720; MinHeight = 520;
            ModernUi.Apply(this);
            var grid = new Grid { Margin = new Thickness(22), Background = ModernUi.Brush("#F4F6FA") };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition()); grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Content = grid;
            var header = new StackPanel(); header.Children.Add(ModernUi.Text("PDFs de " + store.Name, 24, "#17243C"));
            header.Children.Add(ModernUi.Text("Pesquise pelo tema ou modelo. Selecione vários arquivos com Ctrl ou Shift.", 13, "#69788E"));
            grid.Children.Add(header);
            _search.Margin = new Thickness(0, 16, 0, 16); _search.ToolTip = "Ex.: Frozen, Maleta, Milk";
            Grid.SetRow(_search, 1); grid.Children.Add(_search);
            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) }); body.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetRow(body, 2); grid.Children.Add(body);
            _results.AutoGenerateColumns = false; _results.SelectionMode = DataGridSelectionMode.Extended;
            _results.Columns.Add(new DataGridTextColumn { Header = "Arquivo", Binding = new System.Windows.Data.Binding("Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _results.Columns.Add(new DataGridTextColumn { Header = "Pasta", Binding = new System.Windows.Data.Binding("Folder"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            body.Children.Add(_results);
            var previewCard = ModernUi.Card(_preview, 16);
            previewCard.Margin = new Thickness(16, 0, 0, 0);
            Grid.SetColumn(previewCard, 1); body.Children.Add(previewCard);
            var footer = new DockPanel { Margin = new Thickness(0, 16, 0, 0) }; Grid.SetRow(footer, 3); grid.Children.Add(footer);
            var add = ModernUi.Button("Adicionar selecionados", Confirm, true);
            DockPanel.SetDock(add, Dock.Right); footer.Children.Add(add); footer.Children.Add(_status);
            _search.TextChanged += delegate { _debounce.Stop(); _debounce.Start(); };
            // Stopping inside the tick makes the timer fire once per burst of typing rather than
            // repeating.
            _debounce.Tick += delegate { _debounce.Stop(); Filter(); };
            _results.SelectionChanged += async delegate { await Preview(); };
            _results.MouseDoubleClick += delegate { Confirm(); };
            Loaded += async delegate
            {
                try
                {
                    // Listing runs on the thread pool to keep the window responsive; if it fails,
                    // the exception message replaces the status text and the grid stays empty.
                    _files = await Task.Run<List<string>>(() => SkuAutoMatcher.GetPdfFiles(_store.ThemesFolder));
                    Filter(); _search.Focus();
                }
                catch (Exception ex) { _status.Text = ex.Message; }
            };
            // Incrementing the version makes any preview still rendering discard its result rather
            // than write to the closed window.
            Closed += delegate { _debounce.Stop(); _version++; };
        }

        internal sealed class PdfSearchRow
        {
            public string Path { get; set; }
            public string Name { get; set; }
            public string Folder { get; set; }
        }
        private void Filter()
        {
            PdfSearchRow selected = _results.SelectedItem as PdfSearchRow;
            string selectedPath = selected == null ? null : selected.Path;
            // Blank or whitespace-only text shows every file unfiltered.
            IEnumerable<string> matches = string.IsNullOrWhiteSpace(_search.Text) ? _files :
                SkuAutoMatcher.SearchPdfFiles(_files, _search.Text);
            var rows = matches.Select(p => new PdfSearchRow
            {
                Path = p, Name = System.IO.Path.GetFileName(p),
                Folder = System.IO.Path.GetDirectoryName(p).Replace(_store.ThemesFolder, "")
                    .TrimStart(System.IO.Path.DirectorySeparatorChar)
            }).ToArray();
            _results.ItemsSource = rows;
            // Selection is restored by path; if the old file is no longer among the rows,
            // FirstOrDefault yields null and the selection is cleared.
            if (selectedPath != null) _results.SelectedItem = rows.FirstOrDefault(row => row.Path == selectedPath);
            _status.Text = _results.Items.Count + " PDFs encontrados";
        }
        private async Task Preview()
        {
            int version = ++_version;
            PdfSearchRow selected = _results.SelectedItem as PdfSearchRow;
            // The old image is cleared first so a stale thumbnail never sits beside a new
            // selection.
            _preview.Source = null;
            if (selected == null) return;
            if (_lastPreviewPath == selected.Path && _lastPreview != null) { _preview.Source = _lastPreview; return; }
            try
            {
                BitmapSource image = await Task.Run<BitmapSource>(() => ModernUi.PdfWork<BitmapSource>(delegate
                {
                    // Checked again on the worker so rendering is skipped if a newer selection
                    // arrived before this work began.
                    if (version != _version) return null;
                    using (var bitmap = PdfPrintService.RenderThumbnail(selected.Path, 700, 700))
                        return ModernUi.Bitmap(bitmap);
                }));
                // After the await, an older render must not overwrite the preview of a newer
                // selection.
                if (version != _version) return;
                _preview.Source = image;
                _lastPreviewPath = selected.Path;
                _lastPreview = image;
            }
            catch (Exception ex) { if (version == _version) _status.Text = "Prévia indisponível: " + ex.Message; }
        }
        private void Confirm()
        {
            SelectedFiles = _results.SelectedItems.Cast<PdfSearchRow>().Select(row => row.Path).ToList();
            // With nothing selected, the dialog stays open and only the status text changes.
            if (SelectedFiles.Count == 0) { _status.Text = "Selecione pelo menos um PDF."; return; }
            DialogResult = true;
        }
        /// <summary>
        /// Self-test that drives the same listing, filtering and preview steps with the fixed query
        /// Bob and throws if no rows or no thumbnail result.
        /// </summary>
        internal async Task QaPreview()
        {
            _files = await Task.Run<List<string>>(() => SkuAutoMatcher.GetPdfFiles(_store.ThemesFolder));
            _search.Text = "Bob";
            // Setting Text started the debounce timer; stopping it keeps a second Filter from
            // running after the direct call.
            _debounce.Stop();
            Filter();
            _results.SelectedIndex = 0;
            await Preview();
            if (_results.Items.Count == 0 || _preview.Source == null) throw new System.IO.InvalidDataException("A pesquisa de PDFs ou a prévia não carregou.");
        }
    }
}
