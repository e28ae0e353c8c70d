using System.IO.Compression;
using System.Text;

namespace Zahvat.Pdf;

/// <summary>Content-stream interpreter → positioned, decoded, styled glyph runs in path coordinates.</summary>
internal static class PdfText
{
    /// <summary>All text on the page as placed glyph runs, including text painted inside Form
    /// XObjects (recursively) with the invoking stream's CTM/state. The graphics/text state is kept
    /// stack-wise per invocation and per form within an invocation; each stream starts its own
    /// text matrices.</summary>
    public static List<TextRun> Runs(PdfFile f, PdfPage page)
    {
        var runs = new List<TextRun>();
        // -1 tags runs from the page's own content; runs from forms carry the form's object
        // number, or -2 when the form is not an indirect reference.
        Play(f, f.PageContent(page), page.Resources, new State(), -1, runs, f.Fonts, 0);
        return runs;
    }

    /// <summary>Page text grouped into lines (reading order), split into single-bucket segments.</summary>
    public static List<TextLine> Lines(PdfFile f, PdfPage page) => Group(Runs(f, page));

    /// <summary>The painting-relevant slice of the text state.</summary>
    private sealed class State
    {
        public PdfMatrix Ctm = PdfMatrix.Identity;
        /// <summary>
        /// Default fill is gray 0, one component.
        /// </summary>
        public double[] Fill = new double[] { 0 };
        public int FillN = 1;
        public PdfObj? FillCs;
        public double Tc, Tw, TL, Rise;
        public double Th = 1;       // horizontal scale (set by Tz)
        public double Size;
        public int Tr;              // 3 = invisible
        public PdfFont? Font;
        public string? FontRes;

        /// <summary>
        /// The copy is shallow, so Fill is shared with the clone; this holds because every operator
        /// below replaces the Fill array and none writes into it.
        /// </summary>
        public State Clone() => (State)MemberwiseClone();
    }

    // q/Q and cm are honoured recursively (form XObjects' own stacking included); so are BT/ET
    // and the text state (q/Q, BT/ET, Tf and the Tc/Tw/Tz/TL/Ts/Tr/TD/Td/T* setters we keep for
    // metrics). Not modelled: BDC/EMC marked content.
    // depth bounds Form recursion against pathological or cyclical resource graphs.
    private static void Play(PdfFile f, byte[] content, PdfDict? res, State gs,
        int stream, List<TextRun> runs, Dictionary<PdfDict, PdfFont>? fonts, int depth)
    {
        var ops = PdfContent.Parse(content);
        var stack = new Stack<State>();
        // Text matrices are local to this stream, so a form starts from identity and never changes
        // the caller's position.
        var tm = PdfMatrix.Identity;
        var tlm = PdfMatrix.Identity;
        for (int i = 0; i < ops.Count; i++)
        {
            var op = ops[i];
            switch (op.Name)
            {
                case "q": stack.Push(gs.Clone()); break;
                // An unbalanced Q with nothing saved is ignored and the current state is kept.
                case "Q": if (stack.Count > 0) gs = stack.Pop(); break;
                // The new matrix is applied before the existing CTM, as cm concatenation requires.
                case "cm": gs.Ctm = Mat(op).Times(gs.Ctm); break;
                case "g": gs.Fill = Nums(op, 1); gs.FillN = 1; break;
                case "rg": gs.Fill = Nums(op, 3); gs.FillN = 3; break;
                case "k": gs.Fill = Nums(op, 4); gs.FillN = 4; break;
                case "cs":
                    gs.FillCs = ColorSpace(f, res, op.Args.Count > 0 ? op.Args[0] : null);
                    gs.FillN = Components(f, gs.FillCs);
                    // A fresh CMYK space starts at black (0,0,0,1); other spaces start with every
                    // component at zero.
                    gs.Fill = gs.FillN == 4 ? new double[] { 0, 0, 0, 1 } : new double[gs.FillN];
                    break;
                case "sc": case "scn":
                    {
                        var vals = op.Args.OfType<PdfNum>().Select(n => n.V).ToArray();
                        if (vals.Length > 0) gs.Fill = Convert(f, gs.FillCs, vals, out gs.FillN);
                        break;
                    }
                case "BT":
                    // Text and line matrices both start from identity.
                    tm = tlm = PdfMatrix.Identity;
                    break;
                case "Tc": gs.Tc = op.Num(0); break;
                case "Tw": gs.Tw = op.Num(0); break;
                case "Tz": gs.Th = op.Num(0) / 100; break;
                case "TL": gs.TL = op.Num(0); break;
                case "Ts": gs.Rise = op.Num(0); break;
                case "Tr": gs.Tr = (int)op.Num(0); break;
                case "Tf":
                    gs.FontRes = (op.Args.Count > 0 ? op.Args[0] as PdfName : null)?.V;
                    gs.Size = op.Num(1);
                    {
                        var fd = f.Dict((f.Dict(res?["Font"]))?[gs.FontRes ?? ""]);
                        // Keyed cache (documents reuse font dicts across pages and forms): a
                        // font is parsed once instead of per invocation.
                        if (fd != null) { if (!(fonts!.TryGetValue(fd, out gs.Font!))) fonts[fd] = gs.Font = PdfFont.Load(f, fd); }
                        else gs.Font = null;
                        break;
                    }
                case "Td": tlm = PdfMatrix.Translate(op.Num(0), op.Num(1)).Times(tlm); tm = tlm; break;
                // TD also sets leading to the negated y offset: "0 -14 TD" leaves TL at 14 for
                // later T*, ' and ".
                case "TD": gs.TL = -op.Num(1); tlm = PdfMatrix.Translate(op.Num(0), op.Num(1)).Times(tlm); tm = tlm; break;
                case "Tm": tm = tlm = Mat(op); break;
                case "T*": tlm = PdfMatrix.Translate(0, -gs.TL).Times(tlm); tm = tlm; break;
                case "Tj": case "TJ": case "\"": case "'":
                    // The " operator takes word spacing, then character spacing, then the string,
                    // which is why Show reads the string from the last operand.
                    if (op.Name == "\"") { gs.Tw = op.Num(0); gs.Tc = op.Num(1); }
                    if (op.Name == "'" || op.Name == "\"") { tlm = PdfMatrix.Translate(0, -gs.TL).Times(tlm); tm = tlm; }
                    {
                        var run = Show(op, gs, ref tm);
                        if (run != null) { run.Stream = stream; run.OpIndex = i; runs.Add(run); }
                    }
                    break;
                case "Do":
                {
                    // Form XObjects carry vector art and text of their own. Graphics state is
                    // stack-wise per invocation: cm and the form Matrix are folded into a copy.
                    if (depth > 8) break;
                    if (op.Args.Count == 0 || op.Args[0] is not PdfName xn) break;
                    var xobj = f.Dict(res?["XObject"])?[xn.V];
                    if (f.Resolve(xobj, 0) is not PdfStream fs || (fs.Dict["Subtype"] as PdfName)?.V != "Form") break;
                    // The form works on a copy, so its q/Q, colour and font changes never leak
                    // back into this stream.
                    var child = gs.Clone();
                    if (f.Resolve(fs.Dict["Matrix"], 0) is PdfArr m)
                        child.Ctm = PdfMatrix.From(m.V.Select(f2 => (f.Resolve(f2, 0) as PdfNum)?.V ?? 0).ToList()).Times(gs.Ctm);
                    // A form without its own Resources looks names up in the invoking resources.
                    Play(f, f.Decode(fs), f.Dict(fs.Dict["Resources"]) ?? res, child,
                        xobj is PdfRef r ? r.Num : -2, runs, fonts, depth + 1);
                    break;
                }
            }
        }
    }

    private static double[] Nums(PdfOp op, int n)
    {
        var v = new double[n];
        for (int i = 0; i < n; i++) v[i] = op.Num(i);
        return v;
    }

    private static PdfMatrix Mat(PdfOp op) => new(op.Num(0), op.Num(1), op.Num(2), op.Num(3), op.Num(4), op.Num(5));

    /// <summary>The colour space named by a cs operand: a device family name directly, or a
    /// resource-dictionary entry (whose value may be a device name or a parameterised array).</summary>
    private static PdfObj? ColorSpace(PdfFile f, PdfDict? res, PdfObj? name)
    {
        if (name is PdfName n && n.V is "DeviceGray" or "DeviceRGB" or "DeviceCMYK" or "Pattern") return n;
        if (name is PdfName rn)
            return f.Resolve(f.Dict(res?["ColorSpace"])?[rn.V], 0) ?? rn;
        return f.Resolve(name, 0);
    }

    /// <summary>Components per colour value for a space: families by name, ICC by stream N,
    /// DeviceN by its colourant count, Indexed/Separation as one. Unknown parameterised spaces
    /// assume 3.</summary>
    private static int Components(PdfFile f, PdfObj? cs)
    {
        var o = f.Resolve(cs, 0);
        switch (o)
        {
            case PdfName n:
                return n.V switch { "DeviceGray" or "G" or "CalGray" => 1, "DeviceCMYK" or "CMYK" => 4, _ => 3 };
            case PdfArr a when a.Count > 0:
                if (f.Resolve(a[0], 0) is PdfName head)
                    switch (head.V)
                    {
                        case "ICCBased":
                            return f.Dict(a.Count > 1 ? a[1] : null)?["N"] is PdfNum nn ? nn.I : 3;
                        case "CalRGB": case "Lab": return 3;
                        case "CalGray": return 1;
                        case "Indexed" or "Separation": return 1;
                        case "DeviceN":
                            return f.Resolve(a.Count > 1 ? a[1] : null, 0) is PdfArr names ? names.Count : 1;
                        default: return 3;
                    }
                break;
        }
        return 3;
    }

    /// <summary>Raw sc operands → device components in [0,1]: an Indexed space resolves the
    /// index through its colour table, Separation/DeviceN map the first tint to an inverted
    /// gray, a Pattern yields one zero component, anything else is taken as the component
    /// vector itself.</summary>
    private static double[] Convert(PdfFile f, PdfObj? cs, double[] v, out int n)
    {
        var o = f.Resolve(cs, 0);
        if (o is PdfArr a && a.Count > 0 && f.Resolve(a[0], 0) is PdfName head)
        {
            if (head.V == "Indexed" && a.Count >= 4)
            {
                var lo = f.Resolve(a[3], 0);
                var table = (lo as PdfStr)?.V ?? (lo is PdfStream ls ? f.Decode(ls) : null);
                // Entry idx spans bn bytes: with bn 3, index 2 reads bytes 6..8 and needs a table
                // of at least 9 bytes. Otherwise the operands are taken raw by the code below.
                int bn = Components(f, a[1]), idx = (int)v[0];
                if (table != null && (idx + 1) * bn <= table.Length)
                { n = bn; return Enumerable.Range(0, bn).Select(k => table[idx * bn + k] / 255.0).ToArray(); }
            }
            if (head.V is "Separation" or "DeviceN")
            { n = 1; return new[] { 1 - Math.Clamp(v[0], 0, 1) }; }
        }
        if (o is PdfName p && p.V is "Pattern") { n = 1; return new double[1]; }
        // Component count follows the operand count: 4 or more keeps four, 3 keeps three, anything
        // else keeps one.
        n = v.Length >= 4 ? 4 : v.Length >= 3 ? 3 : 1;
        return v.Take(n).ToArray();
    }

    /// <summary>Decode one text-draw op into a positioned run (advances tm by its width).</summary>
    private static TextRun? Show(PdfOp op, State gs, ref PdfMatrix tm)
    {
        var font = gs.Font;
        if (font == null) return null;
        var run = new TextRun
        {
            Op = op, Font = font, FontRes = gs.FontRes, Size = gs.Size, Tc = gs.Tc, Tw = gs.Tw, Th = gs.Th, Rise = gs.Rise,
            Tr = gs.Tr, Tm = tm, Ctm = gs.Ctm, Fill = gs.Fill,
        };
        var sb = new StringBuilder();
        double tx = 0;

        void Str(byte[] s)
        {
            foreach (int c in font.Codes(s))
            {
                var t = font.Text(c);
                font.Seen.Add(c);
                sb.Append(t);
                // Widths are in thousandths of text space. Width 500 at size 10 with Tc 0 and Th 1
                // advances 5. Word spacing applies only to single-byte code 32.
                double w0 = font.Width(c) / 1000, adv = (w0 * gs.Size + gs.Tc + ((!font.TwoByte && c == 32) ? gs.Tw : 0)) * gs.Th;
                // The stored width leaves out Tc and Tw, so it covers the glyph itself and not the
                // spacing after it.
                run.Glyphs.Add((t, tx, w0 * gs.Size * gs.Th));
                tx += adv;
            }
        }

        switch (op.Name)
        {
            case "TJ":
                if (op.Args.Count == 0 || op.Args[0] is not PdfArr ar) return null;
                foreach (var el in ar.V)
                {
                    if (el is PdfStr s) Str(s.V);
                    else if (el is PdfNum nn) tx -= nn.V / 1000 * gs.Size * gs.Th;
                }
                break;
            default:
                if (op.Args.LastOrDefault() is not PdfStr st) return null;
                Str(st.V);
                break;
        }
        run.Text = sb.ToString(); run.Tx = tx;
        // The text matrix moves by the shown width, so the next show op in the same BT block
        // continues from the end of this run.
        tm = PdfMatrix.Translate(tx, 0).Times(tm);

        var T2p = run.TextToPage;
        run.Start = T2p.Apply(0, gs.Rise);
        run.End = T2p.Apply(tx, gs.Rise);
        (double vx, double vy) = T2p.ApplyVector(1, 0);
        double vl = Math.Sqrt(vx * vx + vy * vy);
        // For a degenerate matrix the direction is left at the TextRun defaults.
        if (vl > 1e-9) { run.DirX = vx / vl; run.DirY = vy / vl; }
        (double hx, double hy) = T2p.ApplyVector(0, gs.Size);
        run.Height = Math.Sqrt(hx * hx + hy * hy);
        return run;
    }

    /// <summary>Lines in reading order: consecutive runs of one content stream that share a
    /// direction and continue each other along the baseline are joined; each line gets its
    /// spelled text, editability and page-space bounds.</summary>
    public static List<TextLine> Group(List<TextRun> runs)
    {
        var lines = new List<TextLine>();
        TextLine? cur = null;
        foreach (var r in runs)
        {
            // Empty draws carry no ink but the operand still exists in the stream: keep them
            // with the preceding run when it belongs to the same content stream, never let them
            // start or join lines by their own position.
            if (r.Text.Length == 0 && cur != null && cur.Runs[^1].Stream == r.Stream)
            { cur.Runs.Add(r); continue; }
            if (r.Text.Length == 0) continue;
            bool sameLine = false;
            if (cur != null)
            {
                var prev = cur.Runs[^1];
                // The next run must start close to where the previous one ended: little drift
                // across the baseline and a bounded step along it, both relative to the taller
                // glyph box.
                double hb = Math.Max(prev.Height, r.Height);
                double lx = r.Start.X - prev.End.X, ly = r.Start.Y - prev.End.Y;
                double along = lx * prev.DirX + ly * prev.DirY;                 // +x along the run's baseline
                double drift = -lx * prev.DirY + ly * prev.DirX;                // across it
                // Directions must be nearly parallel.
                bool sameAngle = Math.Abs(prev.DirX * r.DirX + prev.DirY * r.DirY - 1) < 1e-2;
                sameLine = prev.Stream == r.Stream && sameAngle
                    && Math.Abs(drift) < hb * 0.35 && along > -hb * 0.3 && along < hb * 1.5;
            }
            if (!sameLine) lines.Add(cur = new TextLine());
            cur!.Runs.Add(r);
        }
        foreach (var line in lines)
        {
            Spell(line);
            // A line is editable only when all its runs come from one indirectly referenced stream
            // and use supported horizontal fonts.
            line.Editable = line.Runs.All(r => r.Font.Supported && !r.Font.Vertical && r.Stream != -2)
                && line.Runs.Select(r => r.Stream).Distinct().Count() == 1;
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var r in line.Runs)
            {
                var M = r.TextToPage;
                double a = r.Font.Ascent / 1000 * r.Size, d = r.Font.Descent / 1000 * r.Size;
                // Each run's descent-to-ascent box is mapped corner by corner, so rotated or
                // skewed text still gets enclosing page bounds.
                foreach ((double cx, double cy) in new[] { (0.0, d + r.Rise), (0.0, a + r.Rise), (r.Tx, d + r.Rise), (r.Tx, a + r.Rise) })
                {
                    (double X, double Y) = M.Apply(cx, cy);
                    x0 = Math.Min(x0, X); x1 = Math.Max(x1, X);
                    y0 = Math.Min(y0, Y); y1 = Math.Max(y1, Y);
                }
            }
            line.X0 = x0; line.Y0 = y0; line.X1 = x1; line.Y1 = y1;
        }
        return lines;
    }

    /// <summary>Reconstruct a line's logical text from glyph geometry: gaps between visible
    /// glyphs that exceed the line's regular letter tracking by a fifth of the glyph height
    /// read as word spaces.</summary>
    private static void Spell(TextLine l)
    {
        static bool Blank(string t) => t.Length == 0 || t.All(char.IsWhiteSpace);
        var r0 = l.Runs[0];
        var origin = r0.Start;
        double dx = r0.DirX, dy = r0.DirY;      // gap positions are measured on the line's baseline
        var glyphs = new List<(string T, double X, double W, double Ph)>();
        foreach (var r in l.Runs)
        {
            var M = r.TextToPage;
            (double sx, double sy) = M.ApplyVector(1, 0);
            double scale = Math.Sqrt(sx * sx + sy * sy);
            foreach ((string t, double ox, double adv) in r.Glyphs)
            {
                (double gx, double gy) = M.Apply(ox, r.Rise);
                // Each glyph position is projected onto the first run's baseline, so all runs of
                // the line share one axis.
                glyphs.Add((t, (gx - origin.X) * dx + (gy - origin.Y) * dy, adv * scale, r.Height));
            }
        }
        var gaps = new List<double>();
        for (int i = 0; i + 1 < glyphs.Count; i++)
            if (!Blank(glyphs[i].T) && !Blank(glyphs[i + 1].T))
                gaps.Add(glyphs[i + 1].X - (glyphs[i].X + glyphs[i].W));
        // The floor keeps the thresholds below meaningful when every glyph height is zero.
        double em = Math.Max(1e-6, glyphs.Count > 0 ? glyphs.Max(g => g.Ph) : r0.Height);
        double track = 0;
        // Tracking needs at least three gaps, a median above 5% of the height, and 60% of gaps
        // near that median. Otherwise it stays 0.
        if (gaps.Count >= 3)
        {
            var s = gaps.OrderBy(g => g).ToList();
            double med = s[s.Count / 2];
            int near = gaps.Count(g => Math.Abs(g - med) <= Math.Max(0.35 * med, 0.02 * em));
            if (med > 0.05 * em && near >= 0.6 * gaps.Count) track = med;
        }
        l.Tracking = track;
        var sb = new StringBuilder();
        for (int i = 0; i < glyphs.Count; i++)
        {
            sb.Append(glyphs[i].T);
            if (i + 1 < glyphs.Count && !Blank(glyphs[i].T) && !Blank(glyphs[i + 1].T)
                && glyphs[i + 1].X - (glyphs[i].X + glyphs[i].W) - track > 0.2 * Math.Max(glyphs[i].Ph, glyphs[i + 1].Ph))
                sb.Append(' ');
        }
        // Trailing blank glyphs are dropped from the text.
        l.Text = sb.ToString().TrimEnd();
    }
}
