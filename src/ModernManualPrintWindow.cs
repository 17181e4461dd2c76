/*
 * Builds a WPF window for manual PDF printing: the user queues PDFs as rows with a page count, a
 * copy count and a target printer, then sends the pending rows one at a time and records each
 * successful send in the print history. Rows come from a store search dialog or a file picker,
 * their page counts are read on a background task, and each new row gets the printer with the
 * fewest pending sheets. All actions share the row collection, the set of printers detected as
 * ready and a busy flag; SetBusy locks the controls during async work, and Totals refreshes the
 * footer and the print button after every change. A row whose status is "Enviado" is frozen: it is
 * left out of selection-based actions, totals, redistribution, editing and later print runs.
 * DetectPrinters runs on Loaded, so until it finishes the ready set is empty and printer choice
 * falls back to every configured printer.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace VeltaTra
{
    internal
    sealed class ModernManualPrintWindow : Window
    {
        /// <summary>
        /// One queue row with change notification. The grid binds to it, and the window watches its
        /// PropertyChanged to recompute totals. Sheets is derived from Pages and Copies and is
        /// never stored.
        /// </summary>
        internal sealed class ManualRow : INotifyPropertyChanged
        {
            /// <summary>
            /// Defaults: a new row asks for one copy, has no printer and shows the "Pronto" status.
            /// </summary>
            private int _copies = 1;
            private string _printer = "";
            private string _status = "Pronto";

            public string Path { get; set; }
            public string Name { get { return System.IO.Path.GetFileName(Path); } }
            public int Pages { get; set; }
            public int Copies
            {
                get { return _copies; }
                set
                {
                    // An invalid count throws instead of being stored. The Copies column binds
                    // with ValidatesOnExceptions, so a typed 0 or 10001 becomes a cell validation
                    // error, and PrintAll then refuses to send while it is present.
                    if (value < 1 || value > 10000)
                        throw new ArgumentOutOfRangeException("Copies", "Informe de 1 a 10.000 cópias.");
                    _copies = value;
                    Notify("Copies");
                    // Sheets has no setter of its own, so the Folhas column and the totals depend
                    // on this extra notification to refresh.
                    Notify("Sheets");
                }
            }
            /// <summary>
            /// For example, 3 pages times 500 copies gives 1500 sheets; checked makes an
            /// overflowing product throw an OverflowException instead of wrapping to a negative
            /// total.
            /// </summary>
            public int Sheets { get { return checked(Pages * Copies); } }
            public string Printer
            {
                get { return _printer; }
                // Null becomes an empty string, so printer comparisons in NextPrinter and the
                // grouping in PrintAll see "" and never null.
                set { _printer = value ?? ""; Notify("Printer"); }
            }
            public string Status
            {
                get { return _status; }
                set { _status = value; Notify("Status"); }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void Notify(string property)
            {
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
        /// <summary>
        /// Source of the configured printers and stores; read only in the constructor and in
        /// SearchStore.
        /// </summary>
        private readonly AppConfig _config;
        private readonly PrintHistoryService _history;
        private readonly ObservableCollection<ManualRow> _items = new ObservableCollection<ManualRow>();
        /// <summary>
        /// Configured printer names, non-blank and deduplicated ignoring case. They feed every
        /// printer combo box, the distribution logic and the split dialog.
        /// </summary>
        private readonly List<string> _printers;
        /// <summary>
        /// Subset of the configured printers that detection reported as ready. Lookups ignore case.
        /// It stays empty if detection fails or finds none, and callers then treat all configured
        /// printers as usable.
        /// </summary>
        private readonly HashSet<string> _ready = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly DataGrid _grid = new DataGrid();
        private readonly ComboBox _store = new ComboBox();
        private readonly ComboBox _category = new ComboBox();
        private readonly ComboBox _reason = new ComboBox();
        private readonly WrapPanel _actions = new WrapPanel();
        private readonly WrapPanel _classification = new WrapPanel();
        private readonly TextBlock _total = ModernUi.Text("Nenhum PDF adicionado", 20, "#17243C");
        private readonly TextBlock _status = ModernUi.Text("Preparando as impressoras…", 12, "#69788E");
        private readonly Button _print;
        /// <summary>
        /// True while PDFs are being read or sent. It blocks re-entry, grid edits and closing the
        /// window.
        /// </summary>
        private bool _busy;

        internal ModernManualPrintWindow(AppConfig config, string store, PrintHistoryService history)
        {
            _config = config;
            _history = history;
            // Deduplication ignoring case stops a printer from being listed twice when the
            // configuration repeats a name in another letter case.
            _printers = config.SelectedPrinters.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Title = "LotePrint • Impressão avulsa";
            Width = 1200; Height = 810; MinWidth = 740; MinHeight = 550;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ModernUi.Apply(this);
            Grid root = new Grid { Margin = new Thickness(24), Background=ModernUi.Brush("#F4F6FA") };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Content = root;

            DockPanel head = new DockPanel { Margin = new Thickness(0, 0, 0, 20) };
            // The print button is not part of the action panel, so SetBusy does not disable it
            // directly; Totals sets its IsEnabled from the busy flag.
            _print = ModernUi.Button("Imprimir fila", async delegate { await PrintAll(); }, true);
            DockPanel.SetDock(_print, Dock.Right); head.Children.Add(_print);
            StackPanel titles = new StackPanel();
            titles.Children.Add(ModernUi.Text("Impressão avulsa", 27, "#17243C"));
            titles.Children.Add(ModernUi.Text("Pesquise seus PDFs e escolha as cópias e a impressora de cada arquivo.", 13, "#69788E"));
            head.Children.Add(titles); root.Children.Add(head);

            AddAction("Pesquisar PDFs da loja", SearchStore, true);
            AddAction("Adicionar PDF externo", AddExternal, false);
            AddAction("Alterar cópias", ChangeCopies, false);
            AddAction("Duplicar linha", Duplicate, false);
            AddAction("Remover", Remove, false);
            AddAction("Distribuir automaticamente", AutoDistribute, false);
            AddAction("Dividir entre impressoras", Split, false);
            AddAction("Preferências", Preferences, false);
            _actions.Margin = new Thickness(0, 0, 0, 12);
            Grid.SetRow(_actions, 1); root.Children.Add(_actions);

            _grid.IsReadOnly = false; _grid.AutoGenerateColumns = false; _grid.CanUserAddRows = false;
            _grid.SelectionMode = DataGridSelectionMode.Extended; _grid.SelectionUnit = DataGridSelectionUnit.FullRow;
            _grid.ItemsSource = _items; _grid.Margin = new Thickness(0,0,0,16);
            // Only Copies is editable (TwoWay). The name, page count, sheets and status columns
            // bind one-way.
            TextColumn("Arquivo PDF", "Name", 3, true); TextColumn("Páginas", "Pages", .6, true); TextColumn("Cópias", "Copies", .7, false); TextColumn("Folhas", "Sheets", .7, true);
            DataGridTemplateColumn printerColumn = new DataGridTemplateColumn { Header="Impressora", Width=new DataGridLength(2,DataGridLengthUnitType.Star) };
            FrameworkElementFactory printerInput = new FrameworkElementFactory(typeof(ComboBox));
            printerInput.Name = "PrinterInput";
            // Every cell's combo box uses the same printer list, and picking an item writes
            // straight back to the row's Printer.
            printerInput.SetValue(ComboBox.ItemsSourceProperty, _printers);
            printerInput.SetValue(MarginProperty, new Thickness(4, 2, 4, 2));
            printerInput.SetBinding(Selector.SelectedItemProperty, new Binding("Printer") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            DataTemplate printerTemplate = new DataTemplate { VisualTree = printerInput };
            DataTrigger sentPrinterEditor = new DataTrigger { Binding = new Binding("Status"), Value = "Enviado" };
            // Once a row is sent, its printer combo box is disabled, so its recorded printer
            // cannot change.
            sentPrinterEditor.Setters.Add(new Setter(IsEnabledProperty, false, "PrinterInput"));
            printerTemplate.Triggers.Add(sentPrinterEditor);
            printerColumn.CellTemplate = printerTemplate;
            printerColumn.MinWidth = 140;
            _grid.Columns.Add(printerColumn);
            TextColumn("Situação", "Status", 1.2, true);
            Style rowStyle = new Style(typeof(DataGridRow));
            // The row background shows the send state: green for sent, red for failed and blue
            // while sending. Other statuses keep the default background.
            foreach (string status in new[] { "Enviado", "Enviando…", "Falhou" }) { DataTrigger tr = new DataTrigger { Binding = new Binding("Status"), Value = status }; tr.Setters.Add(new Setter(Control.BackgroundProperty, ModernUi.Brush(status=="Enviado"?"#ECF9F1":status=="Falhou"?"#FFF0EF":"#EAF1FF"))); rowStyle.Triggers.Add(tr); }
            _grid.RowStyle = rowStyle;
            // Edits are refused during async work and on sent rows, which keeps the copies of
            // those rows unchanged.
            _grid.BeginningEdit += delegate(object sender, DataGridBeginningEditEventArgs e) { if (_busy || ((ManualRow)e.Row.Item).Status == "Enviado") e.Cancel = true; };
            Grid.SetRow(_grid, 2); root.Children.Add(ModernUi.Card(_grid, 12));
            // The card wrapping the grid is the last child added, and this places it in the middle
            // star-sized row.
            Grid.SetRow(root.Children[root.Children.Count - 1], 2);

            StackPanel footer = new StackPanel { Margin=new Thickness(0,16,0,0) };
            Grid.SetRow(footer, 3); root.Children.Add(footer);
            _store.ItemsSource = config.Stores.Select(s=>s.Name).ToArray(); _store.SelectedItem = store;
            // If the given store name is not in the list, the first store is selected, so a store
            // is chosen whenever any exist.
            if (_store.SelectedIndex<0 && _store.Items.Count>0) _store.SelectedIndex=0;
            _category.ItemsSource=new[]{"Desperdício","Produção normal"}; _category.SelectedIndex=0;
            _reason.ItemsSource=new[]{"Folha atolada","Impressão ruim ou incompleta","Papel amassado","Corte incorreto","Cor incorreta","Mancha ou falha de tinta","Folha impressa em branco","Configuração de impressão incorreta","Arquivo ou arte incorreta","Reposição de pedido","Teste de impressão","Outro motivo"};
            _reason.SelectedIndex=0;
            Classification("Loja",_store,200); Classification("Classificação",_category,165); Classification("Motivo",_reason,280);
            footer.Children.Add(_classification); footer.Children.Add(_total);
            _status.Margin=new Thickness(0,6,0,0); footer.Children.Add(_status);
            // A reason applies only to the first category, "Desperdício"; for production, PrintAll
            // records a fixed reason instead.
            _category.SelectionChanged += delegate { _reason.IsEnabled=_category.SelectedIndex==0; };
            _store.SelectionChanged += delegate { Totals(); };
            // Adding or removing rows updates the totals here; copy edits reach Totals through the
            // per-row PropertyChanged handlers attached when each row is created.
            _items.CollectionChanged += delegate { Totals(); };
            Loaded += async delegate { await DetectPrinters(); };
            // Closing is cancelled while busy, so a running load or send cannot be abandoned
            // halfway.
            Closing += delegate(object sender, CancelEventArgs e) { if (_busy) { e.Cancel=true; _status.Text="Aguarde a operação terminar antes de fechar."; } };
            Totals();
        }
        private void TextColumn(string title, string property, double width, bool readOnly)
        {
            // Values are pushed on LostFocus, so a copies edit reaches the row, and its range
            // check runs, when the cell is left or committed.
            _grid.Columns.Add(new DataGridTextColumn { Header=title, MinWidth=title=="Arquivo PDF"?200:title=="Situação"?100:70, IsReadOnly=readOnly, Binding=new Binding(property){Mode=readOnly?BindingMode.OneWay:BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.LostFocus,ValidatesOnExceptions=true}, Width=new DataGridLength(width,DataGridLengthUnitType.Star) });
        }
        private void Classification(string title, ComboBox input, double width)
        {
            StackPanel p=new StackPanel{Margin=new Thickness(0,0,14,8),Width=width}; p.Children.Add(ModernUi.Text(title,11,"#69788E")); p.Children.Add(input); _classification.Children.Add(p);
        }
        private void AddAction(string title, Action action, bool primary)
        {
            Button b=ModernUi.Button(title,action,primary); b.Margin=new Thickness(0,0,8,8); _actions.Children.Add(b);
        }
        /// <summary>
        /// Sent rows are filtered out, so ChangeCopies, Duplicate and Split never act on them, even
        /// when they are highlighted.
        /// </summary>
        private ManualRow[] Selected { get { return _grid.SelectedItems.Cast<ManualRow>().Where(r => r.Status != "Enviado").ToArray(); } }
        private void SetBusy(bool busy)
        {
            // Totals is called here so the print button's enabled state follows the new busy
            // value.
            _busy=busy; _actions.IsEnabled=!busy; _classification.IsEnabled=!busy; _grid.IsEnabled=!busy; Totals();
        }
        private void Totals()
        {
            // The count covers all rows, but sheets count only unsent ones. For example, one sent
            // row of 10 sheets plus pending rows of 20 and 30 shows "3 PDFs • 50 folhas
            // pendentes".
            int sheets=_items.Where(r => r.Status != "Enviado").Sum(r => r.Sheets);
            _total.Text=_items.Count==0?"Nenhum PDF adicionado":string.Format("{0} {1} • {2:N0} folhas pendentes", _items.Count, _items.Count==1?"PDF":"PDFs", sheets);
            // Printing is possible only when not busy, with a store selected and at least one
            // unsent row.
            _print.IsEnabled=!_busy && _store.SelectedItem!=null && _items.Any(r => r.Status != "Enviado");
        }
        private async Task DetectPrinters()
        {
            try
            {
                // The printer query runs off the UI thread. The continuation returns to the
                // window's thread, so _ready and the status text are updated there.
                List<PrinterInfo> detected = await Task.Run(() => PrinterService.GetInstalledPrinters());
                // Only configured printers reported ready are recorded; unconfigured printers are
                // ignored even when ready.
                foreach(PrinterInfo info in detected) if(info.IsReady && _printers.Contains(info.Name, StringComparer.OrdinalIgnoreCase)) _ready.Add(info.Name);
                // The message depends on whether any printers are configured, not on how many are
                // ready.
                _status.Text=_printers.Count==0?"Configure as impressoras de produção na central antes de imprimir.":"Edite as cópias na tabela. Você pode escolher uma impressora por linha.";
            }
            catch(Exception ex){ _status.Text="Não foi possível consultar impressoras: "+ex.Message; }
        }
        private string NextPrinter()
        {
            // Chooses among ready configured printers, or all configured ones if none is known to
            // be ready. It picks the one with the fewest pending sheets already assigned, and the
            // stable OrderBy keeps configuration order on ties. For example, A with 40 pending
            // sheets and B with 10 gives B. With no printers it returns "".
            IEnumerable<string> source = _ready.Count > 0 ? _printers.Where(p => _ready.Contains(p)) : _printers;
            return source.OrderBy(p => _items.Where(r => r.Printer == p && r.Status != "Enviado").Sum(r => r.Sheets)).FirstOrDefault() ?? "";
        }
        /// <summary>
        /// async void because it is wired to a button Action.
        /// </summary>
        private async void AddExternal()
        {
            OpenFileDialog d=new OpenFileDialog{Filter="PDF (*.pdf)|*.pdf",Multiselect=true};
            if(d.ShowDialog(this)==true) await AddPaths(d.FileNames);
        }
        private async void SearchStore()
        {
            StoreConfig st=_config.Stores.FirstOrDefault(s=>s.Name==Convert.ToString(_store.SelectedItem));
            // Searching requires a store whose themes folder exists on disk; otherwise only a
            // message is shown.
            if(st==null || !Directory.Exists(st.ThemesFolder)) { MessageBox.Show(this,"Configure a pasta de temas da loja selecionada."); return; }
            ModernPdfSearchWindow d=new ModernPdfSearchWindow(st);
            d.Owner=this;
            if(d.ShowDialog()==true) await AddPaths(d.SelectedFiles);
        }

        private async Task AddPaths(IEnumerable<string> paths)
        {
            // Guards against a second load starting while another load or a send is running.
            if(_busy) return;
            SetBusy(true);
            _status.Text="Lendo os PDFs em segundo plano…";
            try
            {
                List<string> failures = new List<string>();
                // Drops paths repeated in the input and paths already queued, ignoring case.
                // Skipped duplicates are not reported as failures. Duplicate can still create
                // repeated rows on purpose.
                string[] unique = paths.Distinct(StringComparer.OrdinalIgnoreCase).Where(p => !_items.Any(r => r.Path.Equals(p, StringComparison.OrdinalIgnoreCase))).ToArray();
                // Page counting runs on a background thread, and each unreadable file is collected
                // as a failure instead of stopping the batch. The failures list is read only after
                // the await, once the worker has finished.
                List<ManualRow> newRows = await Task.Run(() => ModernUi.PdfWork<List<ManualRow>>(delegate()
                {
                    List<ManualRow> rows = new List<ManualRow>();
                    foreach(string path in unique)
                    {
                        try { rows.Add(new ManualRow { Path = path, Pages = PdfPrintService.GetPageCount(path) }); }
                        catch(Exception ex) { failures.Add(Path.GetFileName(path) + ": " + ex.Message); }
                    }
                    return rows;
                }));
                // Printers are assigned one row at a time on the UI thread, after the previous row
                // has been added, so later rows in the same batch see the earlier ones' load and
                // spread across printers.
                foreach(ManualRow row in newRows) { row.Printer = NextPrinter(); row.PropertyChanged += delegate { Totals(); }; _items.Add(row); }
                _status.Text=newRows.Count+" PDFs adicionados. Clique duas vezes em Cópias para ajustar a quantidade.";
                if(failures.Count>0) MessageBox.Show(this,string.Join("\n",failures.ToArray()),"PDFs não adicionados");
            }
            finally{ SetBusy(false); }
        }
        /// <summary>
        /// Modal prompt that returns null if the dialog is closed without a valid confirmation. The
        /// 1 to 10000 check matches the Copies setter, so the returned value can be assigned
        /// without throwing.
        /// </summary>
        private int? AskCopies(int current,string title)
        {
            Window dialog=new Window{Title=title,Owner=this,Width=410,Height=220,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner};
            ModernUi.Apply(dialog);
            StackPanel p=new StackPanel{Margin=new Thickness(24)}; dialog.Content=p;
            p.Children.Add(ModernUi.Text(title,18,"#17243C"));
            TextBox input=new TextBox{Text=current.ToString(),Margin=new Thickness(0,14,0,12)}; p.Children.Add(input);
            int? result=null;
            p.Children.Add(ModernUi.Button("Confirmar",delegate{ int n; if(!int.TryParse(input.Text,out n) || n<1 || n>10000){MessageBox.Show(dialog,"Informe de 1 a 10.000 cópias."); return;} result=n; dialog.DialogResult=true; },true));
            dialog.ShowDialog(); return result;
        }
        private void ChangeCopies()
        {
            ManualRow[] selected=Selected; if(selected.Length==0){_status.Text="Selecione os PDFs para alterar as cópias.";return;}
            // The prompt starts from the first selected row's count, and the confirmed value is
            // applied to every selected unsent row.
            int? copies=AskCopies(selected[0].Copies,"Quantidade de cópias"); if(copies.HasValue) foreach(ManualRow row in selected) row.Copies=copies.Value;
        }

        private void Duplicate()
        {
            foreach(ManualRow row in Selected)
            {
                // The copy keeps file, pages, copies and printer but starts with the default
                // "Pronto" status, so duplicating a failed row gives a fresh pending row.
                ManualRow copy=new ManualRow { Path=row.Path, Pages=row.Pages, Copies=row.Copies, Printer=row.Printer };
                copy.PropertyChanged += delegate { Totals(); };
                _items.Add(copy);
            }
        }

        private void Remove()
        {
            // Unlike Selected, this uses every selected row, so sent rows can also be removed.
            foreach(ManualRow row in _grid.SelectedItems.Cast<ManualRow>().ToArray()) _items.Remove(row);
        }

        private void AutoDistribute()
        {
            // Greedy largest-first balancing that ignores current assignments. Every usable
            // printer starts at zero load, and each pending row, biggest first, goes to the
            // printer with the least load so far. For example, rows of 30, 20 and 10 sheets on A
            // and B give A 30 and B 20 plus 10, so both end with 30.
            Dictionary<string,int> load=_printers.Where(p=>_ready.Count==0 || _ready.Contains(p)).ToDictionary(p=>p,p=>0);
            if(load.Count==0){_status.Text="Configure as impressoras antes de distribuir.";return;}
            foreach(ManualRow row in _items.Where(row => row.Status != "Enviado").OrderByDescending(row=>row.Sheets))
            {
                KeyValuePair<string,int> target=load.OrderBy(p=>p.Value).First();
                row.Printer=target.Key; load[target.Key]=load[target.Key]+row.Sheets;
            }
        }

        private void Preferences()
        {
            ManualRow row=_grid.SelectedItem as ManualRow;
            // Uses the grid's single SelectedItem, which can be a sent row, and only requires that
            // it has a printer.
            if(row==null || string.IsNullOrWhiteSpace(row.Printer)) { _status.Text="Selecione uma linha com impressora definida."; return; }
            PrinterService.OpenPrintingPreferences(row.Printer);
        }

        private void Split()
        {
            ManualRow[] selection=Selected;
            // Works on exactly one unsent row and needs at least two configured printers to split
            // across.
            if(selection.Length!=1 || _printers.Count<2){_status.Text="Selecione um PDF e configure pelo menos duas impressoras.";return;}
            ManualRow original=selection[0];
            Window dialog=new Window{Owner=this,Title="Dividir entre impressoras",Width=430,Height=430,WindowStartupLocation=WindowStartupLocation.CenterOwner};
            ModernUi.Apply(dialog);
            StackPanel p=new StackPanel{Margin=new Thickness(22)};
            dialog.Content=new ScrollViewer{Content=p,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
            p.Children.Add(ModernUi.Text("Distribuir as cópias deste PDF",20,"#17243C"));
            TextBox total=new TextBox{Text=original.Copies.ToString()}; p.Children.Add(total);
            List<CheckBox> checks=new List<CheckBox>();
            foreach(string printer in _printers)
            {
                // Ready printers are pre-checked; when none were detected ready, every configured
                // printer is checked.
                CheckBox check=new CheckBox{Content=printer,IsChecked=_ready.Count==0 || _ready.Contains(printer)};
                checks.Add(check); p.Children.Add(check);
            }
            p.Children.Add(ModernUi.Button("Dividir",delegate
            {
                List<string> selected=checks.Where(c=>c.IsChecked==true).Select(c=>Convert.ToString(c.Content)).ToList();
                // The total must be at least the number of checked printers, so each printer
                // receives at least one copy, and no more than 10000.
                int copies; if(!int.TryParse(total.Text,out copies) || copies<selected.Count || copies>10000 || selected.Count<2){MessageBox.Show(dialog,"Selecione pelo menos duas impressoras e um total suficiente de cópias, até 10.000.");return;}
                SplitRow(original,selected,copies);
                dialog.DialogResult=true;
            },true));
            dialog.ShowDialog();
        }

        /// <summary>
        /// Replaces the original row with one row per printer at the same position, giving each an
        /// equal share and handing the remainder to the first rows. For example, 500 copies over 3
        /// printers gives 167, 167 and 166. The new rows start as pending.
        /// </summary>
        private void SplitRow(ManualRow original, IList<string> printers, int copies)
        {
            int index=_items.IndexOf(original); _items.Remove(original);
            for(int i=0;i<printers.Count;i++)
            {
                ManualRow row=new ManualRow{Path=original.Path,Pages=original.Pages,Copies=(copies/printers.Count)+(i<copies%printers.Count?1:0),Printer=printers[i]};
                row.PropertyChanged += delegate { Totals(); };
                _items.Insert(index+i,row);
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first and stops at the first element with a validation
        /// error, such as a copies cell holding a rejected value.
        /// </summary>
        private static bool HasError(DependencyObject element)
        {
            if(Validation.GetHasError(element)) return true;
            for(int i=0;i<System.Windows.Media.VisualTreeHelper.GetChildrenCount(element);i++)
                if(HasError(System.Windows.Media.VisualTreeHelper.GetChild(element,i))) return true;
            return false;
        }

        private async Task PrintAll()
        {
            // Commits any open cell and row edit before sending, so a half-typed copies value is
            // applied or flagged. A failed commit or any remaining validation error stops the
            // print.
            if(_busy || !_grid.CommitEdit(DataGridEditingUnit.Cell,true) || !_grid.CommitEdit(DataGridEditingUnit.Row,true) || HasError(_grid))
            {
                _status.Text="Corrija a quantidade antes de imprimir.";
                return;
            }
            ManualRow[] rows=_items.Where(row => row.Status != "Enviado").ToArray();
            if(rows.Length==0) return;
            // Files are checked again here because a queued PDF may have been moved or deleted
            // since it was added.
            if(_store.SelectedItem==null || rows.Any(row=>string.IsNullOrWhiteSpace(row.Printer)||!File.Exists(row.Path)||row.Copies<1))
            {
                MessageBox.Show(this,"Confira a loja, os arquivos, as cópias e a impressora de cada linha.");
                return;
            }
            // If detection failed or found nothing, _ready is empty and every chosen printer is
            // listed here, so the user must confirm before sending.
            string[] notDetected=rows.Select(row=>row.Printer).Where(p=>!_ready.Contains(p)).Distinct().ToArray();
            if(notDetected.Length>0 && MessageBox.Show(this,"Estas impressoras não foram detectadas como prontas:\n"+string.Join("\n",notDetected)+"\nTentar enviar mesmo assim?","Confirmar impressoras",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes) return;
            // The confirmation shows the sheets per printer plus the overall total, counting only
            // rows about to be sent.
            string summary=string.Join("\n",rows.GroupBy(row=>row.Printer).Select(g=>g.Key+": "+g.Sum(r=>r.Sheets)+" folhas").ToArray());
            if(MessageBox.Show(this,"Enviar "+rows.Sum(r=>r.Sheets)+" folhas?\n\n"+summary,"Confirmar impressão",MessageBoxButton.YesNo)!=MessageBoxResult.Yes) return;
            // Store, reason and category are captured before the loop, so the history records for
            // this run all use the same classification.
            string store=Convert.ToString(_store.SelectedItem);
            string reason=Convert.ToString(_reason.SelectedItem);
            bool waste=_category.SelectedIndex==0;
            SetBusy(true);
            int success=0;
            // Tracks the printers already used in this run, so each printer is prepared once,
            // before its first job.
            HashSet<string> initialized=new HashSet<string>();
            try
            {
                foreach(ManualRow row in rows)
                {
                    row.Status="Enviando…";
                    _status.Text="Enviando "+row.Name+" para "+row.Printer;
                    try
                    {
                        // HashSet.Add returns true only the first time a printer appears, and that
                        // flag is passed to both the preparation call and Print.
                        bool prepare=initialized.Add(row.Printer);
                        // Each send runs off the UI thread but is awaited before the next row
                        // starts, so jobs go out one at a time in queue order.
                        await Task.Run(delegate
                        {
                            if(prepare) PrinterService.PreparePrinterForFirstJob(row.Printer);
                            PdfPrintService.Print(row.Path,row.Printer,row.Copies,prepare);
                        });
                        // Marking the row as sent also disables its edits, recolors it and removes
                        // it from later totals and print runs.
                        row.Status="Enviado";
                        success++;
                    }
                    catch(Exception ex)
                    {
                        row.Status="Falhou";
                        // Yes moves on to the next row. No stops the run, and the remaining rows
                        // keep their earlier status. Failed rows stay unsent and are included in
                        // the next print run.
                        if(MessageBox.Show(this,row.Name+": "+ex.Message+"\nContinuar com os próximos PDFs? Este arquivo pode ter sido enviado parcialmente; confira a fila antes de reenviá-lo.","Falha no envio",MessageBoxButton.YesNo,MessageBoxImage.Warning)==MessageBoxResult.Yes) continue;
                        break;
                    }
                    // History logging has its own try, so a logging error never marks an already
                    // sent row as failed.
                    try
                    {
                        // For production, the chosen reason is replaced by a fixed text; the
                        // sheets recorded are the full pages times copies of the row.
                        _history.Save(new PrintRecord { StoreName=store, PrinterName=row.Printer, Category=waste?"Desperdicio":"Producao", Reason=waste?reason:"Impressão avulsa classificada como produção", Source="PDF avulso", PdfPath=row.Path, ProductType=SkuAutoMatcher.DetectProductType(row.Name), PagesPerCopy=row.Pages, Copies=row.Copies, RequestedSheets=row.Sheets, Sheets=row.Sheets, Status="Enviado" });
                    }
                    catch(Exception ex)
                    {
                        MessageBox.Show(this,"O PDF foi enviado, mas não foi possível registrar o histórico: "+ex.Message+"\nNão reenvie o arquivo por causa deste aviso.");
                    }
                }
                // Counts only rows that reached the queue in this run; failed and skipped rows are
                // not included.
                _status.Text=success+" PDFs enviados. Enviado significa aceito pela fila, não impressão física confirmada.";
            }
            finally{ SetBusy(false); }
        }

        /// <summary>
        /// Self-check that exercises the splitting and copy validation without contacting printers.
        /// It splits a 500-copy row across three test printers, checks that copies and row count
        /// are kept, confirms that a zero copy count throws, then leaves a single sample row. A
        /// failed check throws InvalidDataException; success returns key=OK lines.
        /// </summary>
        internal string QaExercise(string pdf)
        {
            ManualRow row = new ManualRow { Path = pdf, Pages = 1, Copies = 500, Printer = "Teste A" };
            row.PropertyChanged += delegate { Totals(); };
            _items.Add(row);
            SplitRow(row, new[] { "Teste A", "Teste B", "Teste C" }, 500);
            if (_items.Sum(r=>r.Copies) != 500 || _items.Count != 3) throw new InvalidDataException("A divisão perdeu cópias.");
            _items[0].Copies=10;
            _items[0].Status="Enviado";
            bool blocked=false; try { _items[1].Copies=0; } catch(ArgumentOutOfRangeException) { blocked=true; }
            if(!blocked) throw new InvalidDataException("Quantidade zero aceita.");
            _items.Clear();
            _items.Add(new ManualRow{Path=pdf,Pages=1,Copies=20});
            _status.Text="Simulação visual. Nenhum trabalho foi enviado para impressoras.";
            return "manual_split=OK\nmanual_quantity_validation=OK\n";
        }
    }
}
