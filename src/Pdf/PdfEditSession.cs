using System.IO;
using System.Text;

namespace Zahvat.Pdf;

/// <summary>
/// Editing text in a PDF: replace the text of a page's line, keeping the position, size and colour of
/// the original text.
///
/// How it works. The text itself sits as strings inside the page's drawing commands. To replace it
/// we cut the line's text operators out of the content (by their place in the content stream), put a
/// bare position move in their place, and draw the new text after the page's content with the same
/// matrices; so it stays on the same spot and looks the same.
///
/// Letters the line's own font can't encode are taken from a font installed on the machine: a subset
/// of that TrueType font is embedded and used for just these letters (<see cref="SameFont"/>,
/// <see cref="OtherFont"/>, <see cref="Mixed"/> count how often that happened).
/// </summary>
internal sealed class PdfEditSession
{
    /// <summary>What was done to one line, besides the text: which run it is, where each substituted letter is.</summary>
    public sealed class LineInfo
    {
        public TextRun Run = null!;
        public string Font = "", Missing = "";
        public double Width;
        /// <summary>Where the substituted letters are: from where to where, along the line.</summary>
        public readonly List<(double A, double B)> Sub = new();
    }

    private readonly PdfFile _f;
    private readonly List<(int Page, TextLine Line, string Text)> _edits = new();
    /// <summary>
    /// Lines are keyed by identity, not by their contents.
    /// </summary>
    public readonly Dictionary<TextLine, LineInfo> Info = new(ReferenceEqualityComparer.Instance);

    /// <summary>The fonts used for substituted letters — in the order they were first used.</summary>
    public readonly List<string> FontsUsed = new();
    /// <summary>Fonts embedded for substituted letters, by font file path.</summary>
    private readonly Dictionary<string, NewFont> _newFonts = new();

    /// <summary>Lines written in their own font only, only in another font, or in both.</summary>
    public int SameFont, OtherFont, Mixed;

    public PdfEditSession(PdfFile f)
    {
        _f = f;
        // In advance, what text there is and where it is, on every page.
        foreach (var pg in f.Pages)
            try { _ = PdfText.Runs(f, pg); } catch { /* don't worry */ }
    }

    /// <summary>
    /// Queues a new text for the line. Only lines whose font the program has parsed can be edited.
    /// </summary>
    public void Replace(int page, TextLine line, string text)
    {
        if (!line.Editable)
            throw new InvalidOperationException(
                "Эту строку изменить нельзя: её шрифт программа не разобрала.");
        // A line queued again keeps only its latest text.
        _edits.RemoveAll(e => ReferenceEquals(e.Line, line));
        // A null text is stored as empty, which removes the line's text.
        _edits.Add((page, line, text ?? ""));
    }

    /// <summary>
    /// Produces the new copy of the file. Default — <see cref="SaveFull"/>: the whole file is written <b>afresh</b>.
    /// <paramref name="full"/> == <c>false</c> — the changed objects are appended to the original file
    /// as an incremental update, and the rest is left alone.
    /// </summary>
    public byte[] Save(bool full = true)
    {
        var changed = new Dictionary<int, PdfObj>();
        foreach (var pageEdits in _edits.GroupBy(e => e.Page))
            EditPage(pageEdits.Key,
                pageEdits.Select(e => (e.Line, e.Text)).ToList(), changed);

        // Embedded fonts are written in only after everything else — they need several objects: the Type0 font,
        // its CIDFontType2 font, the descriptor, the TrueType program and the ToUnicode map.
        foreach (var nf in _newFonts.Values)
            WriteFont(nf, changed);

        return full ? SaveFull(changed) : _f.SaveIncremental(changed);
    }

    /// <summary>A font embedded for substituted letters (TrueType subset, Identity-H) with the glyphs used.</summary>
    private sealed class NewFont
    {
        public TrueTypeFont Ttf = null!;
        public PdfRef? Ref;
        public readonly SortedDictionary<int, string> Gids = new();
   }

    /// <summary>
    /// A font to draw the missing letters with — the line's own font if it is installed and has them,
    /// otherwise a common system font of the same weight and slant.
    /// </summary>
    private NewFont NewFontFor(string baseFont, string text)
    {
        var tried = new List<TrueTypeFont>();

        TrueTypeFont? pick()
        {
            var t0 = TrueTypeFont.Find(baseFont);                    // the very one that was there, if it's on the machine
            if (t0 != null) tried.Add(t0);
            // Fallbacks are tried only until one of the fonts found has all the letters.
            foreach (var fam in new[] { "SegoeUI", "Arial", "SegoeUISymbol" })
            {
                if (tried.Any(f => Covers(f, text))) break;
                // Weight and slant come from the original font's name: a weight of 600 or more
                // asks for the Bold face.
                var (_, w, i) = TrueTypeFont.Parse(baseFont ?? "");
                var t = TrueTypeFont.Find(fam + (w >= 600 ? "-Bold" : "") + (i ? "-Italic" : ""));
                if (t != null) tried.Add(t);
            }
            // A font that covers every missing letter wins. Otherwise the first one found is used,
            // even though some letters will then draw as glyph 0.
            return tried.FirstOrDefault(f => Covers(f, text)) ?? tried.FirstOrDefault();
        }

        var ttf = pick() ?? throw new InvalidOperationException("Не нашлось шрифта для новых букв.");
        // One embedded font per font file; glyphs from every edited line and page build up in the
        // same Gids.
        if (!_newFonts.TryGetValue(ttf.Path, out var nf)) _newFonts[ttf.Path] = nf = new NewFont { Ttf = ttf };
        return nf;
    }

    /// <summary>Whether the font has a glyph for every letter of the text (white space aside).</summary>
    private static bool Covers(TrueTypeFont t, string text) => PdfFont.Graphemes(text).All(ch =>
        char.IsWhiteSpace(ch, 0) || t.Gid(char.ConvertToUtf32(ch, 0)) != 0);

    private void WriteFont(NewFont nf, Dictionary<int, PdfObj> objects)
    {
        var t = nf.Ttf;
        // The page's font resource already points at the number reserved in EditPage, so an
        // existing Ref must be kept; a new number would leave that resource pointing at nothing.
        nf.Ref ??= new PdfRef(_f.NewNum(), 0);

        // The name becomes a PDF name, so only printable ASCII without delimiters is kept, e.g.
        // family "Segoe UI" gives "SegoeUI".
        var ps = new string((t.PostScript.Length > 0 ? t.PostScript : t.Family.Replace(" ", ""))
            .Where(c => c > 0x20 && c < 0x7F && "()<>[]{}/%#".IndexOf(c) < 0).ToArray());
        // The subset name has the form TAG+Name, e.g. ABCDEF+Arial.
        var base_ = Tag(ps, nf.Gids.Keys) + "+" + ps;
        var data = t.Subset(nf.Gids.Keys);
        int file = _f.NewNum(), desc = _f.NewNum(), cid = _f.NewNum(), uni = _f.NewNum();

        var fontFile = PdfStream.Flate(data);
        // Length1 is the uncompressed length of the font program.
        fontFile.Dict["Length1"] = new PdfNum(data.Length);
        objects[file] = fontFile;

        // Flags: 32 — nonsymbolic, 1 — fixed pitch, 64 — italic.
        int flags = 32 | (t.Fixed ? 1 : 0) | (t.Italic ? 64 : 0);
        objects[desc] = new PdfDict
        {
            ["Type"] = new PdfName("FontDescriptor"), ["FontName"] = new PdfName(base_), ["Flags"] = new PdfNum(flags),
            // Metrics in 1000-unit glyph space.
            ["FontBBox"] = new PdfArr(new PdfObj[]
            {
                new PdfNum(Math.Round(t.Scale(t.XMin))), new PdfNum(Math.Round(t.Scale(t.YMin))),
                new PdfNum(Math.Round(t.Scale(t.XMax))), new PdfNum(Math.Round(t.Scale(t.YMax))),
            }),
            ["ItalicAngle"] = new PdfNum(t.ItalicAngle),
            ["Ascent"] = new PdfNum(Math.Round(t.Scale(t.Ascender))), ["Descent"] = new PdfNum(Math.Round(t.Scale(t.Descender))),
            ["CapHeight"] = new PdfNum(Math.Round(t.Scale(t.CapHeight))),
            ["StemV"] = new PdfNum(Math.Round(50 + Math.Max(0, t.Weight - 100) * .2)),
            ["FontFile2"] = new PdfRef(file, 0),
        };

        // Widths only for the glyphs that are used.
        var w = new PdfArr();
        // Each used glyph gets its own entry "gid [width]", e.g. 36 [556]. Glyphs not listed fall
        // back to DW.
        foreach (var g in nf.Gids.Keys) { w.V.Add(new PdfNum(g)); w.V.Add(new PdfArr(new PdfObj[] { new PdfNum(Math.Round(t.Width(g), 1)) })); }

        // Identity-H doesn't say which characters the glyphs are: without the ToUnicode map copied text would come out empty.
        objects[cid] = new PdfDict
        {
            ["Type"] = new PdfName("Font"), ["Subtype"] = new PdfName("CIDFontType2"), ["BaseFont"] = new PdfName(base_),
            ["CIDSystemInfo"] = new PdfDict { ["Registry"] = new PdfStr(Encoding.ASCII.GetBytes("Adobe")), ["Ordering"] = new PdfStr(Encoding.ASCII.GetBytes("Identity")), ["Supplement"] = new PdfNum(0) },
            ["FontDescriptor"] = new PdfRef(desc, 0),
            ["CIDToGIDMap"] = new PdfName("Identity"), ["DW"] = new PdfNum(1000), ["W"] = w,
        };
        objects[uni] = PdfStream.Flate(ToUnicode(nf.Gids));

        objects[nf.Ref.Num] = new PdfDict
        {
            ["Type"] = new PdfName("Font"), ["Subtype"] = new PdfName("Type0"), ["BaseFont"] = new PdfName(base_),
            ["Encoding"] = new PdfName("Identity-H"), ["DescendantFonts"] = new PdfArr(new PdfObj[] { new PdfRef(cid, 0) }),
            ["ToUnicode"] = new PdfRef(uni, 0),
        };
    }

    /// <summary>The subset tag: six letters from a hash of the name and glyphs — so the same subset always gives the same tag.</summary>
    private static string Tag(string ps, IEnumerable<int> gids)
    {
        // FNV-1a over the name's characters and then the glyph ids, so the tag depends on both.
        uint h = 2166136261;
        foreach (char c in ps) h = (h ^ c) * 16777619;
        foreach (int g in gids) h = (h ^ (uint)g) * 16777619;
        var sb = new StringBuilder();
        // Six base-26 digits of the hash. When it runs out, it restarts from 7919 so the remaining
        // letters don't all come out as A.
        for (int k = 0; k < 6; k++) { sb.Append((char)('A' + h % 26)); h /= 26; if (h == 0) h = 7919; }
        return sb.ToString();
    }

    /// <summary>The glyph → text map used for copying. At most a hundred entries per bfchar block.</summary>
    private static byte[] ToUnicode(SortedDictionary<int, string> gids)
    {
        // UTF-16BE: covers letters above U+FFFF and combined marks too.
        string Hex(string s) => Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(s));
        var sb = new StringBuilder();
        sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
        sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
        sb.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        var pairs = gids.Where(kv => kv.Value.Length > 0).ToList();
        // Blocks of at most 100 entries, e.g. 250 pairs are written as 100, 100 and 50.
        for (int i = 0; i < pairs.Count; i += 100)
        {
            var chunk = pairs.Skip(i).Take(100).ToList();
            sb.Append(chunk.Count).Append(" beginbfchar\n");
            // Four hex digits, matching the two-byte code space declared above.
            foreach (var kv in chunk) sb.Append('<').Append(kv.Key.ToString("X4")).Append("> <").Append(Hex(kv.Value)).Append(">\n");
            sb.Append("endbfchar\n");
        }
        sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    // ==================================================================================
    //  One page
    // ==================================================================================

    /// <summary>
    /// What replaces a removed text operator: a TJ that draws nothing and only moves the text position by the
    /// run's advance, so the text after it stays in place; ' and " keep their line step and spacing.
    /// </summary>
    private static string Blank(TextRun r)
    {
        // The advance in thousandths of the text size; with a zero size there is nothing to move.
        string td = Math.Abs(r.Size * r.Th) < 1e-9 ? ""
            : "[" + N(-r.Tx * 1000 / (r.Size * r.Th)) + "] TJ";
        return r.Op.Name switch
        {
            "'" => "T* " + td,                                 // with an apostrophe the step still happens first
            "\"" => N(r.Op.Num(0)) + " Tw " + N(r.Op.Num(1)) + " Tc T* " + td, // " sets the spacings itself
            _ => td,
        };
    }

    private void EditPage(int pageIndex, List<(TextLine Line, string Text)> edits, Dictionary<int, PdfObj> objects)
    {
        var page = _f.Pages[pageIndex];
        // Resources and the font dictionary are copied, so new font names go into the copy and the
        // original page objects stay as they were.
        var pageRes = page.Resources.Copy();
        var fonts = (_f.Dict(pageRes["Font"]) ?? new PdfDict()).Copy();
        pageRes["Font"] = fonts;

        // The removed runs, grouped by the stream they come from (-1 — the page's own content).
        var edited = new Dictionary<int, List<(int Start, int End, string Value)>>();
        foreach (var (l, _) in edits)
            foreach (var r in l.Runs)
            {
                if (!edited.TryGetValue(r.Stream, out var list)) edited[r.Stream] = list = new();
                list.Add((r.Op.Start, r.Op.End, Blank(r)));
            }

        var contents = _f.PageContent(page);
        foreach (var (stream, parts) in edited)
            if (stream == -1)
                contents = Splice(contents, parts);
            else
            {
                // -1 is the page's own content, so any other negative value is a form without an
                // object number.
                if (stream < 0 || _f.Get(stream) is not PdfStream so)
                    throw new InvalidOperationException("Строка внутри формы без номера — изменить нельзя.");
                // The data is re-encoded with Flate, so the old Length and DecodeParms no longer
                // describe it.
                var sd = so.Dict.Copy(); sd.V.Remove("Length"); sd.V.Remove("DecodeParms");
                // A form drawn on several pages also gets the lines edited on the other pages, so
                // this page's rebuild does not undo their blanking.
                parts.AddRange(_edits.Where(e => e.Page != pageIndex).SelectMany(e => e.Line.Runs).Where(r => r.Stream == stream).Select(r => (r.Op.Start, r.Op.End, Blank(r))));
                objects[stream] = PdfStream.Flate(Splice(_f.Decode(so), parts), sd);
            }

        // The new text is drawn after the page's content, in the place and style of the original.
        var sb = new StringBuilder();
        foreach (var (l, text) in edits)
        {
            // An empty text only removes the line: its runs were blanked above, nothing is drawn
            // and no LineInfo is recorded.
            if (text.Length == 0) continue;
            var r = l.First;
            // Letters the line's own font can't encode.
            var missing = string.Concat(PdfFont.Graphemes(text).Where(ch => r.Font.CodeOf(ch) < 0));
            string? ownRes = null, nfRes = null;
            NewFont? nf = null;
            // What was done to this line, for the editor.
            var info = new LineInfo { Run = r };
            Info[l] = info;
            double tc = l.TcFor(r);            // the character spacing of the whole line — one for all of it
            double dx = 0;                     // where the current letter begins, along the line

            var seq = new List<(string Res, List<byte> Data)>();
            foreach (var ch in PdfFont.Graphemes(text))
            {
                string res; byte[] bytes; double w;
                int code = r.Font.CodeOf(ch);
                if (code >= 0)
                {
                    // The line's font has this letter: it's written with it, as before.
                    ownRes ??= FontResource(r, fonts);
                    res = ownRes; bytes = r.Font.Bytes(code);
                    w = r.Font.Width(code) / 1000d * r.Size;
                }
                else
                {
                    // A letter the line's font lacks: taken from a font that has it (see NewFontFor),
                    // written as a two-byte glyph id.
                    nf ??= NewFontFor(r.Font.BaseFont, missing);
                    // The object number is reserved now so the page's font resource can refer to
                    // it before the font objects exist.
                    if (nf.Ref == null) nf.Ref = new PdfRef(_f.NewNum(), 0);
                    // The name comes from the font's place among the embedded fonts, e.g. ZhvF1
                    // for the first. So a font used on several pages gets the same name on each.
                    nfRes ??= "ZhvF" + (_newFonts.Values.ToList().IndexOf(nf) + 1);
                    fonts[nfRes] = nf.Ref;
                    var fam = (nf.Ttf.Family + " " + nf.Ttf.Style).Trim();
                    if (!FontsUsed.Contains(fam)) FontsUsed.Add(fam);

                    int gid = nf.Ttf.Gid(char.ConvertToUtf32(ch, 0));
                    // The first real text for a glyph wins. Glyph 0 always keeps "" and so is left
                    // out of the ToUnicode map.
                    if (!nf.Gids.TryGetValue(gid, out var done) || done.Length == 0)
                        nf.Gids[gid] = gid == 0 ? "" : ch; // glyph 0 (missing) gets no text; a mapped glyph keeps its text
                    // With Identity-H and an Identity CIDToGIDMap, the two-byte big-endian code is
                    // the glyph id itself, e.g. glyph 0x0123 is written as bytes 01 23.
                    res = nfRes; bytes = new[] { (byte)(gid >> 8), (byte)gid };
                    w = nf.Ttf.Width(gid) / 1000d * r.Size;
                    // Where the substituted letter lies along the line.
                    if (!char.IsWhiteSpace(ch, 0))
                    {
                        // The range is in the same units as dx, so the glyph width is scaled by Th
                        // too.
                        info.Sub.Add((dx, dx + w * r.Th));
                        if (!info.Missing.Contains(ch)) info.Missing += ch;
                        info.Font = nf.Ttf.Family;
                    }
                }
                // Word spacing is set to 0 when drawing, so only Tc is added. E.g. width 500 at
                // size 12 is 6, plus Tc 0.5, times Th 1, gives an advance of 6.5.
                dx += (w + tc) * r.Th;                // the letter's advance, after the character spacing

                // Letters in a row from the same font share one Tj; a change of font starts a new
                // one.
                if (seq.Count == 0 || seq[^1].Res != res) seq.Add((res, new List<byte>()));
                seq[^1].Data.AddRange(bytes);
            }
            info.Width = dx;

            if (nf == null) SameFont++;
            else if (ownRes == null) OtherFont++;
            else Mixed++;

            // The added text comes after the Q, so the graphics state is back to the page default
            // and the run's CTM has to be set again.
            sb.Append("q ").Append(Mat(r.Ctm)).Append(" cm BT ");
            sb.Append(Fill(r.Fill)).Append(' ');
            // Spacing, horizontal scaling, rise, render mode and text matrix of the original run.
            sb.Append(N(tc)).Append(" Tc 0 Tw ")
                .Append(N(r.Th * 100)).Append(" Tz ").Append(N(r.Rise)).Append(" Ts ")
                .Append(r.Tr).Append(" Tr ").Append(Mat(r.Tm)).Append(" Tm");
            foreach (var (res, data) in seq)
                sb.Append(" /").Append(NameText(res)).Append(' ').Append(N(r.Size))
                    .Append(" Tf <").Append(Convert.ToHexString(data.ToArray())).Append("> Tj");
            sb.Append(" ET Q\n");
        }

        // "q" + contents + "Q" + added text: the original content's graphics state doesn't carry over to the added text.
        var ms = new MemoryStream();
        // The newline before Q keeps it from joining a last token of the content that has no
        // trailing white space.
        PdfWriter.Ascii(ms, "q\n");
        ms.Write(contents, 0, contents.Length);
        PdfWriter.Ascii(ms, "\nQ\n");
        var add = Encoding.ASCII.GetBytes(sb.ToString());
        ms.Write(add, 0, add.Length);

        // The page gets a new content object. The old one stays in the file on an incremental save
        // and is dropped by a full save once nothing reaches it.
        int num = _f.NewNum();
        objects[num] = PdfStream.Flate(ms.ToArray());

        var pd = page.Dict.Copy();
        pd["Contents"] = new PdfRef(num, 0); pd["Resources"] = pageRes;
        if (page.Num < 0) throw new InvalidOperationException("Страница без номера объекта — изменить нельзя.");
        objects[page.Num] = pd;
    }

    // ==================================================================================
    //  Font resources
    // ==================================================================================

    /// <summary>
    /// The page's resource name for the font of this run. If the run lies directly in the page's content and
    /// the page has the font, its own name stays. Otherwise (the run is inside a form) the form's font is added
    /// to the page's fonts under a new name, or the name it already has there is reused.
    /// </summary>
    private string FontResource(TextRun r, PdfDict pageFonts)
    {
        // The page keeps its own name only when the run is in the page content and the name is in
        // the page's fonts.
        if (r.Stream == -1 && r.FontRes != null && pageFonts[r.FontRes] != null)
            return r.FontRes;

        PdfObj? orig = r.Stream >= 0 && _f.Get(r.Stream) is PdfStream so
            ? _f.Dict(so.Dict["Resources"])?["Font"]
            : null;
        orig = _f.Dict(orig)?[r.FontRes ?? ""];
        for (int i = 1; ; i++)
        {
            var name = "ZhvR" + i;
            var have = pageFonts[name];
            if (have == null) { pageFonts[name] = orig; return name; }
            // The same font object already placed under this name is reused rather than added
            // again.
            if (ReferenceEquals(have, orig)) return name;
        }
    }

    // ==================================================================================
    //  Support
    // ==================================================================================

    private static byte[] Splice(byte[] data, List<(int Start, int End, string Value)> parts)
    {
        var ms = new MemoryStream();
        int at = 0;
        foreach (var (s, e, v) in parts.OrderBy(p => p.Start))
        {
            // Parts are ordered by start. A run listed twice, which happens when the same form line
            // is edited on two pages, starts before `at` and keeps only its first replacement.
            if (s < at) continue; // overlapping part: skipped
            ms.Write(data, at, s - at);
            // The spaces keep the inserted operators from fusing with the tokens on either side.
            var b = Encoding.ASCII.GetBytes(" " + v + " ");
            ms.Write(b, 0, b.Length);
            at = e;
        }
        ms.Write(data, at, data.Length - at);
        return ms.ToArray();
    }

    /// <summary>
    /// Three components are RGB, four are CMYK, and anything else is gray. An empty colour gives 0
    /// g, black.
    /// </summary>
    private static string Fill(double[] c) => c.Length switch
    {
        3 => $"{N(c[0])} {N(c[1])} {N(c[2])} rg",
        4 => $"{N(c[0])} {N(c[1])} {N(c[2])} {N(c[3])} k",
        _ => (c.Length > 0 ? N(c[0]) : "0") + " g",
    };

    private static string Mat(PdfMatrix m) => string.Join(" ", m.ToArray().Select(N));
    /// <summary>
    /// Rounded to 6 decimals, so noise from float arithmetic doesn't reach the content.
    /// </summary>
    private static string N(double v) => PdfWriter.Num(Math.Round(v, 6));

    private static string NameText(string name)
    {
        var ms = new MemoryStream(); PdfWriter.Name(ms, name);
        // The name is written with PdfWriter's escaping; only the leading slash is dropped here.
        return Encoding.ASCII.GetString(ms.ToArray()).Substring(1); // without the slash
    }

    // ==================================================================================
    //  Whole-file writing
    // ==================================================================================

    /// <summary>
    /// The file is written out <b>afresh</b>, without the history of incremental updates: only the objects
    /// reachable from the trailer's Root and Info, each once, with generation 0, and a single cross-reference table.
    /// The original file isn't changed.
    /// </summary>
   private byte[] SaveFull(Dictionary<int, PdfObj> changed)
    {
        // Objects changed in this session take the place of the file's own.
        PdfObj Obj(int num) => changed.TryGetValue(num, out var c) ? c : _f.Get(num);

        // The objects reachable from the trailer.
        var reach = new SortedSet<int>();
        var stk = new Stack<PdfObj>();
        var trailer = _f.Trailer;
        foreach (var k in new[] { "Root", "Info" })
            if (trailer[k] != null) stk.Push(trailer[k]!);

        while (stk.Count > 0)
        {
            var o = stk.Pop();
            switch (o)
            {
                case PdfRef r:
                    // A number already seen is skipped; this also ends cycles of references.
                    if (!reach.Add(r.Num)) break;
                    stk.Push(Obj(r.Num));
                    break;
                case PdfArr a:
                    foreach (var v in a.V) stk.Push(v);
                    break;
                case PdfDict d:
                    foreach (var v in d.V.Values) stk.Push(v);
                    break;
                case PdfStream s:
                    foreach (var v in s.Dict.V.Values) stk.Push(v);
                    break;
            }
        }

        var ms = new MemoryStream();
        // Only the first 8 bytes, e.g. "%PDF-1.7", are taken as the version.
        var ver = Encoding.ASCII.GetString(_f.Data, 0, Math.Min(8, _f.Data.Length));
        // The original header version is kept; without a readable one, 1.7.
        if (!ver.StartsWith("%PDF-1.") && !ver.StartsWith("%PDF-2.")) ver = "%PDF-1.7";
        PdfWriter.Ascii(ms, ver.Substring(0, 8) + "\n");
        // A comment line with bytes above 127, so the file is treated as binary.
        ms.Write(new byte[] { (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' }, 0, 6);

        var offsets = new Dictionary<int, long>();
        // Null objects are left out and listed as free.
        foreach (var num in reach)
        {
            var vo = Obj(num);
            if (vo is PdfNull) continue;
            offsets[num] = ms.Position;
            PdfWriter.Ascii(ms, $"{num} 0 obj\n");
            // The old file's cross-reference and object streams aren't carried over: the new file has its own table.
            if (vo is PdfStream fs && (fs.Dict["Type"] as PdfName)?.V is "XRef" or "ObjStm")
                PdfWriter.Ascii(ms, "null");
            else
                PdfWriter.Write(ms, Refs0(vo));
            PdfWriter.Ascii(ms, "\nendobj\n");
        }

        // Numbers up to the highest reachable one are listed; any that weren't written become free
        // entries.
        int size = (reach.Count == 0 ? 0 : reach.Max) + 1;
        long sxref = ms.Position;
        // Each cross-reference entry is exactly 20 bytes, hence the \r\n. Entry 0 is the head of
        // the free list, with generation 65535.
        PdfWriter.Ascii(ms, $"xref\n0 {size}\n0000000000 65535 f\r\n");
        for (int n = 1; n < size; n++)
            PdfWriter.Ascii(ms, offsets.TryGetValue(n, out var o) ? o.ToString("D10") + " 00000 n\r\n" : "0000000000 65535 f\r\n");

        var td = new PdfDict { ["Size"] = new PdfNum(size) };
        foreach (var k in new[] { "Root", "Info", "ID" })
            if (trailer[k] != null) td[k] = Refs0(trailer[k]!);

        PdfWriter.Ascii(ms, "trailer\n"); PdfWriter.Write(ms, td);
        PdfWriter.Ascii(ms, $"\nstartxref\n{sxref}\n%%EOF\n");
        return ms.ToArray();
    }

    /// <summary>Copies the value with the generation number of every reference set to 0 — the new copy starts from 0.</summary>
    private static PdfObj Refs0(PdfObj o) => o switch
    {
        PdfRef r => r.Gen == 0 ? r : new PdfRef(r.Num, 0),
        PdfArr a => new PdfArr(a.V.Select(Refs0).ToArray()),
        PdfDict d => CopyDict(d),
        PdfStream s => new PdfStream(CopyDict(s.Dict), s.Raw),
        _ => o,
    };

    private static PdfDict CopyDict(PdfDict d)
    {
        var n = new PdfDict();
        foreach (var kv in d.V)
            n.V[kv.Key] = Refs0(kv.Value);
        return n;
    }
}
