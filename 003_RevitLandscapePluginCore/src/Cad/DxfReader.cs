/*
 * Reads an ASCII DXF text file into a DxfDrawing. The lines are paired into group code and value,
 * and the header's $INSUNITS sets a metres-per-unit factor unless a scale is passed. The ENTITIES
 * section is then split into entities, each starting at a code 0 pair. Inserts, circles and points
 * become single items, and closed lightweight or classic polylines become boundary items through
 * AddOutline. Lines, arcs, splines and open outlines are only counted. Every coordinate is
 * multiplied by the same factor, so the result is in metres when the units are known.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
namespace RevitLandscapePlugin.Core.Cad
{
    public static class DxfReader
    {
        public static DxfDrawing Read(string path, double? scale = null) => Parse(File.ReadAllLines(path), scale);
        public static DxfDrawing Parse(System.Collections.Generic.IReadOnlyList<string> lines, double? scale = null)
        {
            var pairs = new List<(int code, string value)>();
            // Lines are read two at a time, code then value; an odd last line is dropped.
            for (int i = 0; i + 1 < lines.Count; i += 2)
            {
                if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                {
                    if (lines[i].StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal)) throw new InvalidDataException("This is a binary DXF: save it as an ASCII DXF.");
                    throw new InvalidDataException($"Not a DXF file (line {i + 1}).");
                }
                pairs.Add((code, lines[i + 1].Trim()));
            }
            var drawing = new DxfDrawing();
            ReadUnits(pairs, drawing);
            // An explicit scale wins over the header units, and with neither the coordinates stand
            // as drawn; for example $INSUNITS 4 gives 0.001, so x = 12500 becomes 12.5.
            double factor = (scale ?? drawing.MetersPerUnit ?? 1.0);
            int start = IndexOfSection(pairs, "ENTITIES");
            // Without an ENTITIES section the drawing comes back holding only what ReadUnits set.
            if (start < 0) return drawing;
            var ents = new List<List<(int, string)>>(); List<(int, string)>? cur = null;
            for (int i = start; i < pairs.Count; i++)
            {
                var (code, value) = pairs[i];
                // A code 0 pair opens a new entity; any pairs before the first one find cur null
                // and are dropped.
                if (code == 0) { if (value == "ENDSEC") break; cur = new List<(int, string)> { (code, value) }; ents.Add(cur); }
                else cur?.Add((code, value));
            }
            for (int i = 0; i < ents.Count; i++)
            {
                // Group 8 is the layer, and an entity without one goes to layer "0".
                var e = ents[i]; string type = e[0].Item2; string layer = Text(e, 8) ?? "0";
                switch (type)
                {
                    case "INSERT":
                        drawing.Items.Add(new CadItem { Layer = layer, Shape = CadShape.Block,
                            X = Num(e, 10) * factor, Y = Num(e, 20) * factor, Z = Num(e, 30) * factor });
                        break;
                    case "CIRCLE":
                        drawing.Items.Add(new CadItem { Layer = layer, Shape = CadShape.Circle,
                            X = Num(e, 10) * factor, Y = Num(e, 20) * factor, Z = Num(e, 30) * factor,
                            DiameterM = 2.0 * Num(e, 40) * factor });
                        break;
                    case "POINT":
                        drawing.Items.Add(new CadItem { Layer = layer, Shape = CadShape.Point,
                            X = Num(e, 10) * factor, Y = Num(e, 20) * factor, Z = Num(e, 30) * factor });
                        break;
                    case "LWPOLYLINE":
                    {
                        // Bit 1 of the group 70 flags marks the polyline as closed.
                        bool closed = ((int)Num(e, 70) & 1) == 1;
                        var pts = new List<PointXY>(); double? px = null;
                        foreach (var (code, value) in e)
                        {
                            // Each vertex comes as a 10 then a 20; a 20 with no pending 10 is
                            // ignored.
                            if (code == 10) px = D(value);
                            else if (code == 20 && px.HasValue) { pts.Add(new PointXY(px.Value * factor, D(value) * factor)); px = null; }
                        }
                        AddOutline(drawing, layer, pts, closed);
                        break;
                    }
                    case "POLYLINE":
                    {
                        bool closed = ((int)Num(e, 70) & 1) == 1;
                        var pts = new List<PointXY>();
                        // The VERTEX entities that follow a POLYLINE are consumed by advancing the
                        // outer index, so they are not met again and counted as skipped.
                        while (i + 1 < ents.Count && ents[i + 1][0].Item2 == "VERTEX")
                        {
                            i++; var v = ents[i];
                            pts.Add(new PointXY(Num(v, 10) * factor, Num(v, 20) * factor));
                        }
                        // The closing SEQEND is consumed the same way.
                        if (i + 1 < ents.Count && ents[i + 1][0].Item2 == "SEQEND") i++;
                        AddOutline(drawing, layer, pts, closed);
                        break;
                    }
                    case "SPLINE": case "LINE": case "ARC":
                        // Curve geometry is not imported in this version.
                        drawing.OpenLinesSkipped++;
                        break;
                    default:
                        drawing.OtherSkipped++;
                        break;
                }
            }
            return drawing;
        }
        private static void AddOutline(DxfDrawing drawing, string layer, List<PointXY> pts, bool closed)
        {
            // A ring that ends exactly on its start is already closed.
            if (pts.Count > 3 && Math.Abs(pts[0].X - pts[pts.Count - 1].X) < 1e-6 && Math.Abs(pts[0].Y - pts[pts.Count - 1].Y) < 1e-6)
            {
                pts.RemoveAt(pts.Count - 1);
                closed = true;
            }
            // Open outlines and rings of fewer than three points are only counted.
            if (!closed || pts.Count < 3) { drawing.OpenLinesSkipped++; return; }
            drawing.Items.Add(new CadItem
            {
                Layer = layer,
                Shape = CadShape.ClosedPolyline,
                X = pts.Average(p => p.X),
                Y = pts.Average(p => p.Y),
                Boundary = pts
            });
        }
        private static void ReadUnits(System.Collections.Generic.List<(int, string)> pairs, DxfDrawing drawing)
        {
            for (int i = 0; i + 1 < pairs.Count; i++)
            {
                // Only the first $INSUNITS is used, its value taken from the next pair; an
                // unlisted or unparseable code leaves MetersPerUnit and UnitName as they were.
                if (pairs[i].Item1 != 9 || pairs[i].Item2 != "$INSUNITS") continue;
                if (!int.TryParse(pairs[i + 1].Item2, NumberStyles.Integer, CultureInfo.InvariantCulture, out int unit)) return;
                switch (unit)
                {
                    case 1: drawing.MetersPerUnit = 0.0254; drawing.UnitName = "inches"; break;
                    case 2: drawing.MetersPerUnit = 0.3048; drawing.UnitName = "feet"; break;
                    case 4: drawing.MetersPerUnit = 0.001; drawing.UnitName = "millimetres"; break;
                    case 5: drawing.MetersPerUnit = 0.01; drawing.UnitName = "centimetres"; break;
                    case 6: drawing.MetersPerUnit = 1.0; drawing.UnitName = "metres"; break;
                    case 7: drawing.MetersPerUnit = 1000.0; drawing.UnitName = "kilometres"; break;
                    default: break;
                }
                return;
            }
        }
        private static int IndexOfSection(System.Collections.Generic.List<(int, string)> pairs, string name)
        {
            for (int i = 0; i + 1 < pairs.Count; i++)
                if (pairs[i].Item1 == 0 && pairs[i].Item2 == "SECTION" && pairs[i + 1].Item1 == 2 && pairs[i + 1].Item2 == name) return i + 2;
            return -1;
        }
        private static string? Text(System.Collections.Generic.List<(int, string)> ent, int code)
        { foreach (var (c, v) in ent) if (c == code) return v; return null; }
        private static double Num(System.Collections.Generic.List<(int, string)> ent, int code) => D(Text(ent, code));
        /// <summary>
        /// Missing or unparseable text reads as 0.
        /// </summary>
        private static double D(string? s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0.0;
    }
}
