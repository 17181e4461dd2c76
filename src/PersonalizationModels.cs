/*
 * Models a print template of positioned text and image fields over a base PDF, saves and loads it
 * as XML, and provides layout helpers for it. Load turns relative paths into absolute ones against
 * the XML file's folder, and Save turns them back into relative ones on a copy, so a loaded model
 * carries absolute paths. The layout helpers measure text through PersonalizationService.TextPath
 * and check it against a 595 by 842 page. Link ties an age field to a unit field with a shared id.
 * Apply then places the unit beside its number, and ReleaseAgeUnitEditing removes the tie again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace VeltaTra {
    /// <summary>
    /// Colors are stored as ARGB ints. The constructor defaults apply to fields created in code and
    /// to any property missing from loaded XML, because XmlSerializer runs this constructor before
    /// setting the elements it finds. Those defaults are a 65% minimum scale, bold Arial Black,
    /// full opacity, placeholder text, and a brown shadow at 2,2 that stays off until Shadow is
    /// set.
    /// </summary>
    public sealed class PersonalizationField { public string Title { get; set; } public string Kind { get; set; } public float X { get; set; } public float Y { get; set; } public float Width { get; set; } public float Height { get; set; } public float FontSize { get; set; } public float LetterSpacing { get; set; } public bool UnitHorizontal { get; set; } public float Rotation { get; set; } public string FontName { get; set; } public int FillColor { get; set; } public int OutlineColor { get; set; } public float OutlineWidth { get; set; } public bool Bold { get; set; } public bool Italic { get; set; } public bool Visible { get; set; } public bool Locked { get; set; } public string Text { get; set; } public string ImagePath { get; set; } public float Opacity { get; set; } public bool Shadow { get; set; } public float ShadowX { get; set; } public float ShadowY { get; set; } public int ShadowColor { get; set; } public float ShadowOutlineWidth { get; set; } public float ShadowOpacity { get; set; } public string GroupId { get; set; } public string AgeUnitLink { get; set; } public string AgeUnitSide { get; set; } public float AgeUnitGap { get; set; } public float MinimumScalePercent { get; set; } public PersonalizationField() { MinimumScalePercent = 65; FontName = "Arial Black"; Bold = true; Visible = true; Opacity = 100; ShadowX = 2; ShadowY = 2; ShadowOpacity = 100; ShadowColor = Color.FromArgb(70,45,30).ToArgb(); Text = "Texto"; }
        /// <summary>
        /// Returning Title lets controls that show items through ToString list fields by title.
        /// </summary>
        public override string ToString() { return Title; } }
    /// <summary>
    /// The preview strings are sample name, age and unit values, and the cut guide's scale and
    /// opacity are percentages with defaults of 100 and 65.
    /// </summary>
    public sealed class PersonalizationTemplate { public string Name { get; set; } public string BasePdf { get; set; } public string Sku { get; set; } public string PreviewName { get; set; } public string PreviewAge { get; set; } public string PreviewUnit { get; set; } public string CutGuidePath { get; set; } public bool ShowCutGuide { get; set; } public float CutGuideX { get; set; } public float CutGuideY { get; set; } public float CutGuideScale { get; set; } public float CutGuideRotation { get; set; } public float CutGuideOpacity { get; set; } public List<PersonalizationField> Fields { get; set; } public PersonalizationTemplate() { Fields = new List<PersonalizationField>(); PreviewName="Lucas"; PreviewAge="9"; PreviewUnit="anos"; CutGuideScale=100f; CutGuideOpacity=65f; }
        /// <summary>
        /// Builds six fields, a name, an age and a unit for each of the lateral and frontal faces.
        /// The unit fields are only 8 wide and 31 tall, and BasePdf points into a "modelos" folder
        /// under the application's base directory.
        /// </summary>
        public static PersonalizationTemplate Default() { var t = new PersonalizationTemplate { Name="Bob Esponja - Maleta A4", Sku="", BasePdf=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"modelos","Bob Esponja - Maleta - Base.pdf") }; t.Fields.Add(Field("Nome lateral","Nome",151,670,180,48,48,Color.White,Color.FromArgb(0,180,168),.7f)); t.Fields.Add(Field("Nome frontal","Nome",151,309,180,48,48,Color.White,Color.FromArgb(0,180,168),.7f)); t.Fields.Add(Field("Idade lateral","Idade",390,496,48,66,66,Color.FromArgb(247,222,0),Color.White,0)); t.Fields.Add(Field("Idade frontal","Idade",397,136,48,66,66,Color.FromArgb(247,222,0),Color.White,0)); t.Fields.Add(Field("Unidade lateral","Unidade",390,466,8,31,8,Color.FromArgb(247,222,0),Color.White,0)); t.Fields.Add(Field("Unidade frontal","Unidade",397,106,8,31,8,Color.FromArgb(247,222,0),Color.White,0)); return t; }
        /// <summary>
        /// Every field made here gets Rotation -90, and stroke becomes OutlineWidth.
        /// </summary>
        private static PersonalizationField Field(string title,string kind,float x,float y,float w,float h,float size,Color fill,Color outline,float stroke) { return new PersonalizationField{Title=title,Kind=kind,X=x,Y=y,Width=w,Height=h,FontSize=size,Rotation=-90,FillColor=fill.ToArgb(),OutlineColor=outline.ToArgb(),OutlineWidth=stroke}; }
        /// <summary>
        /// Only non-blank, non-rooted paths are rewritten, each combined with the folder of the XML
        /// file. For example, "base.pdf" in C:\t\x.xml becomes C:\t\base.pdf.
        /// </summary>
        public static PersonalizationTemplate Load(string path) { PersonalizationTemplate t; using (var f=File.OpenRead(path)) t=(PersonalizationTemplate)new XmlSerializer(typeof(PersonalizationTemplate)).Deserialize(f); var folder=Path.GetDirectoryName(Path.GetFullPath(path)); if(!string.IsNullOrWhiteSpace(t.BasePdf)&&!Path.IsPathRooted(t.BasePdf))t.BasePdf=Path.Combine(folder,t.BasePdf); if(!string.IsNullOrWhiteSpace(t.CutGuidePath)&&!Path.IsPathRooted(t.CutGuidePath))t.CutGuidePath=Path.Combine(folder,t.CutGuidePath); foreach(var field in t.Fields)if(!string.IsNullOrWhiteSpace(field.ImagePath)&&!Path.IsPathRooted(field.ImagePath))field.ImagePath=Path.Combine(folder,field.ImagePath); return t; }
        /// <summary>
        /// Serializing and reading back gives a separate copy, so making paths relative never
        /// alters this instance. The folder ends with a separator, so C:\t\ turns C:\t\pdf\a.pdf
        /// into pdf\a.pdf while leaving C:\tx\a.pdf absolute. The XML goes first to a uniquely
        /// named temp file, created with CreateNew and flushed to disk. File.Replace then swaps it
        /// in and keeps the previous file as .bak, or Move is used when no file exists yet. The
        /// finally block removes the temp file if neither step consumed it.
        /// </summary>
        public void Save(string path) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))); var s=new XmlSerializer(typeof(PersonalizationTemplate)); PersonalizationTemplate portable; using(var memory=new MemoryStream()){ s.Serialize(memory,this); memory.Position=0; portable=(PersonalizationTemplate)s.Deserialize(memory);} var folder=Path.GetDirectoryName(Path.GetFullPath(path)).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; if(portable.BasePdf!=null&&portable.BasePdf.StartsWith(folder,StringComparison.OrdinalIgnoreCase))portable.BasePdf=portable.BasePdf.Substring(folder.Length); if(portable.CutGuidePath!=null&&portable.CutGuidePath.StartsWith(folder,StringComparison.OrdinalIgnoreCase))portable.CutGuidePath=portable.CutGuidePath.Substring(folder.Length); foreach(var field in portable.Fields)if(field.ImagePath!=null&&field.ImagePath.StartsWith(folder,StringComparison.OrdinalIgnoreCase))field.ImagePath=field.ImagePath.Substring(folder.Length); var full=Path.GetFullPath(path); var temporary=full+"."+Guid.NewGuid().ToString("N")+".tmp"; using(var file=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write)) { s.Serialize(file,portable); file.Flush(true); } try { if(File.Exists(full)) File.Replace(temporary,full,full+".bak",true); else File.Move(temporary,full); } finally { if(File.Exists(temporary)) File.Delete(temporary); } }
            }
    /// <summary>
    /// These helpers keep no state and edit the passed template's fields in place.
    /// </summary>
    internal static class PersonalizationLayout {
        internal static void ReleaseAgeUnitEditing(PersonalizationTemplate model) {
            // A group counts as an age-unit pair when its members include at least one "Idade" and
            // one "Unidade" field.
            var connectedGroups = model.Fields.Where(f=>!String.IsNullOrEmpty(f.GroupId)).GroupBy(f=>f.GroupId).Where(g=>g.Any(f=>f.Kind=="Idade")&&g.Any(f=>f.Kind=="Unidade")).Select(g=>g.Key).ToArray();
            // Linked fields and members of paired groups lose their GroupId, other groups are
            // kept, and every field's link is cleared.
            foreach(PersonalizationField field in model.Fields) { if(!String.IsNullOrEmpty(field.AgeUnitLink)||connectedGroups.Contains(field.GroupId)){field.GroupId="";} field.AgeUnitLink=""; }
        }

        internal static PersonalizationTemplate Clone(PersonalizationTemplate model)
        {
            // Makes a deep copy by XML round trip, which keeps every public read/write property,
            // and those are all these types have.
            using (var memory = new MemoryStream())
            {
                var serializer = new XmlSerializer(typeof(PersonalizationTemplate));
                serializer.Serialize(memory, model);
                memory.Position = 0;
                return (PersonalizationTemplate)serializer.Deserialize(memory);
            }
        }

        internal static RectangleF Bounds(PersonalizationField f, string name, string age, string unit)
        {
            using (var path = PersonalizationService.TextPath(f, name, age, unit, 842d))
            {
                var bounds = path.GetBounds();
                // Half the outline width is added on each side, with a negative width treated as
                // 0. An outline of .7 grows each edge by .35.
                bounds.Inflate(Math.Max(0, f.OutlineWidth) / 2f, Math.Max(0, f.OutlineWidth) / 2f);
                if (f.Shadow)
                {
                    // The shadow starts from the raw path bounds rather than the outline-inflated
                    // ones, then is shifted by the shadow offset and grown by half the shadow
                    // outline.
                    var shadow = path.GetBounds();
                    shadow.Offset(f.ShadowX, f.ShadowY);
                    shadow.Inflate(f.ShadowOutlineWidth / 2f, f.ShadowOutlineWidth / 2f);
                    bounds = RectangleF.Union(bounds, shadow);
                }
                return bounds;
            }
        }

        /// <summary>
        /// Moves each visible linked unit so it sits AgeUnitGap outside the matching number's edge
        /// and is centred on the other axis. Example, side right: number Right 100, gap 4, unit
        /// Left 90 gives shiftX 14, so the unit's Left lands on 104.
        /// </summary>
        internal static void Apply(PersonalizationTemplate model, string name, string age, string unit)
        {
            // Only visible, linked unit fields are placed, and each placement reads the number's
            // current bounds.
            foreach (PersonalizationField label in model.Fields.Where(f=>f.Visible&&f.Kind=="Unidade"&&!String.IsNullOrEmpty(f.AgeUnitLink)))
            {
                // SingleOrDefault throws if two visible age fields share one link, and a hidden or
                // missing number leaves the unit where it is.
                PersonalizationField number=model.Fields.SingleOrDefault(f=>f.Visible&&f.Kind=="Idade"&&f.AgeUnitLink==label.AgeUnitLink);
                if(number==null) continue;
                // Both boxes come from the preview strings passed in, so the placement depends on
                // the actual text.
                RectangleF numberBounds=Bounds(number,name,age,unit), labelBounds=Bounds(label,name,age,unit);
                // shiftX and shiftY are deltas added to the field position, not coordinates. Any
                // side other than left, right or above is treated as below.
                float gap=Math.Max(0,label.AgeUnitGap), shiftX=0, shiftY=0;
                if(label.AgeUnitSide=="left"){ shiftX=numberBounds.Left-gap-labelBounds.Right; shiftY=(numberBounds.Top+numberBounds.Height/2f)-(labelBounds.Top+labelBounds.Height/2f); }
                else if(label.AgeUnitSide=="right"){ shiftX=numberBounds.Right+gap-labelBounds.Left; shiftY=(numberBounds.Top+numberBounds.Height/2f)-(labelBounds.Top+labelBounds.Height/2f); }
                else if(label.AgeUnitSide=="above"){ shiftY=numberBounds.Top-gap-labelBounds.Bottom; shiftX=(numberBounds.Left+numberBounds.Width/2f)-(labelBounds.Left+labelBounds.Width/2f); }
                else { shiftY=numberBounds.Bottom+gap-labelBounds.Top; shiftX=(numberBounds.Left+numberBounds.Width/2f)-(labelBounds.Left+labelBounds.Width/2f); }
                // Only the unit moves, and the number keeps its position.
                label.X += shiftX; label.Y += shiftY;
            }
        }

        internal static void Link(PersonalizationField number,PersonalizationField label)
        {
            // One fresh id serves as both link and group id, which is the combination
            // ReleaseAgeUnitEditing recognizes.
            var id=Guid.NewGuid().ToString("N"); number.AgeUnitLink=label.AgeUnitLink=id; number.GroupId=label.GroupId=id;
            // The side follows the larger axis of the offset, and a tie goes vertical. With the
            // defaults, number 390,496 and unit 390,466 give dx 0 and dy -30, so the side is
            // "above".
            float dx=label.X-number.X, dy=label.Y-number.Y; label.AgeUnitSide=Math.Abs(dx)>Math.Abs(dy)?(dx<0?"left":"right"):(dy<0?"above":"below"); label.AgeUnitGap=4;
        }

        internal static List<string> Check(PersonalizationTemplate model,string name,string age,string unit)
        {
            List<string> problems=new List<string>();
            // Only text kinds are checked, and hidden fields are skipped.
            foreach(PersonalizationField field in model.Fields.Where(f=>f.Visible&&(f.Kind=="Nome"||f.Kind=="Idade"||f.Kind=="Unidade"||f.Kind=="Texto")))
            {
                try {
                    RectangleF bounds=Bounds(field,name,age,unit);
                    // The limits are 595 by 842, and the box includes outline and shadow.
                    if(bounds.Left<0||bounds.Top<0||bounds.Right>595||bounds.Bottom>842)problems.Add(field.Title+": ultrapassa a página (incluindo efeitos).");
                    // The probe is a cloned copy, so widening its box to 10000 and clearing
                    // rotation never touches the real field. Its path bounds then act as the
                    // text's size before fitting into the field's box.
                    PersonalizationField probe=Clone(new PersonalizationTemplate{Fields=new List<PersonalizationField>{field}}).Fields[0]; probe.Width=probe.Height=10000; probe.Rotation=0;
                    // Example: width 180 with outline .7 leaves 178.6. A text 300 wide then gives
                    // a ratio of about .595, which is 59.5% and below 65, so a problem is
                    // reported. The 0.01 margin absorbs rounding at the limit.
                    using(GraphicsPath raw=PersonalizationService.TextPath(probe,name,age,unit,842d)) { var fullBounds=raw.GetBounds(); float effects=Math.Max(0,field.OutlineWidth)*2f; double automatic=Math.Min(1,Math.Min(Math.Max(1,field.Width-effects)/fullBounds.Width,Math.Max(1,field.Height-effects)/fullBounds.Height)); if(automatic*100+0.01<field.MinimumScalePercent)problems.Add(field.Title+": texto ficou pequeno demais. Amplie a área ou ajuste a fonte."); }
                } catch(Exception x) { problems.Add(field.Title+": "+x.Message); }
            }
            return problems;
        }
    }
}
