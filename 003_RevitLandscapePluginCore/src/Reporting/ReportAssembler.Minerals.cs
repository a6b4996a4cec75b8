/*
 * Builds the phosphorus, potassium and iron section of the report. It groups plant results into
 * matrix rows, splits them into pages by paper size, and adds a table that explains each flagged
 * rating. Each sheet it creates is linked to the sheet before it through _continuations, starting
 * from the lastTable passed in. Ratings of Watch or LikelyShort are also added to _issues with a
 * priority and a colour mark.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Text.RegularExpressions;
using RevitLandscapePlugin.Core.Models; using RevitLandscapePlugin.Core.Nutrient;
using RevitLandscapePlugin.Core.Tolerance; namespace RevitLandscapePlugin.Core.Reporting {
    public sealed partial class ReportAssembler {
        private void BuildMinerals(ReportText.SectionDef section, List<NutrientNeedResult> results, Dictionary<string,object> lastTable){
            // A result missing any one of the three assessments is left out of this section
            // entirely.
            var plants=results.Where(r=>r.Phosphorus!=null && r.Potassium!=null && r.Iron!=null).ToList();
            // An empty list gets a single empty table and an
            // early return, still chained after lastTable.
            if(plants.Count==0){
                var sheets=TableSheets(section,new List<Dictionary<string,object>>{Col("Plant",false)},new List<Dictionary<string,object>>(),"Phosphorus, potassium and iron","Phosphorus, potassium and iron are not rated","Enter the soil test (phosphorus, potassium, pH) and the irrigation water bicarbonate in the Site Soil & Water Profile, and rate each species' needs in the Plant Library.");
                if(lastTable!=null) _continuations.Add((lastTable,sheets[0])); return;
            }
            // The key joins species id, zone and the three status digits. Every member of a group
            // therefore shares its ratings, so g.First() stands for the whole group. The same
            // species in two zones gives two rows. An instance missing from _byId groups under an
            // empty species id. Groups are ordered by common name, ignoring case, then by the
            // worst status's integer value, highest first.
            var groups=plants.GroupBy(r=>{PlantInstanceDefinition q;return (_byId.TryGetValue(r.InstanceId,out q)?q.SpeciesId:string.Empty)+"|"+r.ZoneName+"|"+((int)r.Phosphorus.Status).ToString()+((int)r.Potassium.Status).ToString()+((int)r.Iron.Status).ToString();}).OrderBy(g=>{PlantInstanceDefinition q;return CommonName(_byId.TryGetValue(g.First().InstanceId,out q)?q.SpeciesId:string.Empty);},StringComparer.OrdinalIgnoreCase).ThenByDescending(g=>(int)MineralStatusAnalyzer.Worst(new[]{g.First().Phosphorus,g.First().Potassium,g.First().Iron})).ToList();
            var rows=new List<(Dictionary<string,object> Cells, List<Dictionary<string,object>> Reasons)>();
            foreach(var g in groups){var r=g.First();PlantInstanceDefinition pl;var sp=_byId.TryGetValue(r.InstanceId,out pl)?pl.SpeciesId:string.Empty;var ids=CompactIds(g.Select(x=>x.InstanceId).OrderBy(i=>i).ToList(),4);
                var inputs=new[]{r.Phosphorus,r.Potassium,r.Iron};
                // The overall badge is the worst of the three ratings.
                var cells=inputs.Select(a=>{var t=MineralBadge(a.Status);return D(("status",t.Item1),("label",t.Item2),("estimated",false));}).ToList(); var b=MineralBadge(MineralStatusAnalyzer.Worst(inputs));
                var cellObj=D(("species",D(("common",CommonName(sp)),("scientific",Scientific(sp)))),("plantIds",ids),("cells",cells),("overall",D(("status",b.Item1),("label",b.Item2)))); var reasons=new List<Dictionary<string,object>>();
                // Only Watch and LikelyShort ratings add an explanation row and an issue.
                // LikelyShort gets priority 35 and a red mark, and Watch gets 75 and a yellow
                // mark. Every other status, NoData included, adds neither.
                foreach(var a in inputs) if(a.Status==MineralStatus.Watch || a.Status==MineralStatus.LikelyShort) { var bb=MineralBadge(a.Status);reasons.Add(D(("status",bb.Item1),("label",bb.Item2),("plant",CommonName(sp)+" "+ids),("factor",a.Nutrient),("text",a.Reason)));_issues.Add(new Issue{Priority=a.Status==MineralStatus.LikelyShort?35:75,Plant=CommonName(sp)+" "+ids,Species=CommonName(sp),Ids=g.Select(x=>x.InstanceId).ToList(),Status=bb.Item1,Label=bb.Item2,Why=a.Nutrient+": "+a.Reason,Todo=ReportText.TodoForMineral(a.Nutrient),Mark=a.Status==MineralStatus.LikelyShort?"#c5221f":"#f2c94c"});}
                rows.Add((cellObj,reasons));}
            // Rows per matrix page depend on whether the report is A3 or A4.
            int cap=_a3?A3MatrixRows:A4MatrixRows; var pages=Chunk(rows,cap);
            // A nutrient is listed only when every plant has NoData for it. The early return keeps
            // plants non-empty here. On an empty list All would be true and every nutrient would
            // be listed.
            var dataFactors=new[]{ "Phosphorus", "Potassium", "Iron" }.Where(t=>{switch(t){case "Phosphorus":return plants.All(r=>r.Phosphorus.Status==MineralStatus.NoData);case "Potassium":return plants.All(r=>r.Potassium.Status==MineralStatus.NoData);default:return plants.All(r=>r.Iron.Status==MineralStatus.NoData);}}).Select(t=>t).ToList();
            // cont starts as lastTable, and each page is linked after the previous one. Pages
            // after the first get the "continued" title.
            var cont=lastTable;for(int k=0;k<pages.Count;k++){var p=Sheet(section,"matrix",true,"Phosphorus, potassium and iron"+(k==0?"":" · continued"));p["factors"]=new List<string>{"Phosphorus","Potassium","Iron"};p["matrixRows"]=pages[k].Select(m=>m.Cells).ToList();
                var notes=new List<(string Kind,string Title,string Text)>();
                // The screening note and the no-data warning appear on the first page only.
                if(k==0) { notes.Add(("info","Screening, not a fertilizer rate","Each rating compares the species' need level (low, medium or high, from the plant library) with the site's soil test and, for iron, soil pH and irrigation water bicarbonate. There are no quantities. Laboratories use different test methods, so compare with your laboratory's own ranges.")); if(dataFactors.Count>0) notes.Add(("warn","No data for some nutrients",string.Join(", ",dataFactors)+": no plant could be rated. Enter the soil test or water test in the Site Soil & Water Profile, and the species' need levels in the Plant Library."));} 
                p["notes"]=InfoBars(notes); if(cont!=null)_continuations.Add((cont,p)); cont=p;}
            // The explanation table is built only when at least one rating was flagged. It is
            // linked after the last matrix page held in cont.
            var allReasons=rows.SelectMany(m=>m.Reasons).ToList(); if(allReasons.Count>0){var cols=new List<Dictionary<string,object>>{Col("Rating",false),Col("Plants",false),Col("Nutrient",false),Col("Why",false)};cols[0]["width"]="92px";cols[1]["width"]="210px";cols[2]["width"]="110px";
                var tRows=allReasons.Select(r=>D(("cells",new List<Dictionary<string,object>>{Badge((string)r["status"],(string)r["label"]),Cell((string)r["plant"],false),Cell((string)r["factor"],false),Cell((string)r["text"],false)}))).ToList();
                var tbl=TableSheets(section,cols,tRows,"Why a nutrient is flagged","Nothing to explain","Every rating is adequate.",_a3?A3Reasons:A4Reasons);tbl[0]["tableNotes"]=InfoBars(new[]{("info","How to read it","Each row explains one rating that is not adequate in the table before it.")});
                if(cont!=null)_continuations.Add((cont,tbl[0]));}
        }
        /// <summary>
        /// Maps the four tolerance levels to a status key and label. Any other value gives
        /// "nodata".
        /// </summary>
        private static (string Status, string Label) LevelBadge(ToleranceLevel level){switch(level){case ToleranceLevel.Green: return ("ok","OK");case ToleranceLevel.Yellow: return ("marginal","Marginal");case ToleranceLevel.Orange: return ("caution","Caution");case ToleranceLevel.Red: return ("problem","Problem");default: return ("nodata","No data");}}
    }}
