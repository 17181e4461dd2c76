/*
 * Checks the PDF services against small PDFs that TestPdf writes into a temporary folder owned by
 * one test instance. The tests cover page counting, thumbnail and rotated-preview rendering by
 * sampling pixels, personalization output, extraction of an embedded production JSON, and refusal
 * of missing, corrupt or conflicting files. Dispose removes the folder afterwards.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

namespace VeltaTra.Tests
{
    public class PdfJobsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the GUID gives each test its own folder;
        /// TestPdf.Save or the test itself creates it on first write.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "LotePrintTests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The existence check matters because a test may finish without ever creating the folder.
        /// </summary>
        public void Dispose() { if (Directory.Exists(_folder)) Directory.Delete(_folder, true); }

        [Fact]
        public void PageCountAndThumbnailOfAPdf()
        {
            // PDF coordinates start at the bottom-left, so a 595×421 box on an A4 page paints its
            // lower half; the accented file name exercises non-ASCII paths.
            string pdf = new TestPdf().AddPage().Box(0, 0, 595, 421).AddPage().Save(Path.Combine(_folder, "duas paginas ção.pdf"));
            Assert.Equal(2, PdfPrintService.GetPageCount(pdf));
            using (Bitmap thumbnail = PdfPrintService.RenderThumbnail(pdf, 842, 842))
            {
                // A4 fitted in 842×842 keeps its proportions: the lower half is the painted box.
                Assert.Equal(new Size(595, 842), thumbnail.Size);
                // Row 100 lies in the upper, unpainted half and row 700 in the lower, painted
                // half.
                Assert.Equal(Color.White.ToArgb(), thumbnail.GetPixel(300, 100).ToArgb());
                Assert.NotEqual(Color.White.ToArgb(), thumbnail.GetPixel(300, 700).ToArgb());
            }
        }

        [Fact]
        public void SeparationPreviewRendersARotatedPage()
        {
            // Page 2 is painted only on its left half; turned 90 degrees that half lands on top.
            string pdf = new TestPdf().AddPage().AddPage().Box(0, 0, 297, 842).Save(Path.Combine(_folder, "etiquetas.pdf"));
            // Requests page 2 in a 400×300 box with a 90-degree turn.
            using (Bitmap preview = PdfPagePreviewRenderer.Render(pdf, 2, 400, 300, 90))
            {
                Assert.Equal(new Size(400, 300), preview.Size);
                Assert.NotEqual(Color.White.ToArgb(), preview.GetPixel(200, 100).ToArgb());
                Assert.Equal(Color.White.ToArgb(), preview.GetPixel(200, 200).ToArgb());
            }
            // A page past the end yields null rather than an exception.
            Assert.Null(PdfPagePreviewRenderer.Render(pdf, 3, 400, 300, 0));
        }

        [Fact]
        public void PageCountRefusesMissingAndUnreadableFiles()
        {
            // Runs before the folder exists, so the file is certainly absent.
            Assert.Throws<FileNotFoundException>(() => PdfPrintService.GetPageCount(Path.Combine(_folder, "nao-existe.pdf")));
            Directory.CreateDirectory(_folder);
            string broken = Path.Combine(_folder, "quebrado.pdf");
            File.WriteAllText(broken, "isto não é um PDF");
            Assert.Throws<InvalidDataException>(() => PdfPrintService.GetPageCount(broken));
        }

        [Fact]
        public void GenerateWritesOneA4PageOnABlankBase()
        {
            var template = PersonalizationTemplate.Default();
            template.BasePdf = new TestPdf().AddPage().Save(Path.Combine(_folder, "base.pdf"));
            string output = Path.Combine(_folder, "saida.pdf");
            // Asking for exactly 595×842 on an A4 result should give that size back unscaled.
            PersonalizationService.Generate(template, "Ana", "5", "anos", output);
            Assert.Equal(1, PdfPrintService.GetPageCount(output));
            using (Bitmap page = PdfPrintService.RenderThumbnail(output, 595, 842)) Assert.Equal(new Size(595, 842), page.Size);
            // Writing the output over the template's own base PDF is refused.
            Assert.Throws<InvalidDataException>(() => PersonalizationService.Generate(template, "Ana", "5", "anos", template.BasePdf));
        }

        [Fact]
        public void EmbeddedProductionJsonIsExtracted()
        {
            byte[] json = Encoding.UTF8.GetBytes("{\"version\":1}");
            // The unrelated attachment comes first, so extraction has to pick the file by name,
            // not by position.
            string pdf = new TestPdf().AddPage().Attach("outro.txt", new byte[] { 65 }).Attach("LotePrint-Producao.json", json).Save(Path.Combine(_folder, "organizado.pdf"));
            string extracted = LabelProductionJsonService.ExtractEmbeddedProductionJson(pdf);
            // The result is a path whose bytes must match the attached JSON exactly.
            Assert.Equal(json, File.ReadAllBytes(extracted));
            Assert.Null(LabelProductionJsonService.ExtractEmbeddedProductionJson(new TestPdf().AddPage().Save(Path.Combine(_folder, "sem-anexo.pdf"))));
        }

        [Fact]
        public void RuleStoreRefusesAnUnreadableFile()
        {
            Directory.CreateDirectory(_folder);
            string path = Path.Combine(_folder, "vinculo-sku.json");
            File.WriteAllText(path, "{ corrompido");
            var store = new PersonalizationRuleStore(path);
            Assert.Throws<InvalidDataException>(() => store.Read());
            // Set fails too instead of replacing the corrupt content, which the next assertion
            // confirms.
            Assert.Throws<InvalidDataException>(() => store.Set("Loja", new LotPersonalizationRow { Sku = "SKU-1", Marketplace = "Shopee" }, "Comum", null));
            Assert.Equal("{ corrompido", File.ReadAllText(path));
        }
    }
}
