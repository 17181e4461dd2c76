/*
 * Holds the editor window's event handlers, its toolbar command shortcuts and a self-check
 * routine. QaExercise drives the window's own commands through a fixed sequence covering font
 * selection, multi-selection, bulk fonts with locks, undo/redo, layer actions, inline editing,
 * corner resizing, redraw timing, PDF output and portable model saving. It stops with an
 * InvalidDataException at the first failed check, and otherwise returns a key=value report. The
 * small private methods forward toolbar actions to shared helpers such as Add, Reorder, Mutate,
 * Align, ChangeColor and ResizeText. Most handlers check _loading, so that filling the controls
 * does not count as a user edit, and _busy blocks closing or uploading during a long operation.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace VeltaTra {
internal sealed partial class ModernEditorWindow : Window {
    /// <summary>
    /// Runs the checks in a fixed order and usually undoes each step before the next one. It
    /// expects the model to have at least one field, at least two "Nome" fields and one "Idade"
    /// field, because First and nameFields[1] throw otherwise. It writes a PNG snapshot, several
    /// PDFs and a "modelo-portavel" folder into the given folder.
    /// </summary>
    internal string QaExercise(string folder) {
        RefreshLayers(new[] { _model.Fields.First() });
        Get<ComboBox>("QuickFont").SelectedItem = "Chewy";
        // Setting SelectedItem raises the QuickFont handler synchronously, so the model must
        // already hold the new font with no redraw or timer in between.
        if (_model.Fields.First().FontName != "Chewy") { throw new InvalidDataException("A seleção da fonte na barra rápida não foi aplicada imediatamente."); }
        Undo();
        RefreshLayers(new[] { _model.Fields.First() });
        var originalFont = _model.Fields.First().FontName;
        // The outline path is built with the old font and kept until the new one is drawn.
        // Identical point sequences would mean the font change had no effect on the vector text.
        using (var preview = PersonalizationService.TextPath(_model.Fields.First(),"João","9","anos",842))
        {
            Get<ComboBox>("Font").SelectedItem = "Bangers";
            // The inspector combo must update the model and also move the quick-bar combo to the
            // same font.
            if (_model.Fields.First().FontName != "Bangers" || Convert.ToString(Get<ComboBox>("QuickFont").SelectedItem) != "Bangers") { throw new InvalidDataException("A fonte do painel não foi aplicada e sincronizada imediatamente."); }
            using (var changedPreview = PersonalizationService.TextPath(_model.Fields.First(),"João","9","anos",842))
            {
                if (preview.PathPoints.SequenceEqual(changedPreview.PathPoints)) { throw new InvalidDataException("A troca de fonte não alterou o desenho do texto."); }
            }
        }
        Undo();
        RefreshLayers(new[] { _model.Fields.First() });
        // Undo must restore the field and also the inspector combo, not just one of them.
        if (_model.Fields.First().FontName != originalFont || Convert.ToString(Get<ComboBox>("Font").SelectedItem) != originalFont) { throw new InvalidDataException("Desfazer a fonte não restaurou os controles."); }
        // The first call replaces the selection and the second adds to it, which mirrors a click
        // followed by Ctrl+click on the first two name fields.
        Action selectTwoNames = delegate
        {
            var nameFields=_model.Fields.Where(f=>f.Kind=="Nome").ToArray();
            Select(nameFields[0],false); Select(nameFields[1],true); Redraw();
        };
        selectTwoNames();
        if (Selected.Length != 2 || Selected.Any(f=>f.Kind!="Nome")) { throw new InvalidDataException("Ctrl+clique não marcou somente os dois nomes."); }
        var originalAgeFont = _model.Fields.First(f=>f.Kind=="Idade").FontName;
        Get<ComboBox>("QuickFont").SelectedItem = "Chewy";
        // The bulk change must reach both selected names but leave the age field on its old font.
        if (Selected.Any(f=>f.FontName!="Chewy") || _model.Fields.First(f=>f.Kind=="Idade").FontName!=originalAgeFont) { throw new InvalidDataException("A fonte conjunta alterou campos indevidos ou deixou um nome sem alterar."); }
        ModernUi.Snapshot(this,Path.Combine(folder,"nomes-selecionados.png"));
        Undo();
        selectTwoNames();
        var selectedNames=Selected;
        // These fonts are set straight on the fields. ShowProperties must then report the mixed
        // selection as a null quick-bar item.
        selectedNames[0].FontName="Bangers"; selectedNames[1].FontName="Chewy";
        ShowProperties();
        if (Get<ComboBox>("QuickFont").SelectedItem!=null) { throw new InvalidDataException("Fontes diferentes não foram indicadas."); }
        // The first name already uses Bangers, so this checks that the bulk apply still reaches
        // the second name.
        Get<ComboBox>("QuickFont").SelectedItem="Bangers";
        if (Selected.Any(f=>f.FontName!="Bangers")) { throw new InvalidDataException("Fonte conjunta falhou quando o primeiro nome já usava a fonte escolhida."); }
        Undo();
        // The fonts assigned directly above are put back by hand to originalFont before the lock
        // test.
        foreach(var nameField in _model.Fields.Where(f=>f.Kind=="Nome")) { nameField.FontName=originalFont; }
        selectTwoNames();
        // With two names selected and one locked, exactly one unlocked name may change to Chewy
        // and the locked name must keep originalFont.
        var lockedName=_model.Fields.First(f=>f.Kind=="Nome"); lockedName.Locked=true;
        ShowProperties(); Get<ComboBox>("QuickFont").SelectedItem="Chewy";
        if (lockedName.FontName!=originalFont || Selected.Count(f=>!f.Locked && f.FontName=="Chewy")!=1) { throw new InvalidDataException("A fonte conjunta não respeitou o bloqueio da camada."); }
        Undo(); _model.Fields.First(f=>f.Kind=="Nome").Locked=false; RefreshLayers(new[] { _model.Fields.First() });
        if(!QaHistory()) { throw new InvalidDataException("Falha em desfazer/refazer."); }
        // Worked count: Add gives +1, Duplicate +2, Delete +1; Undo restores the deleted layer
        // (+2) and Redo deletes it again (+1), so count+1 is expected.
        int count=_model.Fields.Count; Add("Texto"); Duplicate(); Delete(); Undo(); Redo();
        if(_model.Fields.Count!=count+1) { throw new InvalidDataException("Falha nas ações de camadas."); }
        // The three undos reverse the Delete, the Duplicate and the Add, in that order, which
        // returns the layer count to its start.
        Undo(); Undo(); Undo();
        if(_model.Fields.Count!=count) { throw new InvalidDataException("Falha ao restaurar camadas."); }
        RefreshLayers(new[] { _model.Fields.First() });
        SetNumber("FontSize",47); ApplyProperties(); Undo(); RefreshLayers(new[] { _model.Fields.First() });
        // originalX is kept so the timing loop below can jitter X and then put it back.
        var field=_model.Fields.First(); float originalX=field.X; BeginTextEdit();
        if(_inlineEditor==null) { throw new InvalidDataException("A edição direta não abriu."); }
        // Committing the inline editor must write the typed text to NameValue.
        _inlineEditor.Text="Ana"; _finishInlineEdit(true);
        if(NameValue!="Ana") { throw new InvalidDataException("A edição direta não salvou o nome."); }
        Get<TextBox>("CustomerName").Text="Lucas"; ShowProperties(); Redraw();
        foreach(int horizontal in new[] { -1,1 }) {
            foreach(int vertical in new[] { -1,1 }) {
                // Two clones are made so the resize works on a copy while the field and the
                // reference values stay unchanged.
                var before=CloneField(field); var test=CloneField(field); double angle=before.Rotation*Math.PI/180,cos=Math.Cos(angle),sin=Math.Sin(angle);
                // This gives the anchor corner opposite the one being dragged: the centre minus
                // half the rotated size, with the signs flipped. For example, with rotation 0,
                // Width 40, Height 20 and both signs +1, it gives (X-20, Y-10).
                double px=before.X-cos*horizontal*before.Width/2+sin*vertical*before.Height/2,py=before.Y-sin*horizontal*before.Width/2-cos*vertical*before.Height/2;
                // The dragged corner is placed 1.5 times the size away from the anchor along the
                // rotated axes. In that example it lands at (X+40, Y+20), so font size, width and
                // height must each grow by 1.5 within 0.05.
                var corner=new Point(px+cos*horizontal*before.Width*1.5-sin*vertical*before.Height*1.5,py+sin*horizontal*before.Width*1.5+cos*vertical*before.Height*1.5);
                ResizeCorner(test,before,corner,horizontal,vertical,false);
                if(Math.Abs(test.FontSize-before.FontSize*1.5)>.05 || Math.Abs(test.Width-before.Width*1.5)>.05 || Math.Abs(test.Height-before.Height*1.5)>.05) { throw new InvalidDataException("O redimensionamento não ampliou a fonte proporcionalmente."); }
            }
        }
        var clock=Stopwatch.StartNew();
        // X cycles through originalX+0 to +4 (i%5), so each of the 100 redraws has a change to
        // draw.
        for(int i=0;i<100;i++) { field.X=originalX+i%5; Redraw(); }
        clock.Stop(); field.X=originalX; Redraw();
        PersonalizationService.Generate(_model,"Maria Eduarda","10","anos",Path.Combine(folder,"personalizado-vetorial.pdf"));
        // These shadow settings give a second PDF that shows outline, offset, colour and opacity
        // effects.
        field.Shadow=true; field.ShadowOutlineWidth=3; field.ShadowX=4; field.ShadowY=-4; field.ShadowColor=System.Drawing.Color.FromArgb(236,78,155).ToArgb(); field.ShadowOpacity=100;
        PersonalizationService.Generate(_model,"Maria Eduarda","10","anos",Path.Combine(folder,"personalizado-com-efeitos.pdf"));
        ShowProperties(); Redraw();
        var sampleTemplate=PersonalizationTemplate.Default(); string transparentImage=Path.Combine(folder,"imagem-transparente.png");
        using (var transparent=new System.Drawing.Bitmap(100,100))
        using (var graphics=System.Drawing.Graphics.FromImage(transparent))
        {
            // The image has a cleared transparent background with a coral circle, so the PDF shows
            // alpha together with the layer's Opacity of 70.
            graphics.Clear(System.Drawing.Color.Transparent); graphics.FillEllipse(System.Drawing.Brushes.Coral,10,10,80,80); transparent.Save(transparentImage,System.Drawing.Imaging.ImageFormat.Png);
        }
        sampleTemplate.Fields.Add(new PersonalizationField{Title="Imagem teste",Kind="Imagem",X=285,Y=270,Width=35,Height=35,Rotation=-30,ImagePath=transparentImage,Opacity=70});
        sampleTemplate.Fields.Add(new PersonalizationField{Title="Forma teste",Kind="Elipse",X=285,Y=310,Width=35,Height=20,FillColor=System.Drawing.Color.Coral.ToArgb(),Shadow=true,Opacity=80});
        PersonalizationService.Generate(sampleTemplate,"Teste","2","anos",Path.Combine(folder,"imagem-forma-transparencia.pdf"));
        // The base PDF is copied next to the saved model and the template is pointed at the copy.
        var portableDirectory=Path.Combine(folder,"modelo-portavel"); Directory.CreateDirectory(portableDirectory);
        File.Copy(sampleTemplate.BasePdf,Path.Combine(portableDirectory,"base.pdf"),true); sampleTemplate.BasePdf=Path.Combine(portableDirectory,"base.pdf");
        string portableModel=Path.Combine(portableDirectory,"modelo.xml"); sampleTemplate.Save(portableModel);
        // The loaded BasePdf must resolve to an existing file, and the XML must not store the
        // absolute folder after <BasePdf>.
        if(!File.Exists(PersonalizationTemplate.Load(portableModel).BasePdf) || File.ReadAllText(portableModel).Contains("<BasePdf>"+portableDirectory)) { throw new InvalidDataException("Falha na portabilidade do modelo."); }
        // Clearing _dirty stops WindowClosing from asking to save after the run.
        _dirty=false;
        // InvariantCulture keeps '.' as the decimal separator. The average is the total time
        // divided by 100 redraws, and the working set is divided by 1048576 (1024²) to give MB.
        return "ctrl_click_two_names_selected=OK\nbulk_name_font_preserves_age=OK\nbulk_font_mixed_selection=OK\nbulk_font_respects_locks=OK\nfont_selection_quick_and_inspector=OK\nfont_selection_changes_vectors=OK\nfont_undo_synchronizes_controls=OK\n" + QaStudioTools(folder) + string.Format(CultureInfo.InvariantCulture,"undo_redo=OK\nlayer_actions=OK\nproperties=OK\nportable_model=OK\nresize_four_corners=OK\ncanvas_updates=100\ncanvas_total_ms={0}\ncanvas_average_ms={1:F2}\nworking_set_mb={2:F1}\n",clock.ElapsedMilliseconds,clock.Elapsed.TotalMilliseconds/100,Process.GetCurrentProcess().WorkingSet64/1048576.0);
    }
    /// <summary>
    /// Returns 2 for a hidden field, 1 for a visible horizontal unit and 0 for a visible
    /// non-horizontal one.
    /// </summary>
    private static int UnitMode(PersonalizationField f){return f.Visible ? (f.UnitHorizontal ? 1 : 0) : 2;}
    private static bool IsUnlocked(PersonalizationField f){ return !f.Locked; }
    private static bool IsUnlockedUnit(PersonalizationField f){ return f.Kind=="Unidade" && !f.Locked; }
    /// <summary>
    /// Works as a one-shot debounce: the timer is stopped before the deferred redraw runs.
    /// </summary>
    private void Tick(object sender,EventArgs e){ _inputTimer.Stop(); Redraw(); }
    private void AddName(){Add("Nome");}
    private void AddAge(){Add("Idade");}
    private void AddText(){Add("Texto");}
    private void AddRectangle(){Add("Retângulo");}
    private void AddEllipse(){Add("Elipse");}
    private void Raise(){Reorder(true);}
    private void Lower(){Reorder(false);}
    /// <summary>
    /// Each affected field has its own flag inverted, so fields with mixed states swap states
    /// rather than all taking one value.
    /// </summary>
    private void Lock(){Mutate(delegate(PersonalizationField f){f.Locked=!f.Locked;},true);}
    private void Visible(){Mutate(delegate(PersonalizationField f){f.Visible=!f.Visible;},true);}
    private void Ungroup(){Mutate(delegate(PersonalizationField f){f.GroupId="";},false);}
    private void AlignCentersY(){Align(false);}
    private void AlignCentersX(){Align(true);}
    /// <summary>
    /// Each step multiplies the zoom by 1.2 and caps it at 3, so 2.6 becomes 3 rather than 3.12.
    /// Clearing _fit stops ViewportResized from refitting the page.
    /// </summary>
    private void ZoomIn(){_fit=false;_zoom=Math.Min(3,_zoom*1.2);UpdateZoom();}
    /// <summary>
    /// Dividing by 1.2 with a floor of 0.1 mirrors ZoomIn.
    /// </summary>
    private void ZoomOut(){_fit=false;_zoom=Math.Max(.1,_zoom/1.2);UpdateZoom();}
    private void ZoomToFit(){_fit=true;FitPage();}
    private void ChangeFillColor(){ChangeColor(false);}
    private void ChangeOutlineColor(){ChangeColor(true);}
    /// <summary>
    /// The Continue variants run exactly the same code as the Change variants.
    /// </summary>
    private void ContinueFillColor(){ChangeColor(false);}
    private void ContinueOutlineColor(){ChangeColor(true);}
    /// <summary>
    /// The factors 1.1 and 1/1.1 are inverses, so growing and then shrinking returns to the same
    /// size apart from rounding.
    /// </summary>
    private void MakeBigger(){ResizeText(1.1);}
    private void MakeSmaller(){ResizeText(1/1.1);}
    private void QuickSize(object sender,KeyboardFocusChangedEventArgs e){ApplyQuickSize();}
    /// <summary>
    /// Only Return applies the size, and marking it Handled stops the key from going any further.
    /// </summary>
    private void QuickKey(object sender,System.Windows.Input.KeyEventArgs e){ if(e.Key==Key.Return){ApplyQuickSize();e.Handled=true;} }
    private void QuickFont(object sender,SelectionChangedEventArgs e){ApplySelectedFont("QuickFont");}
    private void FontBox(object sender,SelectionChangedEventArgs e){ApplySelectedFont("Font");}
    private void QuickEffect(object sender,SelectionChangedEventArgs e){ApplyQuickEffect();}
    private void ApplyEffect(object sender,RoutedEventArgs e){if(!_loading){Mutate(f=>f.Shadow=Get<CheckBox>("Shadow").IsChecked==true,false);}}
    /// <summary>
    /// Remember is called once when the slider gesture starts, so a whole drag can be undone in one
    /// step.
    /// </summary>
    private void StartEffectGesture(object sender,MouseButtonEventArgs e){if(_loading||_busy){return;}Remember();_effectGesture=true;}
    /// <summary>
    /// Redisplaying on release syncs the controls with the values the drag left behind.
    /// </summary>
    private void EndEffectGesture(object sender,MouseButtonEventArgs e){_effectGesture=false;ShowProperties();}
    private static string FontOf(PersonalizationField f){ return f.FontName; }
    private void LayerSelectionChanged(object sender,SelectionChangedEventArgs e){ if(!_loading){ ShowProperties(); Redraw(); } }
    private void RedrawRequested(object sender,RoutedEventArgs e){ Redraw(); }
    /// <summary>
    /// Each keystroke restarts the timer, so the redraw waits until typing pauses and Tick fires.
    /// </summary>
    private void InputChanged(object sender,TextChangedEventArgs e){ if(!_loading){ MarkEdited(); _inputTimer.Stop(); _inputTimer.Start(); } }
    private void OptionChanged(object sender,SelectionChangedEventArgs e){ if(!_loading){ MarkEdited(); Redraw(); } }
    private void ViewportResized(object sender,SizeChangedEventArgs e){ if(_fit){ FitPage(); } }
    private void WindowResized(object sender,SizeChangedEventArgs e)
    {
        // Below 1120 px of width the layer column narrows and the buttons use tighter padding and
        // a shorter label.
        bool compact=ActualWidth<1120;
        Get<ColumnDefinition>("LayerColumn").Width=new GridLength(compact ? 175 : 210);
        foreach(string name in new[] { "LayerUp","LayerDown","ToggleLock","Group","Ungroup" })
        {
            Get<Button>(name).Padding=compact ? new Thickness(8,7,8,7) : new Thickness(13,9,13,9);
        }
        Get<Button>("Ungroup").Content=compact ? "Separar" : "Desagrupar";
        var panel=_layers.Parent as DockPanel;
        if(panel!=null)
        {
            // Every Border in the layer panel is collapsed when the window is shorter than 740 px.
            foreach(var border in panel.Children.OfType<Border>()) { border.Visibility=ActualHeight<740 ? Visibility.Collapsed : Visibility.Visible; }
        }
    }
    private void WindowClosing(object sender,CancelEventArgs e)
    {
        // Closing is refused while a long operation is running.
        if (_busy) { e.Cancel=true; Status("Aguarde a operação em andamento terminar."); return; }
        if (!_dirty) { return; }
        // When a draft target is set, the order is saved without asking. If saving throws, closing
        // is cancelled and the error is shown.
        if (!string.IsNullOrEmpty(_draftTarget))
        {
            try { PersistOrder(false); }
            catch (Exception ex) { e.Cancel=true; MessageBox.Show(this, ex.Message, "Não foi possível guardar este pedido"); }
            return;
        }
        var answer=MessageBox.Show(this, "Salvar as alterações do modelo antes de fechar?", "Modelo alterado", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer==MessageBoxResult.Cancel) { e.Cancel=true; return; }
        // Choosing Yes closes only if the save succeeds. Choosing No closes without saving.
        if (answer==MessageBoxResult.Yes && !SaveModelInternal(false)) { e.Cancel=true; }
    }
    /// <summary>
    /// Stopping the timer stops a pending Tick from redrawing once the window has closed.
    /// </summary>
    private void WindowClosed(object sender,EventArgs e){ _inputTimer.Stop(); _images.Clear(); }
    private async void UploadCutGuide(object sender, RoutedEventArgs e)
    {
        if (_busy) { return; }
        var dialog = new OpenFileDialog
        {
            Filter = "Molde de corte (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
            InitialDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "moldes")
        };
        if (dialog.ShowDialog(this) != true) { return; }
        try
        {
            // The guide is prepared on a worker thread, and the code after await goes on to change
            // the model and canvas. If loading throws, the catch runs before Remember and before
            // any model change, so the old guide stays.
            var prepared = await Task.Run(() => MakeCutGuide(dialog.FileName));
            Remember();
            _model.CutGuidePath = dialog.FileName;
            _guideLoadedPath = dialog.FileName; _cutGuide = prepared;
            // A new guide always starts at scale 100 with zero offset and rotation, and is shown
            // even if the guide was hidden before.
            _model.CutGuideScale = 100; _model.CutGuideX=_model.CutGuideY=_model.CutGuideRotation=0;
            _model.ShowCutGuide=true; _dirty=true; Redraw();
            Status("Molde carregado apenas como guia. Confira o encaixe e use Ajustar molde; ele não será impresso.");
        }
        catch (Exception ex) { Status("Não foi possível abrir o molde: " + ex.Message); }
    }
}
}
