/*
 * Builds one personalization row per item of an imported label batch and classifies each one
 * through PersonalizationClassifier. Each row carries a key that identifies the item and a
 * signature of its content. Rows are stored as a versioned JSON snapshot, at a path derived from
 * the store and the batch's source hash. Restore copies earlier manual choices onto freshly built
 * rows, but only where both key and signature still match. A review mark survives only while the
 * template files hash to the value recorded at review time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using WinForms = System.Windows.Forms;

namespace VeltaTra
{
    internal static class LotPersonalization
    {
        /// <summary>
        /// Converts the SHA-256 digest to lowercase hex and strips BitConverter's dashes, giving 64
        /// characters.
        /// </summary>
        internal static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }

        internal static List<LotPersonalizationRow> Build(LabelProductionImport import, string store, Func<string, StoreSkuMapping> find)
        {
            // Delegates with an empty rule list, so no SKU rule can match any row.
            return Build(import, store, find, new List<PersonalizationSkuRule>());
        }

        internal static List<LotPersonalizationRow> Build(LabelProductionImport import, string store, Func<string, StoreSkuMapping> find, List<PersonalizationSkuRule> rules)
        {
            if(import == null || import.Data == null) throw new InvalidDataException("Importe primeiro as etiquetas organizadas.");
            var result = new List<LotPersonalizationRow>();
            // Detects duplicate item keys within the batch; a duplicate aborts the whole build.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var order in import.Data.orders)
                for(int item = 0; item < order.items.Count; item++)
                {
                    var current = order.items[item];
                    var map = find(LabelProductionJsonService.SyntheticSku(current.model, current.theme));
                    // Prefers the marketplace order id and falls back to the internal orderId when
                    // it is blank.
                    var id = String.IsNullOrWhiteSpace(order.marketplaceOrderId) ? order.orderId : order.marketplaceOrderId;
                    // The key uses the zero-based item index, while the row displays item+1.
                    // Newline separators keep adjacent fields from merging, so store "A" plus
                    // marketplace "BC" differs from "AB" plus "C".
                    var key = Hash(store + "\n" + order.marketplace + "\n" + id + "\n" + order.upsellerId + "\n" + item);
                    if(!used.Add(key)) throw new InvalidDataException("Há identificação de item repetida no lote.");
                    // The signature covers the item's content and quantities, so any change to
                    // them makes Restore ignore saved data for that row.
                    var signature = Hash(new JavaScriptSerializer().Serialize(new object[]{id,order.upsellerId,order.marketplace,item,current.sku,current.model,current.theme,current.kitsOrdered,current.kitUnits,current.totalUnits,current.rawSource,current.confidence}));
                    // Units reads totalUnits.Value, so every item must have a total unit count or
                    // this throws.
                    var row = new LotPersonalizationRow{ Key=key,Signature=signature,Order=id,Up=order.upsellerId,Marketplace=order.marketplace,Item=item+1,OriginalPage=order.sourcePage,OrganizedPage=order.page,Sku=current.sku,Model=current.model,Theme=current.theme,Kits=current.kitsOrdered,UnitsPerKit=current.kitUnits,Units=current.totalUnits.Value,ProductText=PersonalizationClassifier.ProductText(current) };
                    // Rules are tried in list order and the first match wins.
                    PersonalizationClassifier.Classify(row, map, rules.FirstOrDefault(r => PersonalizationClassifier.Matches(r, store, row)));
                    result.Add(row);
                }
            return result;
        }

        internal static string StatePath(LabelProductionImport import, string store)
        {
            // Expects import and its Data to be non-null; unlike Build, there is no guard here.
            var source = import.Data.sourceFileHash;
            if(String.IsNullOrWhiteSpace(source)) throw new InvalidDataException("O lote não possui identificação de origem.");
            var root=EvaluationDemo.Enabled ? EvaluationDemo.DataRoot : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LotePrintIntegracaoTeste");
            // Each store and source-file pair gets its own snapshot file.
            return Path.Combine(root,"personalizacao-lotes",Hash(store+"\n"+source)+".json");
        }

        internal static void Restore(List<LotPersonalizationRow> rows, LotPersonalizationSnapshot saved, string store, string sourceHash)
        {
            // Rejects a snapshot saved for another store, batch or format version.
            if(saved==null || saved.Version!=1 || saved.Store!=store || saved.SourceHash!=sourceHash || saved.Rows==null) throw new InvalidDataException("O arquivo de personalização pertence a outro lote ou versão.");
            // ToDictionary throws if the saved rows contain the same key twice, ignoring case.
            var byKey=saved.Rows.ToDictionary(r=>r.Key,StringComparer.OrdinalIgnoreCase);
            foreach(var row in rows)
            {
                LotPersonalizationRow old;
                // Rows that are new or whose content changed keep their fresh classification.
                if(!byKey.TryGetValue(row.Key,out old)||old.Signature!=row.Signature) continue;
                // For Shopee, a route previously set by hand or linked to a template overrides the
                // new classification and is marked manual.
                if(PersonalizationClassifier.IsShopee(row.Marketplace) && (old.ManualClassification || !String.IsNullOrWhiteSpace(old.Template)))
                {row.Route=old.Route;row.ManualClassification=true;row.ClassificationSource="Conferência manual deste item";}
                // Personal data is copied back only when the row's route is now Personalizado.
                if(row.Route=="Personalizado"){row.Name=old.Name;row.Age=old.Age;row.AgeUnit=old.AgeUnit;row.Template=old.Template;row.StandardTemplate=old.StandardTemplate;row.OrderSpecific=old.OrderSpecific;row.Observation=old.Observation;row.PersonalizationSource=old.PersonalizationSource;}
                // Review is reset by default. It is restored only if the template files still hash
                // to the reviewed value; a load or hash failure leaves it false.
                row.Reviewed=false;
                if(old.OrderSpecific && old.Reviewed && File.Exists(row.Template))
                    try { if(TemplateHash(row.Template,PersonalizationTemplate.Load(row.Template))==old.ReviewedTemplateHash){row.Reviewed=true;row.ReviewedTemplateHash=old.ReviewedTemplateHash;} } catch { row.Reviewed=false; }
            }
        }

        internal static void Save(string path, List<LotPersonalizationRow> rows, string store, string hash)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var serializer=new JavaScriptSerializer{MaxJsonLength=8*1024*1024};
            var json=serializer.Serialize(new LotPersonalizationSnapshot{Version=1,Store=store,SourceHash=hash,Rows=rows});
            // Writes to a unique temp file flushed to disk, then swaps it in, keeping a .bak of
            // the previous file. The finally block deletes the temp file if the swap did not
            // happen.
            var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            try { using (var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write)){var bytes=Encoding.UTF8.GetBytes(json);f.Write(bytes,0,bytes.Length);f.Flush(true);} if(File.Exists(path))File.Replace(temp,path,path+".bak",true);else File.Move(temp,path); }
            finally { if(File.Exists(temp))File.Delete(temp); }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure throws with a user-facing message.
        /// </summary>
        internal static void ValidateForPreview(LotPersonalizationRow row, PersonalizationTemplate template)
        {
            if(!String.Equals(row.Marketplace,"Shopee",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A personalização desta etapa é somente para pedidos identificados como Shopee.");
            if(row.Route!="Personalizado") throw new InvalidDataException("Classifique este item como personalizado.");
            // The name must be 1 to 80 characters with no separators, meaning one name per
            // artwork.
            if(String.IsNullOrWhiteSpace(row.Name)||row.Name.Length>80||row.Name.IndexOfAny(new [] {'/',';','\n','\r'})>=0) throw new InvalidDataException("Preencha um nome por arte. Vários nomes precisam de divisão por pessoa em uma próxima etapa.");
            // Age is required only when the template shows an Idade field, and it must be between
            // 0 and 120.
            if(template.Fields.Any(f=>f.Visible&&f.Kind=="Idade")){int age;if(!int.TryParse(row.Age,out age)||age<0||age>120)throw new InvalidDataException("Este modelo requer idade numérica válida.");}
            if(!File.Exists(template.BasePdf)) throw new InvalidDataException("O PDF base do modelo não foi encontrado.");
            if(!template.Fields.Any(f=>f.Visible&&f.Kind=="Nome")) throw new InvalidDataException("Escolha um modelo do Studio com campo de nome visível.");
        }

        internal static string TemplateHash(string path, PersonalizationTemplate template)
        {
            // Hashes the template file, its base PDF and each visible image once, ignoring case.
            // The hex digests are then concatenated and hashed again, and a missing file throws.
            var files=new List<string>{path,template.BasePdf};
            files.AddRange(template.Fields.Where(f=>f.Visible&&f.Kind=="Imagem").Select(f=>f.ImagePath));
            var data=new StringBuilder();foreach(var file in files.Distinct(StringComparer.OrdinalIgnoreCase)) using(var sha=SHA256.Create())using(var input=File.OpenRead(file))data.Append(BitConverter.ToString(sha.ComputeHash(input)));
            return Hash(data.ToString());
        }
    }
}
