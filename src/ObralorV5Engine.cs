/*
 * Turns a list of pour paths and a settings object into G-code text that pours dots and lines onto
 * a grid of labels. ObralorV5Engine checks its input, then either writes every label in full
 * (Generate) or writes one label into a subprogram that is called once per column
 * (GenerateRepeated). Both paths put a header of comment lines and # variable assignments in front
 * of the body. An engine instance keeps per-run state (the last written X/Y, the running extrusion
 * and a one-shot pause flag), so one instance must not build two programs at the same time.
 * Validate requires Turns × SimultaneousCount to equal VerticalCount, which ResolveNeedlePlan sets
 * up, and ObralorRepeatedGCodeOptimizer folds repeated stop pairs in finished text into calls to a
 * single subprogram.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VallaBex.Addin
{
    /// <summary>
    /// Holds one settings table together with lists of label and pour records; nothing in this file
    /// reads it.
    /// </summary>
    internal sealed class ObralorPreparation { public ObralorV5Settings Tabla; public List<ObralorLabelRecord> Etiket=new List<ObralorLabelRecord>(); public List<ObralorPourRecord> Dokum=new List<ObralorPourRecord>(); public string Source="MacroOO.gms 2026-08-05: SetupEtiket / SetupDokum / SetupTahta";}
    internal static class ObralorRepeatedGCodeOptimizer
    {
        /// <summary>
        /// Works on finished program text: M1 followed by M557 before the first M30 is treated as a
        /// repeatable stop. When at least two such pairs exist, each pair becomes "M98 P9000" and
        /// one O9000 subprogram holding the pair is added after the last M30. Fewer than two pairs,
        /// blank input or no M30 returns the text unchanged.
        /// </summary>
        internal static string Optimize(string expanded)
        {
            if (string.IsNullOrWhiteSpace(expanded)) return expanded;
            // The output keeps CRLF if the input has any CRLF; lines are split on plain LF after
            // normalizing.
            string lineEnding = expanded.Contains("\r\n") ? "\r\n" : "\n";
            var lines = expanded.Replace("\r\n", "\n").Split('\n').ToList();
            int main = lines.FindIndex(l => string.Equals(l.Trim(), "M30", StringComparison.OrdinalIgnoreCase));
            if (main < 0) return expanded;
            string[] pour = { "M1", "M557" };
            var starts = new List<int>();
            // The bound i + 2 <= main keeps both lines of a pair before the first M30, so stops
            // that already sit in subprograms are left alone.
            for (int i = 0; i + pour.Length <= main; i++)
                if (string.Equals(lines[i].Trim(), pour[0], StringComparison.OrdinalIgnoreCase) && string.Equals(lines[i + 1].Trim(), pour[1], StringComparison.OrdinalIgnoreCase)) starts.Add(i);
            if (starts.Count < 2) return expanded;
            // Pairs are replaced from last to first, so the recorded indices stay valid as each
            // two-line pair shrinks to one line. For example, pairs at 5 and 20 become single
            // calls at 5 and 19.
            for (int i = starts.Count - 1; i >= 0; i--) { int index = starts[i]; lines.RemoveRange(index, pour.Length); lines.Insert(index, "M98 P" + 9000); }
            // The search runs again because the replacements moved the M30 lines; the subprogram
            // goes after the last one, past any subprograms already appended.
            int final = lines.FindLastIndex(l => string.Equals(l.Trim(), "M30", StringComparison.OrdinalIgnoreCase));
            lines.InsertRange(final + 1, new[] { "", "O" + 9000, pour[0], pour[1], "M99" });
            return string.Join(lineEnding, lines);
        }
    }
    /// <summary>
    /// DistanceFromPrevious is the length of the segment that ends at this point and is used for
    /// extrusion in both travel directions. Two consecutive IsEnding points make a rapid jump with
    /// no extrusion.
    /// </summary>
    internal sealed class ObralorPoint { public double X,Y,DistanceFromPrevious; public bool IsEnding; }
    internal sealed class ObralorPath
    {
        /// <summary>
        /// Closed paths are poured as one dot at CenterX/CenterY with a volume from Coefficient ×
        /// Area. Open paths are drawn point by point with a volume from segment length ×
        /// OutlineWidth × Coefficient. Paths that share a GroupId are poured together, and Id is
        /// used when GroupId is null.
        /// </summary>
        public string Id, GroupId; public bool Closed; public double Area, OutlineWidth, Coefficient, CenterX, CenterY;
        public readonly List<ObralorPoint> Points=new List<ObralorPoint>();
    }
    internal sealed class ObralorV5Settings
    {
        /// <summary>
        /// Turns and SimultaneousCount default to 1 and are overwritten by ResolveNeedlePlan.
        /// OriginalNeedleCount keeps the needle count from before that adjustment.
        /// </summary>
        public string FileName; public int Quantity, HorizontalCount, VerticalCount, NeedleCount, OriginalNeedleCount, Turns=1, SimultaneousCount=1;
        public double LabelWidth,LabelHeight,Thickness,HorizontalStep,VerticalStep,CylinderHeight,ManualCylinderHeight,DosePercent=100,Speed=1000;
        public bool PourHorizontal=true,Bidirectional,ReversePourOrder,MacroMode,UseDepth,UseM3M5,PauseBeforePour,PauseAfterPour,PauseSmallDrops,FirstLinePause,UseBacklash,UseEndPosition,UseAdjustmentPosition;
        public double Depth,PauseSeconds,SmallDropThreshold,SmallDropPause,FirstLinePauseSeconds,Backlash,EndX,EndY,EndA=90,AdjustmentX,AdjustmentY;
        public double LabelVerticalStep,BoardVerticalStep,LabelsPerBoardRow=1,BoardRows=1,BoardColumns=1,BoardWidth,BoardHeight,HorizontalGap,VerticalGap,BoardHorizontalGap,BoardVerticalGap,TwoNodeStep=2;
        /// <summary>
        /// Holds one X offset per horizontal column; Validate requires exactly HorizontalCount
        /// entries.
        /// </summary>
        public string BoardNote; public readonly List<double> HorizontalOffsets=new List<double>();
    }
    internal sealed class ObralorV5Engine
    {
        /// <summary>
        /// Returns whole seconds since a fixed UTC epoch. Under the shared lock it never returns a
        /// value lower than the previous one plus one, so two calls in the same second still get
        /// different, increasing ids within the process.
        /// </summary>
        internal static string NewFileId() { lock (FileIdLock) { lastFileId=Math.Max((int)((DateTime.UtcNow.Ticks - new DateTime(2020,1,1,0,0,0,DateTimeKind.Utc).Ticks)/10000000L),lastFileId+1); return lastFileId.ToString(CultureInfo.InvariantCulture); } }
        private static readonly object FileIdLock=new object(); private static int lastFileId;
        /// <summary>
        /// lastX/lastY let Move leave out axes that did not change, aPosition is the running
        /// extrusion of the current line, and pauseProcessed makes the pause before pouring fire
        /// once. FirstLabelCode holds the body text up to and including the first label's M1.
        /// </summary>
        private readonly ObralorV5Settings s; private double lastX,lastY,aPosition; private bool pauseProcessed; public string FirstLabelCode { get; private set; }
        public ObralorV5Engine(ObralorV5Settings settings) { s=settings??throw new ArgumentNullException("settings"); }

        /// <summary>
        /// Picks how many labels are poured at once (NeedleCount) and how many passes cover the
        /// vertical labels (Turns). If the needle count already equals verticalCount it is kept.
        /// Otherwise up to 12 labels use one needle each, and larger counts take the largest
        /// divisor of at most 12. Example: 18 labels try 12, 11, 10 and settle on 9 needles over 2
        /// turns, while 13 labels drop to 1 needle over 13 turns.
        /// </summary>
        internal static void ResolveNeedlePlan(ObralorV5Settings settings,int verticalCount)
        {
            if(settings==null) throw new ArgumentNullException("settings");
            if(verticalCount<1) throw new InvalidOperationException("Dikey etiket sayısı sıfır olamaz.");
            int needles=settings.NeedleCount; settings.OriginalNeedleCount=needles;
            if(needles!=verticalCount)
            {
                if(verticalCount<=12) needles=verticalCount;
                else { needles=Math.Min(12,verticalCount); while(needles>1 && verticalCount%needles!=0) needles--; }
            }
            if(needles<1 || verticalCount%needles!=0) throw new InvalidOperationException("Dikey etiket sayısına uygun iğne/tur planı oluşturulamadı.");
            settings.NeedleCount=needles; settings.Turns=verticalCount/needles; settings.SimultaneousCount=needles;
        }

        /// <summary>
        /// Writes the program body first and the header last, then puts the header in front. As a
        /// result FirstLabelCode, taken from the body builder, holds no header lines. Setting
        /// lastX/lastY to MaxValue makes the first move write both X and Y.
        /// </summary>
        public string Generate(IList<ObralorPath> paths)
        {
            Validate(paths); lastX=lastY=double.MaxValue; aPosition=0; pauseProcessed=false; FirstLabelCode=null;
            var o=new StringBuilder();
            if(s.UseAdjustmentPosition) o.AppendLine("G0 X"+F(s.AdjustmentX)+" Y"+F(s.AdjustmentY)).AppendLine("M2");
            bool reverse=false;
            // Passes alternate direction: each turn flips reverse, so odd passes run columns left
            // to right and even passes right to left.
            for(int pass=1;pass<=s.Turns;pass++)
            {
                Pass(o,paths,pass,reverse);
                // In the bidirectional return, reverse is flipped once more before walking the
                // passes backwards, so each return pass runs opposite to its forward counterpart.
                // With Turns=2 the forward passes run false, true and the return runs false for
                // pass 2 and then true for pass 1.
                if(pass<s.Turns) { Turn(o); reverse=!reverse; }
            }
            o.AppendLine("#101=[#101+1]");
            if(s.Bidirectional)
            {
                if(s.MacroMode) o.AppendLine("M556");
                o.AppendLine("G0 A90").AppendLine("M2").AppendLine("G0 A"+F(RaisedDepth));
                o.AppendLine("(------------------------------------- Geri Dönüş ---------------------------------------)");
                pauseProcessed=false; aPosition=0; reverse=!reverse;
                for(int pass=s.Turns;pass>=1;pass--)
                {
                    Pass(o,paths,pass,reverse);
                    if(pass>1) { Turn(o); reverse=!reverse; }
                }
                o.AppendLine("#101=[#101+1]");
            }
            o.AppendLine(s.UseEndPosition ? "G0 X"+F(s.EndX)+" Y"+F(s.EndY)+" A"+F(s.EndA) : "G0 A90");
            o.AppendLine("M30").AppendLine("M30");
            var all=new StringBuilder(); Header(all); return all.Append(o).ToString();
        }
        /// <summary>
        /// Rejects anything that would produce nonsense or NaN coordinates before any text is
        /// written. Each failure throws InvalidOperationException with a Turkish message shown to
        /// the user.
        /// </summary>
        private void Validate(IList<ObralorPath> paths)
        {
            if(paths==null || paths.Count==0) throw new InvalidOperationException("Döküm yolu bulunamadı.");
            if(!s.PourHorizontal) throw new InvalidOperationException("Kaynak VBA'da Dikey döküm algoritması boş. Yatay dökümü seçin.");
            if(s.Quantity<1 || s.HorizontalCount<1 || s.VerticalCount<1 || s.NeedleCount<1 || s.Turns<1 || s.SimultaneousCount<1) throw new InvalidOperationException("Adet, iğne, tur ve eşzamanlı döküm sayıları pozitif olmalıdır.");
            // The product is widened to long so large counts cannot wrap around and pass the
            // equality check by accident.
            if(Math.Max(s.VerticalCount,s.NeedleCount)%Math.Min(s.VerticalCount,s.NeedleCount)!=0 || (long)s.Turns*s.SimultaneousCount!=s.VerticalCount) throw new InvalidOperationException("İğne sayısı, dikey etiket adedi ve tur sayısı uyuşmuyor.");
            if(s.HorizontalOffsets.Count!=s.HorizontalCount) throw new InvalidOperationException("Yatay etiket koordinatları eksik.");
            if(s.Speed<=0 || s.CylinderHeight<=0 || s.DosePercent<=0 || s.Thickness<=0) throw new InvalidOperationException("Hız, strok, dozaj ve kalınlık pozitif olmalıdır.");
            foreach(double value in new[]{s.LabelWidth,s.LabelHeight,s.Thickness,s.HorizontalStep,s.VerticalStep,s.CylinderHeight,s.ManualCylinderHeight,s.DosePercent,s.Speed,s.Depth,s.PauseSeconds,s.SmallDropThreshold,s.SmallDropPause,s.FirstLinePauseSeconds,s.Backlash,s.EndX,s.EndY,s.EndA,s.AdjustmentX,s.AdjustmentY,s.LabelVerticalStep,s.BoardVerticalStep,s.LabelsPerBoardRow,s.BoardRows}.Concat(s.HorizontalOffsets)) RequireFinite(value);
            if(s.PauseSeconds<0 || s.SmallDropThreshold<0 || s.SmallDropPause<0 || s.FirstLinePauseSeconds<0 || s.Backlash<0 || s.ManualCylinderHeight<0) throw new InvalidOperationException("Bekleme, eşik ve backlash değerleri negatif olamaz.");
            // Estimates the output size in double to avoid integer overflow. Each path counts at
            // least one step, times columns, turns and two when bidirectional. Example: 100 paths
            // of 50 points, 20 columns, 5 turns and a return trip give exactly 1,000,000, which is
            // still accepted.
            if(paths.Sum(p=>(double)Math.Max(1,p.Points.Count))*s.HorizontalCount*s.Turns*(s.Bidirectional?2:1)>1000000) throw new InvalidOperationException("Çıktı bir milyon döküm/düğüm adımını aşıyor. Çalışmayı küçük parçalara ayırın.");
            foreach(var p in paths)
            {
                foreach(double value in new[]{p.Area,p.OutlineWidth,p.Coefficient,p.CenterX,p.CenterY}) RequireFinite(value);
                foreach(var point in p.Points){RequireFinite(point.X);RequireFinite(point.Y);RequireFinite(point.DistanceFromPrevious);if(point.DistanceFromPrevious<0)throw new InvalidOperationException("Düğüm mesafesi negatif olamaz: "+p.Id);}
                if(p.Coefficient<=0 || double.IsNaN(p.Coefficient) || double.IsInfinity(p.Coefficient) || p.Area<=0) throw new InvalidOperationException("Döküm katsayısı/alanı geçersiz: "+p.Id);
                // Line reads the first two points of an open path to start its extrusion and
                // multiplies by OutlineWidth, so fewer than two points or a width of zero or less
                // is refused.
                if(!p.Closed && (p.Points.Count<2 || p.OutlineWidth<=0)) throw new InvalidOperationException("Açık çizgi düğümleri/genişliği eksik: "+p.Id);
            }
        }
        private static void RequireFinite(double value){if(double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidOperationException("Makine kodunda sonlu olmayan bir sayı kullanılamaz.");}
        /// <summary>
        /// Resets aPosition so extrusion starts again at zero for the next pass.
        /// </summary>
        private void Turn(StringBuilder o){ o.AppendLine("(Tur Donus)"); if(s.MacroMode) o.AppendLine("M556"); aPosition=0; }
        private static List<List<ObralorPath>> Groups(IList<ObralorPath> paths)
        {
            // GroupBy keeps the order in which groups first appear and the order of paths within
            // each group, so the input order drives the pour order.
            return paths.GroupBy(p=>p.GroupId ?? p.Id).Select(g=>g.ToList()).ToList();
        }
        private void Pass(StringBuilder o,IList<ObralorPath> paths,int pass,bool reverse)
        {
            var groups=Groups(paths);
            bool reversePours=reverse && s.ReversePourOrder;
            // Column order is reversed on reverse passes, while pour order inside a label is
            // reversed only when ReversePourOrder is also set.
            var columns=Enumerable.Range(0,s.HorizontalCount).ToList(); if(reverse) columns.Reverse();
            foreach(int c in columns)
            {
                Label(o,groups,reversePours,s.HorizontalOffsets[c],s.VerticalStep*(pass-1),c);
                // The M1/M557 pair after each label is the pattern ObralorRepeatedGCodeOptimizer
                // later folds into a subprogram call.
                o.AppendLine("M1"); if(FirstLabelCode==null) FirstLabelCode=o.ToString(); o.AppendLine("M557");
            }
            if(s.MacroMode) o.AppendLine("M556");
        }
        private void Label(StringBuilder o,List<List<ObralorPath>> groups,bool reversePours,double dx,double dy,int column)
        {
            var orderedGroups=Enumerable.Range(0,groups.Count).ToList();
            // Reversing both the group order and the paths within each group walks the label's
            // pours exactly backwards. The first group in emitted order still gets the extra M1
            // stop, and the last path of each group still counts as the last child.
            if(reversePours) orderedGroups.Reverse();
            for(int order=0;order<orderedGroups.Count;order++)
            {
                int group=orderedGroups[order];
                var paths=new List<ObralorPath>(groups[group]);
                if(reversePours) paths.Reverse();
                for(int j=0;j<paths.Count;j++)
                {
                    var p=paths[j]; if(p.Closed) Dot(o,p,dx,dy,column,group,order==0); else Line(o,p,dx,dy,reversePours,j==paths.Count-1);
                }
            }
        }
        /// <summary>
        /// Instead of a full copy of every label, writes one label into O9001 (and a reversed-pour
        /// copy in O9002 when needed) and calls it HorizontalCount times per pass. G52 shifts the
        /// origin by #120/#121 and #122 steps #120 after each call.
        /// </summary>
        public string GenerateRepeated(IList<ObralorPath> paths)
        {
            Validate(paths);
            if(s.HorizontalCount>1 && s.HorizontalStep<=0) throw new InvalidOperationException("Tekrarlamalı kod için yatay etiket adımı sıfırdan büyük olmalıdır.");
            // The subprogram can only step by a constant amount, so every gap between neighbouring
            // offsets must match HorizontalStep within 0.05 mm.
            for(int c=1;c<s.HorizontalOffsets.Count;c++) if(Math.Abs(s.HorizontalOffsets[c]-s.HorizontalOffsets[c-1]-s.HorizontalStep)>0.05)
                throw new InvalidOperationException("Tekrarlamalı kod eşit yatay adım ister; "+(c+1)+". etiketin adımı farklı. Açık G-Code kullanın.");
            var groups=Groups(paths);
            bool needReverse=s.Bidirectional && s.ReversePourOrder;
            FirstLabelCode=null;
            var sub=new StringBuilder(); LabelSubprogram(sub,9001,groups,false);
            if(needReverse) LabelSubprogram(sub,9002,groups,true);
            // The subprograms are written first and change the shared state, so the state is reset
            // before the main body. pauseProcessed=false lets the single M2 below stand for the
            // pause before pouring.
            lastX=lastY=aPosition=0; pauseProcessed=false;
            var o=new StringBuilder();
            if(s.UseAdjustmentPosition) o.AppendLine("G0 X"+F(s.AdjustmentX)+" Y"+F(s.AdjustmentY)).AppendLine("M2");
            o.AppendLine("(Tekrarlamali program: etiket kodu O9001"+(needReverse?" / O9002 <geri donus>":"")+" alt programinda; G52 X#120 Y#121 oteleme, #122 yatay adim)");
            if(s.PauseBeforePour) o.AppendLine("M2");
            bool reverse=false;
            for(int pass=1;pass<=s.Turns;pass++) { RepeatedPass(o,pass,reverse,needReverse); if(pass<s.Turns) { Turn(o); reverse=!reverse; } }
            o.AppendLine("#101=[#101+1]");
            if(s.Bidirectional)
            {
                if(s.MacroMode) o.AppendLine("M556");
                o.AppendLine("G0 A90").AppendLine("M2").AppendLine("G0 A"+F(RaisedDepth));
                o.AppendLine("(------------------------------------- Geri Dönüş ---------------------------------------)");
                aPosition=0; reverse=!reverse;
                for(int pass=s.Turns;pass>=1;pass--) { RepeatedPass(o,pass,reverse,needReverse); if(pass>1) { Turn(o); reverse=!reverse; } }
                o.AppendLine("#101=[#101+1]");
            }
            o.AppendLine("G52 X0 Y0"); o.AppendLine(s.UseEndPosition?"G0 X"+F(s.EndX)+" Y"+F(s.EndY)+" A"+F(s.EndA):"G0 A90"); o.AppendLine("M30").AppendLine("M30");
            var all=new StringBuilder(); Header(all); return all.Append(o).AppendLine().Append(sub).ToString();
        }
        private void RepeatedPass(StringBuilder o,int pass,bool reverse,bool needReverse)
        {
            // #120 sets the starting column and #122 the step direction. Example: 3 columns at
            // step 40 give #120 = 0, 40, 80 forward; on a reverse pass it starts at 80 with #122 =
            // −40, giving 80, 40, 0.
            double offset=s.VerticalStep*(pass-1); double x=reverse?s.HorizontalStep*(s.HorizontalCount-1):0;
            o.AppendLine("#120="+F(x)).AppendLine("#121="+F(offset)).AppendLine("#122="+F(reverse?-s.HorizontalStep:s.HorizontalStep));
            o.AppendLine("M98 P"+((reverse&&needReverse)?9002:9001)+" L"+s.HorizontalCount);
            if(s.MacroMode) o.AppendLine("M556");
        }
        private void LabelSubprogram(StringBuilder o,int number,List<List<ObralorPath>> groups,bool reversePours)
        {
            // MaxValue forces explicit X and Y on the first move, because each call starts from a
            // different column. pauseProcessed=true keeps M2 out of the subprogram body.
            lastX=lastY=double.MaxValue; aPosition=0; pauseProcessed=true;
            o.AppendLine("O"+number); o.AppendLine("G52 X#120 Y#121");
            // dx is the first column's offset and dy is zero; the column shift and pass shift come
            // from G52 at run time.
            Label(o,groups,reversePours,s.HorizontalOffsets[0],0,0);
            o.AppendLine("M1"); if(FirstLabelCode==null && !reversePours) FirstLabelCode=o.ToString(); o.AppendLine("M557");
            o.AppendLine("#120=[#120+#122]"); o.AppendLine("M99");
        }
        private void Dot(StringBuilder o,ObralorPath p,double dx,double dy,int column,int group,bool first)
        {
            // The block label joins the 1-based column and group numbers as text, so column 0 and
            // group 2 give N131 to N134.
            string label="N"+(column+1)+(group+1);
            Move(o,label+"1 G0",p.CenterX+dx,p.CenterY+dy,null);
            if(first) o.AppendLine(label+"2 M1");
            if(s.UseDepth) o.AppendLine("G0 A0"); if(s.UseM3M5) o.AppendLine("M3");
            // The dose is rounded to 2 decimals with banker's rounding, then the backlash is
            // added. Example: 0.5 × 12.345 × 4 needles = 24.69, and with a 0.2 backlash Z becomes
            // −24.89.
            PauseBefore(o); double value=Math.Round(p.Coefficient*p.Area*s.SimultaneousCount,2,MidpointRounding.ToEven)+(s.UseBacklash?s.Backlash:0);
            o.AppendLine(label+"3 G0 Z"+F(-value));
            // In macro mode M555 replaces the spindle stop, the retract and the small-drop dwell.
            if(s.MacroMode) o.AppendLine("M555"); else { if(s.UseM3M5) o.AppendLine("M5"); o.AppendLine(label+"4 G0 Z0"); if(s.PauseSmallDrops && value<s.SmallDropThreshold) o.AppendLine("G4 P"+Delay(s.SmallDropPause)); }
            if(s.UseDepth) o.AppendLine("G0 A"+F(RaisedDepth));
            if(s.PauseAfterPour) o.AppendLine("G4 P"+Delay(s.PauseSeconds));
        }
        private void Line(StringBuilder o,ObralorPath p,double dx,double dy,bool reverse,bool lastChild)
        {
            // Walks the points forward or backward. The first segment's volume is added before the
            // plunge, so the opening G1 Z already holds material for the move.
            int start=reverse?p.Points.Count-1:0,end=reverse?0:p.Points.Count-1,step=reverse?-1:1;
            var first=p.Points[start]; Move(o,"G0",first.X+dx,first.Y+dy,null); aPosition+=Extrusion(p,start,start+step);
            PauseBefore(o); if(s.UseDepth) o.AppendLine("G0 A0"); o.AppendLine("M1").AppendLine("G1 Z"+F(-aPosition));
            if(s.FirstLinePause) o.AppendLine("G4 P"+Delay(s.FirstLinePauseSeconds));
            for(int i=start+step;reverse?i>=end:i<=end;i+=step)
            {
                var c=p.Points[i];
                if(i==end)
                {
                    // The final point is drawn only for the last path of a group, 0.01 short of
                    // the running total, followed by a retract or M555. For other children the
                    // running total carries over into the next path.
                    if(lastChild){Move(o,"G1",c.X+dx,c.Y+dy,aPosition-.01);o.AppendLine(s.MacroMode?"M555":"G0 Z0");aPosition=0;}
                }
                else
                {
                    bool jump=c.IsEnding && p.Points[i-step].IsEnding;
                    double extrude=jump?0:Extrusion(p,i-step,i); aPosition+=extrude;
                    // Past 130 the accumulated Z is cleared with M555 or G1 Z-0 and counting
                    // restarts at this segment's volume. Example: 128 + 5 → cleared, and the move
                    // is written with Z-5.
                    if(aPosition>130) { o.AppendLine(s.MacroMode?"M555":"G1 Z-0"); aPosition=extrude; }
                    Move(o,jump?"G0":"G1",c.X+dx,c.Y+dy,aPosition);
                }
            }
            if(s.UseDepth) o.AppendLine("G0 A"+F(RaisedDepth)); if(lastChild) aPosition=0;
        }
        private double Extrusion(ObralorPath p,int a,int b)
        {
            // Uses the distance stored on the later of the two indices, so a segment has the same
            // length in both travel directions. The volume scales with width, coefficient and
            // needle count and is rounded to 2 decimals with banker's rounding.
            return Math.Round(p.Points[Math.Max(a,b)].DistanceFromPrevious*p.OutlineWidth*p.Coefficient*s.SimultaneousCount,2,MidpointRounding.ToEven);
        }
        private void Header(StringBuilder o)
        {
            // perRow is at least 1 so the division below cannot be by zero. Example: if it comes
            // to 12 with Quantity 100, boards = ceil(100/12)/2 = 4.5 and #109 = 4.5 × 12 × 2 =
            // 108.
            int perRow=Math.Max(1,LabelDuplicateEngine.VbaInteger(s.HorizontalCount*s.VerticalCount/2.0));
            double boards=Math.Ceiling(s.Quantity/(double)perRow)/2;
            // Parentheses in the file name become angle brackets and line breaks become spaces, so
            // the name cannot end the comment early or split it across lines.
            o.AppendLine("(Dosya: "+(s.FileName??"").Replace('(','<').Replace(')','>').Replace('\r',' ').Replace('\n',' ')+")");
            o.AppendLine("(Et Kalinligi: "+F(s.Thickness)+" mm; Etiket: "+F(s.LabelWidth)+" x "+F(s.LabelHeight)+" mm)");
            o.AppendLine("(Tarih : "+DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss",CultureInfo.InvariantCulture)+")");
            o.AppendLine("(Yatay Etiket Adim : "+F(s.HorizontalStep)+" mm.)");
            o.AppendLine("(Dikey Etiket Adim : "+F(s.VerticalStep)+" mm.)");
            o.AppendLine(); o.AppendLine("(#100 = DosyaID | "+(s.FileName??"").Replace('(','<').Replace(')','>').Replace('\r',' ').Replace('\n',' ')+")");
            o.AppendLine("(#101 = Tahta Sayac)"); o.AppendLine("(#102 = Silindir Yuksekligi | "+F(s.CylinderHeight)+")");
            o.AppendLine("(#103 = Dozaj Yuzdesi | "+F(s.DosePercent)+")");
            o.AppendLine("(#104 = Yatay Etiket Sayisi | "+s.HorizontalCount+")");
            o.AppendLine("(#105 = Dikey Etiket Sayisi | "+Math.Min(s.VerticalCount,s.NeedleCount)+")");
            o.AppendLine("(#106 = Tahta Malz. Miktari | "+Math.Round(s.HorizontalCount*s.VerticalCount*s.CylinderHeight/5.16,2).ToString("0.00",CultureInfo.InvariantCulture)+")");
            o.AppendLine("(#107 = Kac Tahta | "+F(boards)+")"); o.AppendLine("(#108 = Kac Etiket | "+s.Quantity+")");
            o.AppendLine("(#109 = Kac Etiket cikiyor | "+F(boards*perRow*2)+")");
            o.AppendLine("(#110 = Igne Sayisi | "+s.NeedleCount+")"); o.AppendLine("(#1110 = Orjinal Igne Sayisi Degistirme | "+s.OriginalNeedleCount+")");
            o.AppendLine("(#111 = Etiket Dikey Adim | "+F(s.LabelVerticalStep)+")");
            o.AppendLine("(#112 = Tahta Dikey Adim | "+F(s.BoardVerticalStep)+")");
            o.AppendLine("(#113 = Dikey Etiket Sayisi | "+s.LabelsPerBoardRow.ToString("0.###############",CultureInfo.InvariantCulture)+")");
            o.AppendLine("(#114 = Dikey Tahta Sayisi | "+F(s.BoardRows)+")");
            o.AppendLine();
            o.AppendLine("(Developed By Deniz Kaya - Yeni Sistem V6)");
            o.AppendLine("#100="+NewFileId());
            o.AppendLine("#102="+F(s.CylinderHeight)).AppendLine("#103="+F(s.DosePercent)).AppendLine("#104="+s.HorizontalCount);
            o.AppendLine("#105="+Math.Min(s.VerticalCount,s.NeedleCount)).AppendLine("#106="+Math.Round(s.HorizontalCount*s.VerticalCount*s.CylinderHeight/5.16,2).ToString("0.00",CultureInfo.InvariantCulture));
            o.AppendLine("#107="+F(boards)).AppendLine("#108="+s.Quantity).AppendLine("#109="+F(boards*perRow*2)); o.AppendLine("#110="+s.NeedleCount).AppendLine("#1110="+s.OriginalNeedleCount);
            o.AppendLine("#111="+F(s.LabelVerticalStep)).AppendLine("#112="+F(s.BoardVerticalStep)); o.AppendLine("#113="+s.LabelsPerBoardRow.ToString("0.###############",CultureInfo.InvariantCulture)).AppendLine("#114="+F(s.BoardRows));
            // Modal setup lines, feed rate and the raised A position come before any motion.
            foreach(string line in new[]{"G21","G17","G64","G80","G90","G49","G40","G49","G94 G00","F"+F(s.Speed),"M82","G0 A"+F(RaisedDepth)}) o.AppendLine(line);
        }
        /// <summary>
        /// Zero when depth control is off; otherwise the absolute value of
        /// LabelDuplicateEngine.VbaInteger applied to Depth.
        /// </summary>
        private double RaisedDepth{get{return s.UseDepth ? Math.Abs((double)LabelDuplicateEngine.VbaInteger(s.Depth)) : 0;}}
        private void PauseBefore(StringBuilder o){if(s.PauseBeforePour && !pauseProcessed){o.AppendLine("M2");pauseProcessed=true;}}
        /// <summary>
        /// An axis is written only when it differs from the last written value by more than 1e-7. Z
        /// is always written when given and is negated, so a positive extrusion total appears as a
        /// negative Z.
        /// </summary>
        private void Move(StringBuilder o,string command,double x,double y,double? z)
        {
            o.Append(command);
            if(Math.Abs(x-lastX)>.0000001){o.Append(" X"+F(x));lastX=x;}
            if(Math.Abs(y-lastY)>.0000001){o.Append(" Y"+F(y));lastY=y;}
            if(z.HasValue) o.Append(" Z"+F(-z.Value));
            o.AppendLine();
        }
        /// <summary>
        /// Takes the last number between "Bask" and the nearest following Döküm/Dokum spelling.
        /// Example: "Baskı 2 x 1200 Döküm" yields "1200". The result is a string.
        /// </summary>
        internal static string QuantityFromPageName(string name)
        {
            name=name ?? ""; var match=System.Text.RegularExpressions.Regex.Match(name,"Bask.*?(?=D[oö]k[uü]m)",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if(match.Success){var groups=System.Text.RegularExpressions.Regex.Matches(match.Value,@"\d+");if(groups.Count>0)return groups[groups.Count-1].Value;}
            // manuel kullanıcı girdilerinde "1200 adet" biçimini de koru.
            var m=System.Text.RegularExpressions.Regex.Match(name,@"(\d+)\s*adet\b",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : "0";
        }
        private static string Delay(double value){return value.ToString("0.########",CultureInfo.InvariantCulture);}
        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator and adds no grouping, and trailing
        /// zeros are dropped: 2.0 becomes "2", 1.5 becomes "1.5".
        /// </summary>
        private static string F(double value){return value.ToString("0.########",CultureInfo.InvariantCulture);}
    }
}
