/*
 * Builds a WPF window that drives a MainForm it never shows. Each action button passes a fixed
 * action key to the desk's ModernActionRun and then calls Read. Read copies the desk's stores,
 * selected store, printers, statistics, status text and production caption back into the controls.
 * Read also runs on a one-second DispatcherTimer, and it sets _reading so the store combo can tell
 * its own updates from a user's choice. InitializeModern runs before the first Read, and closing
 * the window stops the timer before the desk is disposed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace VeltaTra
{
    /// <summary>
    /// Main window of the personalization copy. It holds the desk (MainForm) without showing it and
    /// runs its jobs through the Modern* members, which refuse production, manual print and
    /// maintenance here. The desk's values are read again after each action and once a second.
    /// </summary>
    internal
    sealed class ModernMainWindow : Window
    {
        /// <summary>
        /// The desk is created with the window and only reached through its Modern* members. The
        /// Closed handler is the only place that disposes it.
        /// </summary>
        private readonly MainForm _desk = new MainForm();
        private readonly ComboBox _stores = new ComboBox { Width = 260, Margin = new Thickness(0, 0, 12, 0) };
        private readonly ListBox _printers = new ListBox { BorderThickness = new Thickness(0) };
        private readonly ListBox _statistics = new ListBox { BorderThickness = new Thickness(0) };
        private readonly WrapPanel _actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        private readonly TextBlock _status = ModernUi.Text("", 12, "#69788E");
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// This is the only action button kept in a field, because its caption follows
        /// _desk.ModernAction and Read rewrites it on every pass.
        /// </summary>
        private readonly Button _production;
        /// <summary>
        /// True only while Read runs. Without it, filling or selecting the combo from the desk
        /// would send the same store back to SelectModernStore and call Read again from inside
        /// Read.
        /// </summary>
        private bool _reading;

        internal ModernMainWindow()
        {
            Title = "LotePrint+Personalizado - Testes";
            Width = 1100; Height = 760; MinWidth = 740; MinHeight = 550;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ModernUi.Apply(this);
            Grid root = new Grid { Margin = new Thickness(24) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Content = root;

            DockPanel head = new DockPanel { Margin = new Thickness(0, 0, 0, 20) };
            // Refresh reloads the desk and then reads its values at once, instead of waiting up to
            // a second for the next timer tick.
            Button refresh = ModernUi.Button("Atualizar", delegate { _desk.ModernRefresh(); Read(); }, false);
            // Right-docked children stack from the edge in the order they are added. The refresh
            // button therefore ends up at the far right with the store combo to its left, and the
            // last child, titles, fills the rest.
            DockPanel.SetDock(refresh, Dock.Right); head.Children.Add(refresh);
            DockPanel.SetDock(_stores, Dock.Right); head.Children.Add(_stores);
            StackPanel titles = new StackPanel();
            titles.Children.Add(ModernUi.Text("LotePrint+Personalizado", 27, "#17243C"));
            titles.Children.Add(ModernUi.Text("Cópia de testes: confira o lote e personalize as caixinhas sem enviar impressões.", 13, "#69788E"));
            head.Children.Add(titles); root.Children.Add(head);
            // A store picked here goes to the desk; a selection set by Read does not.
            _stores.SelectionChanged += delegate { if (!_reading && _stores.SelectedItem != null) { _desk.SelectModernStore((string)_stores.SelectedItem); Read(); } };

            AddAction("Configurações", "settings", false);
            AddAction("Processar etiquetas", "organize", false);
            AddAction("Importar pronto", "import", false);
            AddAction("Conferir com Lista de Separação", "check", false);
            // The starting caption is read from the desk before InitializeModern has run. The
            // first Read replaces it with the current caption.
            _production = AddAction(_desk.ModernAction, "production", false);
            AddAction("Imprimir PDF avulso", "manual", false);
            AddAction("Relatórios de produção e desperdício", "reports", false);
            AddAction("Encerrar lote e preparar próxima loja", "close", false);
            AddAction("Manutenção do Spooler e das filas", "maintenance", false);
            AddAction("Personalização do lote", "personalize", true);
            AddAction("Demonstração", "personalize-demo", false);
            AddAction("Teste de 20 pedidos", "personalize-twenty", false);
            Grid.SetRow(_actions, 1); root.Children.Add(_actions);

            Grid lists = new Grid();
            lists.ColumnDefinitions.Add(new ColumnDefinition()); lists.ColumnDefinitions.Add(new ColumnDefinition());
            Border printers = List("Impressoras de produção", _printers); printers.Margin = new Thickness(0, 0, 8, 0); lists.Children.Add(printers);
            Border statistics = List("Produção", _statistics); statistics.Margin = new Thickness(8, 0, 0, 0); Grid.SetColumn(statistics, 1); lists.Children.Add(statistics);
            Grid.SetRow(lists, 2); root.Children.Add(lists);
            _status.Margin = new Thickness(0, 16, 0, 0); Grid.SetRow(_status, 3); root.Children.Add(_status);

            // Read writes _production.Content, so it can only run after the action buttons above
            // exist. The desk is initialised first so that Read finds its values ready.
            _desk.InitializeModern();
            Read();
            _timer.Tick += delegate { Read(); };
            _timer.Start();
            // The timer stops before the desk is disposed, so no later tick reads a disposed form.
            Closed += delegate { _timer.Stop(); _desk.Dispose(); };
        }
        private Button AddAction(string title, string action, bool primary)
        {
            // Each button captures its own action key. After the desk runs it, Read refreshes the
            // view at once rather than on the next tick.
            Button b = ModernUi.Button(title, delegate { _desk.ModernActionRun(action); Read(); }, primary); b.Margin = new Thickness(0, 0, 8, 8); _actions.Children.Add(b); return b;
        }
        private static Border List(string title, ListBox list)
        {
            // The title docks at the top, and the list, added last, fills the rest of the card.
            DockPanel p = new DockPanel(); TextBlock t = ModernUi.Text(title, 18, "#17243C"); t.Margin = new Thickness(0, 0, 0, 8);
            DockPanel.SetDock(t, Dock.Top); p.Children.Add(t); p.Children.Add(list); return ModernUi.Card(p, 16);
        }
        /// <summary>
        /// Lists are replaced only when their lines changed, so the timer keeps their scroll and
        /// selection.
        /// </summary>
        private static void Fill(ItemsControl list, string[] lines)
        {
            // On the first call, or when ItemsSource holds something other than a string array,
            // shown is null and the lines are always set. Otherwise the arrays are compared
            // element by element, so two ticks with identical printer lines keep the first array.
            string[] shown = list.ItemsSource as string[];
            if (shown == null || !shown.SequenceEqual(lines)) list.ItemsSource = lines;
        }
        private void Read()
        {
            _reading = true;
            try
            {
                // The store list is filled before the selection is set, so the desk's current
                // store is already among the combo's items when it is selected.
                Fill(_stores, _desk.ModernStores); _stores.SelectedItem = _desk.ModernStore;
                // Each printer becomes one "name — status" line, so a change in a single printer's
                // status replaces the whole printer list.
                Fill(_printers, _desk.ModernPrinters.Select(p => p.Name + " — " + p.Status).ToArray());
                Fill(_statistics, _desk.ModernStatistics);
                _status.Text = _desk.ModernStatus; _production.Content = _desk.ModernAction;
            }
            finally { _reading = false; }
        }
    }
}
