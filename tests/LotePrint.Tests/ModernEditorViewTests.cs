using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace VeltaTra.Tests
{
    /// <summary>
    /// The editor view is loose XAML read by ModernEditorWindow through FindName. WPF cannot run
    /// under Mono, so the embedded resource is checked as XML: every name the code looks up, with
    /// the element type and the parent shapes the code casts.
    /// </summary>
    public class ModernEditorViewTests
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        [Fact]
        public void EmbeddedViewHasEveryNamedElementTheEditorUses()
        {
            // BrandAssets lives in LotePrint.exe too; the editor type itself does not load under Mono.
            XDocument doc;
            using (Stream stream = typeof(BrandAssets).Assembly.GetManifestResourceStream("LotePrint.ModernEditor.xaml"))
            {
                Assert.NotNull(stream);
                doc = XDocument.Load(stream);
            }
            Assert.Equal("DockPanel", doc.Root.Name.LocalName);
            Assert.Null(doc.Root.Attribute(X + "Class"));
            Dictionary<string, XElement> named = doc.Descendants().Where(e => e.Attribute(X + "Name") != null)
                .ToDictionary(e => (string)e.Attribute(X + "Name"));

            var types = new Dictionary<string, string>
            {
                { "Page", "Canvas" }, { "StageScroll", "ScrollViewer" }, { "Layers", "ListBox" }, { "Workspace", "Grid" },
                { "LayerColumn", "ColumnDefinition" }, { "InspectorColumn", "ColumnDefinition" }, { "Properties", "StackPanel" },
                { "QuickTools", "WrapPanel" }, { "Font", "ComboBox" }, { "QuickFont", "ComboBox" }, { "QuickEffect", "ComboBox" },
                { "Unit", "ComboBox" }, { "Printer", "ComboBox" }, { "Bold", "CheckBox" }, { "Italic", "CheckBox" },
                { "Shadow", "CheckBox" }, { "Guides", "CheckBox" }, { "Approval", "CheckBox" }, { "EffectOffset", "Slider" },
                { "EffectDirection", "Slider" }, { "EffectThickness", "Slider" }, { "EffectOpacity", "Slider" }, { "Opacity", "Slider" },
                { "Status", "TextBlock" }, { "ZoomLabel", "TextBlock" }, { "DocumentTitle", "TextBlock" },
            };
            foreach (string box in "LayerTitle LayerText FontSize OutlineWidth PosX PosY LayerWidth LayerHeight Rotation QuickSize Copies CustomerName CustomerAge".Split(' '))
                types.Add(box, "TextBox");
            foreach (string button in ("AddName AddAge AddText AddRect AddEllipse AddImage Duplicate Delete Undo Redo LayerUp LayerDown ToggleLock ToggleVisible Group Ungroup " +
                "CenterX CenterY ZoomIn ZoomOut Fit ApplyProperties FillColor StrokeColor QuickFill QuickOutline QuickEdit ShadowColor SizeUp SizeDown " +
                "OpenModel SaveModel ChooseBase Export Print Preferences").Split(' '))
                types.Add(button, "Button");
            foreach (KeyValuePair<string, string> pair in types)
            {
                Assert.True(named.ContainsKey(pair.Key), "missing " + pair.Key);
                Assert.Equal(pair.Value, named[pair.Key].Name.LocalName);
            }

            System.Func<string, string> parent = name => named[name].Parent.Name.LocalName;
            Assert.Equal("ScrollViewer", parent("Properties"));
            Assert.Equal("StackPanel", parent("SaveModel"));
            Assert.Equal("WrapPanel", parent("Unit"));
            Assert.Equal("StackPanel", parent("Status"));
            Assert.Equal("StackPanel", parent("QuickTools"));
            Assert.Equal("Border", named["QuickTools"].Parent.Parent.Name.LocalName);
            Assert.Same(named["StageScroll"], named["Page"].Parent);
            Assert.Same(named["Workspace"], named["InspectorColumn"].Parent.Parent);
            // The inspector (a Border in column 2) is removed at start-up; the first Grid child is
            // the toolbar whose first TextBlock becomes the hint line.
            List<XElement> workspace = named["Workspace"].Elements().ToList();
            Assert.Contains(workspace, e => e.Name.LocalName == "Border" && (string)e.Attribute("Grid.Column") == "2");
            Assert.Contains(workspace.First(e => e.Name.LocalName == "Grid").Elements(), e => e.Name.LocalName == "TextBlock");
            // Bold and italic are inserted at indexes 3 and 4; the first TextBlock is the title.
            Assert.True(named["QuickTools"].Elements().Count() >= 3);
            Assert.Equal("TextBlock", named["QuickTools"].Elements().First().Name.LocalName);
            Assert.Equal(4, named["QuickEffect"].Elements().Count());
            Assert.All(named["Unit"].Elements(), e => Assert.Equal("ComboBoxItem", e.Name.LocalName));
            Assert.Equal("anos", (string)named["Unit"].Elements().First().Attribute("Content"));
            Assert.Equal("Extended", (string)named["Layers"].Attribute("SelectionMode"));
            Assert.Equal("595", (string)named["Page"].Attribute("Width"));
            Assert.Equal("842", (string)named["Page"].Attribute("Height"));
            Assert.NotNull(named["Page"].Attribute("Background"));
        }
    }
}
