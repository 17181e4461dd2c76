/*
 * Loads the single-page A4 background PDF and the cut guide into the editor, opens saved XML
 * models, fills the printer list and exports the personalized PDF. Background and guide loads run
 * off the UI thread, and the _documentVersion and _guideVersion counters make sure only the latest
 * call applies its result or reports its error. The _busy flag disables the buttons while a
 * background load or export runs, and Export does nothing while it is set. The first load runs
 * once through a cached task: sample inputs, layers, background, then printers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace VeltaTra
{
    internal sealed partial class ModernEditorWindow : Window
    {
        private async Task LoadBackground()
        {
            CutGuideDefaults.Apply(_model, _store, _productType);
            // Each call takes a new version number. If load A gets 1 and load B gets 2, A
            // finishing later sees 1 != 2 and drops its image or error.
            int documentVersion = ++_documentVersion;
            // The path is captured once, so the background work checks and renders this file even
            // if _model.BasePdf changes during the await.
            string path = _model.BasePdf;
            _busy = true;
            UpdateButtons();
            Status("Carregando a arte em segundo plano…");
            try
            {
                try
                {
                    // Validation and rendering run on a worker thread inside ModernUi.PdfWork.
                    // Execution resumes here with the finished BitmapSource.
                    BitmapSource image = await Task.Run(() => ModernUi.PdfWork(() =>
                    {
                        // Only files with exactly one page pass. Any other count throws, and the
                        // catch below shows the message.
                        if (PdfPrintService.GetPageCount(path) != 1) throw new InvalidDataException("Escolha um PDF A4 com uma página para esta etapa.");
                        PdfiumNative.EnsureLoaded();
                        IntPtr document = PdfiumNative.LoadDocument(path);
                        IntPtr page = IntPtr.Zero;
                        try
                        {
                            page = PdfiumNative.FPDF_LoadPage(document, 0);
                            // Width and height in PDF points must each be within 4 of 595 by 842.
                            // A 612 by 792 page gives |612-595| = 17, so it is rejected.
                            if (Math.Abs(PdfiumNative.FPDF_GetPageWidth(page) - 595) > 4 || Math.Abs(PdfiumNative.FPDF_GetPageHeight(page) - 842) > 4) throw new InvalidDataException("O modelo precisa ser uma página A4 em retrato.");
                        }
                        finally
                        {
                            // The page is closed only if it was opened, and the document is closed
                            // in every case, even when the size check throws.
                            if (page != IntPtr.Zero) PdfiumNative.FPDF_ClosePage(page);
                            PdfiumNative.FPDF_CloseDocument(document);
                        }
                        // The GDI bitmap is disposed once it has been converted into the
                        // BitmapSource returned to the UI.
                        using (Bitmap bitmap = PdfPrintService.RenderThumbnail(path, 1700, 1700)) return ModernUi.Bitmap(bitmap);
                    }));
                    if (documentVersion != _documentVersion) return;
                    _baseImage = image;
                    // The guide and redraw follow the new base image. FitPage then sizes the view
                    // to it.
                    EnsureGuideLoaded();
                    Redraw();
                    FitPage();
                    Status("Modelo pronto. Selecione uma camada ou clique no texto para editar.");
                    Get<TextBlock>("DocumentTitle").Text = _model.Name + " · " + Path.GetFileName(path);
                }
                catch (Exception ex)
                {
                    // A newer load superseded this one, so its failure is dropped too.
                    if (documentVersion != _documentVersion) return;
                    // On failure the old background is cleared, so a stale image never stays under
                    // the model.
                    _baseImage = null;
                    Redraw();
                    Status("Não foi possível abrir o fundo: " + ex.Message);
                }
            }
            finally
            {
                // Only the latest load clears the busy state, since a newer one may still run.
                if (documentVersion == _documentVersion) { _busy = false; UpdateButtons(); }
            }
        }
        /// <summary>
        /// This is async void, so callers do not wait for it and its exceptions are handled inside.
        /// Like the background load, a version counter lets the newest call win.
        /// </summary>
        private async void EnsureGuideLoaded()
        {
            string path = _model.CutGuidePath;
            int version = ++_guideVersion;
            // An empty guide path clears any loaded guide instead of keeping the previous one.
            if (string.IsNullOrWhiteSpace(path))
            {
                _cutGuide = null;
                _guideLoadedPath = null;
                Redraw();
                return;
            }
            // A guide already loaded from this path is not built again, only redrawn.
            if (path == _guideLoadedPath)
            {
                Redraw();
                return;
            }
            try
            {
                BitmapSource guide = await Task.Run(() => MakeCutGuide(path));
                // The result is dropped if a newer call started or the model's guide path changed
                // while MakeCutGuide ran.
                if (version != _guideVersion || _model.CutGuidePath != path) return;
                _cutGuide = guide;
                _guideLoadedPath = path;
                Redraw();
            }
            catch (Exception ex)
            {
                if (version != _guideVersion) return;
                _cutGuide = null;
                _guideLoadedPath = null;
                Status("O molde salvo não foi carregado: " + ex.Message);
            }
        }
        private async void ExportPdf()
        {
            await Export(false);
        }
        private void OpenModel() { Load(); }
        private void ChooseBase() { ChoosePdf(); }
        private Task ExportPdfAsync() { return Export(false); }
        private void ChooseCutGuide() { UploadCutGuide(this, null); }
        /// <summary>
        /// The cached first-load task, created on the first call to LoadProductPreviewAsync.
        /// </summary>
        private Task _previewLoad;
        /// <summary>
        /// Runs only once: the Loaded event and QaReady share the same task.
        /// </summary>
        private Task LoadProductPreviewAsync() { return _previewLoad ?? (_previewLoad = OnFirstLoad()); }
        /// <summary>
        /// Awaits the first load without waiting for Loaded, which fires only after Show.
        /// </summary>
        internal async Task QaReady()
        {
            await LoadProductPreviewAsync();
            // A null background after loading means LoadBackground failed. The status text holding
            // that failure message becomes the exception message.
            if (_baseImage == null) throw new InvalidDataException(Get<TextBlock>("Status").Text);
        }
        private async Task OnFirstLoad()
        {
            _loaded = true;
            SetSampleInputs();
            RefreshLayers(null);
            await LoadBackground();
            // Printers are queried only after the background load finishes, successfully or not.
            await LoadPrinters();
        }
        private async Task LoadPrinters()
        {
            try
            {
                // The printer query runs off the UI thread. Names are appended to the combo box,
                // and the first one is selected when any exist.
                List<PrinterInfo> printers = await Task.Run(() => PrinterService.GetInstalledPrinters());
                foreach (PrinterInfo printer in printers)
                    Get<ComboBox>("Printer").Items.Add(printer.Name);
                if (printers.Count > 0) Get<ComboBox>("Printer").SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // A printer query failure is only reported in the status bar, so the editor stays
                // usable.
                Status("Editor pronto; não foi possível consultar impressoras: " + ex.Message);
            }
        }
        private async void Load()
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = "Modelo editável (*.xml)|*.xml" };
            if (dialog.ShowDialog(this) != true) return;
            // The discard prompt comes after a file is chosen. Answering No keeps the current
            // model untouched.
            if (_dirty && MessageBox.Show(this, "Abrir outro modelo e descartar as alterações ainda não salvas?", "Modelo alterado", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            try
            {
                // _model is replaced only if loading succeeds. A failing file leaves the model,
                // path and history as they were and just sets the status.
                _model = PersonalizationTemplate.Load(dialog.FileName);
                _modelPath = dialog.FileName;
                // Undo and redo stacks refer to the previous model, so both are emptied.
                _undo.Clear();
                _redo.Clear();
                _dirty = false;
                SetSampleInputs();
                RefreshLayers(null);
                await LoadBackground();
            }
            catch (Exception ex) { Status(ex.Message); }
        }
        private async void ChoosePdf()
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = "PDF A4 (*.pdf)|*.pdf" };
            if (dialog.ShowDialog(this) != true) return;
            // Remember runs before the model changes, and MarkEdited after it.
            Remember();
            _model.BasePdf = dialog.FileName;
            _model.Name = Path.GetFileNameWithoutExtension(dialog.FileName);
            MarkEdited();
            await LoadBackground();
        }
        private async Task Export(bool print)
        {
            // A print request only shows a message and returns, before any other check runs.
            if (print) { MessageBox.Show(this, "Impressão bloqueada nesta cópia de teste."); return; }
            if (_busy) return;
            // Age must parse as an integer from 0 to 150. "abc", -1 and 151 are all rejected.
            if (string.IsNullOrWhiteSpace(NameValue) || !int.TryParse(AgeValue, out int age) || age < 0 || age > 150)
            {
                MessageBox.Show(this, "Preencha nome e idade corretamente antes de gerar a arte.");
                return;
            }
            if (Get<CheckBox>("Approval").IsChecked != true)
            {
                MessageBox.Show(this, "Confira a prévia e marque 'Conferi a arte'.");
                return;
            }
            // Copies must be an integer from 1 to 100000.
            if (!int.TryParse(Get<TextBox>("Copies").Text, out int copies) || copies < 1 || copies > 100000)
            {
                MessageBox.Show(this, "Informe a quantidade de caixinhas entre 1 e 100.000.");
                return;
            }
            // Field values are read here on the UI thread, because the background generation
            // cannot touch the controls.
            string printer = Convert.ToString(Get<ComboBox>("Printer").SelectedItem);
            string nameText = NameValue;
            string ageText = AgeValue;
            string unit = UnitValue;
            if (print)
            {
                if (String.IsNullOrWhiteSpace(printer)) { MessageBox.Show(this, "Selecione a impressora."); return; }
                if (MessageBox.Show(this, string.Format("Enviar {0} folhas de {1}, {2} {3}, para {4}?", copies, nameText, age, unit, printer), "Confirmar impressão", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            }
            string output;
            if (print)
            {
                output = Path.Combine(_temp, "personalizado-" + Guid.NewGuid().ToString("N") + ".pdf");
            }
            else
            {
                string safeName = nameText;
                // Characters not allowed in file names become underscores, so a name like
                // "Ana/Bia" gives "Ana_Bia" in the suggested file name.
                foreach (char invalid in Path.GetInvalidFileNameChars()) safeName = safeName.Replace(invalid, '_');
                SaveFileDialog save = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = "Maleta - " + safeName + " - " + age + " " + unit + ".pdf" };
                if (save.ShowDialog(this) != true) return;
                output = save.FileName;
            }
            // The model is serialized and deserialized into a separate object, so edits made
            // during generation cannot change the output.
            string snapshot = Snapshot();
            PersonalizationTemplate frozen;
            using (StringReader r = new StringReader(snapshot)) frozen = (PersonalizationTemplate)new System.Xml.Serialization.XmlSerializer(typeof(PersonalizationTemplate)).Deserialize(r);
            _busy = true;
            UpdateButtons();
            Status(print ? "Gerando e enviando para impressão em segundo plano…" : "Gerando PDF vetorial em segundo plano…");
            try
            {
                // Generation, and printing when requested, run on a worker thread.
                await Task.Run(() =>
                {
                    PersonalizationService.Generate(frozen, nameText, ageText, unit, output);
                    if (print) PdfPrintService.Print(output, printer, copies, false);
                });
                if (print)
                {
                    PrintHistoryService history = new PrintHistoryService();
                    history.Save(new PrintRecord { StoreName = _store, PrinterName = printer, Category = "Producao", Reason = "Personalizado conferido no Studio", Source = "Personalizado", PdfPath = output, Sku = _model.Sku, ProductType = "Maleta", PagesPerCopy = 1, Copies = copies, Sheets = copies, RequestedSheets = copies, Status = "Enviado" });
                }
                Status(print ? copies + " folhas enviadas e registradas como produção personalizada." : "PDF A4 gerado: " + output);
            }
            catch (Exception ex)
            {
                // Failures are shown both in the status bar and a warning box. The finally below
                // clears _busy after success or failure.
                Status("Não foi possível concluir: " + ex.Message);
                MessageBox.Show(this, ex.Message, "Conferir personalizado", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { _busy = false; UpdateButtons(); }
        }
    }
}
