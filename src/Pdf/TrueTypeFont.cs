/*
 * Finds installed TrueType faces that match PDF font names, loads their metrics and character map,
 * and builds glyph subsets for embedding. Installed scans the system and per-user font folders
 * once and keeps header-only instances holding names, weight and italic flags. Find picks one of
 * those by name and hands it to Load, which reads the whole file into a new instance with glyph
 * advances, glyph offsets and the cmap. Subset works on such a loaded instance and writes a
 * reduced sfnt that keeps the original glyph ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Zahvat.Pdf;

/// <summary>
/// Minimal TrueType parser for outline embedding: table directory, name/cmap/hmtx/glyf/loca/hhea/head/maxp
/// reads and a composite-aware subsetter.
/// </summary>
internal sealed class TrueTypeFont
{
    /// <summary>
    /// Header instances from Installed fill only names, Weight, Italic and Variable; metrics come
    /// from Load, in font units except ItalicAngle in degrees.
    /// </summary>
    public string Path = "", Family = "", Style = "", PostScript = "";
    public int Weight = 400;
    public bool Italic;
    public bool Fixed;
    public bool Variable;
    public short Ascender, Descender, CapHeight, XMin, YMin, XMax, YMax;
    public int UnitsPerEm = 1000;
    public double ItalicAngle;

    /// <summary>
    /// Parse state set only by Load: file bytes, tag to (offset, length), per-glyph advances,
    /// codepoint to glyph id, glyf-relative glyph offsets (count plus one) and the maxp glyph
    /// count.
    /// </summary>
    private byte[] _data;
    private Dictionary<string, (int Offset, int Length)> _tables;
    private ushort[] _adv;
    private Dictionary<int, int> _cmap;
    private int[] _loca;
    private int _glyphs;

    private static List<TrueTypeFont> _index;
    private static readonly object Gate = new();

    /// <summary>Installed fonts (system + per-user), headers only.</summary>
    public static List<TrueTypeFont> Installed()
    {
        // Gate makes concurrent first callers scan only once; later calls share the same cached
        // list, and fonts skipped here are never retried.
        lock (Gate)
        {
            if (_index != null) return _index;
            var list = new List<TrueTypeFont>();
            foreach (var dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Windows\Fonts") }
                .Where(Directory.Exists))
                foreach (var f in Directory.EnumerateFiles(dir))
                {
                    var ext = System.IO.Path.GetExtension(f).ToLowerInvariant();
                    if (ext != ".ttf" && ext != ".otf") continue;
                    try { var h = Header(f); if (h != null) list.Add(h); }
                    catch { /* unreadable/odd font is skipped */ }
                }
            return _index = list;
        }
    }

    /// <summary>Best installed face for a PDF font name (e.g. "NotoSerif-Bold", "ArialMT,Italic").</summary>
    public static TrueTypeFont Find(string pdfName)
    {
        var (family, weight, italic) = Parse(pdfName ?? "");
        var all = Installed();
        // exact PostScript name first
        var key = Flat(pdfName ?? "");
        // Flat strips non-alphanumerics and lowercases, so "Arial-BoldMT" becomes "arialboldmt";
        // variable faces never match at this step.
        var exact = all.FirstOrDefault(t => Flat(t.PostScript) == key && !t.Variable);
        if (exact != null) return Load(exact);
        // same family: nearest weight, italic preference
        var fam = all.Where(t => Flat(t.Family) == Flat(family)).ToList();
        var best = fam.Where(t => !t.Variable).ToList() is { Count: > 0 } p
            ? Best(p, weight, italic) : null;
        best ??= Best(fam, weight, italic);
        if (best == null)
        {
            // generic substitution: serif/mono/sans guess
            var low = (pdfName ?? "").ToLowerInvariant();
            // Keyword guess: "CourierNew" maps to Consolas, "NotoSerif" to Times New Roman, and
            // names with neither kind of keyword to Segoe UI.
            string fallback =
                low.Contains("mono") || low.Contains("courier") || low.Contains("consol") || low.Contains("code") ? "Consolas"
                : low.Contains("times") || (low.Contains("serif") && !low.Contains("sans")) || low.Contains("georgia") || low.Contains("garamond") ? "Times New Roman"
                : "Segoe UI";
            // Then Arial, then the first static face of any family; the result is null only when
            // every step finds nothing.
            best = Best(all.Where(t => Flat(t.Family) == Flat(fallback) && !t.Variable).ToList(), weight, italic)
                ?? Best(all.Where(t => Flat(t.Family) == "arial").ToList(), weight, italic)
                ?? all.FirstOrDefault(t => !t.Variable);
        }
        return best is null ? null : Load(best);
    }

    /// <summary>
    /// Score is 1000 for a slant mismatch plus the weight distance: wanting 700 italic, a 400
    /// italic face scores 300 and a 700 upright one 1000. An empty list gives null.
    /// </summary>
    private static TrueTypeFont Best(List<TrueTypeFont> list, int weight, bool italic) =>
        list.OrderBy(t => (t.Italic == italic ? 0 : 1000) + Math.Abs(t.Weight - weight)).FirstOrDefault();

    private static string Flat(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>Splits a PDF font name into family, weight and italic.</summary>
    public static (string Family, int Weight, bool Italic) Parse(string name)
    {
        // "ArialMT,Italic" has no dash and ends with Italic, giving "ArialMT," and "Italic";
        // stripping MT and the comma yields ("Arial", 400, true). "NotoSerif-Bold" splits at the
        // dash into ("NotoSerif", 700, false).
        var family = name; var suffix = "";
        var dash = name.IndexOf('-');
        if (dash > 0) { family = name[..dash]; suffix = name[(dash + 1)..]; }
        else
        {
            foreach (var w in new[] { "BoldItalic", "BoldOblique", "SemiBold", "ExtraBold", "Bold", "Italic", "Light", "Medium", "Black" })
                if (name.EndsWith(w, StringComparison.OrdinalIgnoreCase)) { family = name[..^w.Length]; suffix = w; break; }
        }
        family = family.Replace("PSMT", "").Replace("MT", "");
        if (family.EndsWith(",")) family = family.TrimEnd(',');
        var s = suffix.ToLowerInvariant();
        // Specific words are tested before their parts, with "semibold", "extrabold" and "black"
        // ahead of "bold", so "SemiBold" gives 600; no match gives 400.
        int weight = s.Contains("thin") || s.Contains("hairline") ? 100 : s.Contains("extralight") || s.Contains("ultralight") ? 200
            : s.Contains("semilight") ? 350 : s.Contains("light") ? 300 : s.Contains("medium") ? 500
            : s.Contains("semibold") || s.Contains("demibold") || s.Contains("demi") ? 600 : s.Contains("extrabold") || s.Contains("ultrabold") || s.Contains("heavy") ? 800 : s.Contains("black") ? 900 : s.Contains("bold") ? 700 : 400;
        bool italic = s.Contains("italic") || s.Contains("oblique");
        return (family, weight, italic);
    }

    // ---- table directory -----------------------------------------------
    private static Dictionary<string, (int Offset, int Length)> Tables(byte[] d, int at = 0)
    {
        var map = new Dictionary<string, (int Offset, int Length)>(StringComparer.Ordinal);
        // numTables sits at +4, then 16-byte records from +12 hold tag, checksum, offset and
        // length; records past the buffer end are dropped, as happens with Header's truncated
        // read.
        int n = U16(d, at + 4);
        for (int i = 0; i < n; i++)
        {
            int e = at + 12 + i * 16;
            if (e + 16 > d.Length) break;
            map[Encoding.ASCII.GetString(d, e, 4)] = ((int)U32(d, e + 8), (int)U32(d, e + 12));
        }
        return map;
    }

    /// <summary>Reads just the tables needed for header info (name/OS2) without keeping the file.</summary>
    private static TrueTypeFont Header(string file)
    {
        using var fs = File.OpenRead(file);
        // 12 + 16 × 64 = 1036 bytes cover the directory for up to 64 tables; table data is fetched
        // later by seeking.
        var head = new byte[Math.Min(fs.Length, 12 + 16 * 64)];
        fs.ReadExactly(head, 0, head.Length);
        uint tag = U32(head, 0);
        // CFF-flavoured OpenType and any font lacking glyf or name also yield null and so never
        // enter the index.
        if (tag != 0x00010000 && tag != 0x74727565) return null; // not a TrueType/OpenType file
        var tables = Tables(head);
        if (!tables.ContainsKey("glyf") || !tables.ContainsKey("name")) return null;

        byte[] Read(string n)
        {
            // Missing, empty or over-4,000,000-byte tables read as null.
            if (!tables.TryGetValue(n, out var t) || t.Length <= 0 || t.Length > 4_000_000) return null;
            var b = new byte[t.Length]; fs.Position = t.Offset; fs.ReadExactly(b, 0, b.Length); return b;
        }

        var f = new TrueTypeFont { Path = file, Variable = tables.ContainsKey("fvar") };
        f.ReadNames(Read("name"));
        var os2 = Read("OS/2");
        if (os2 != null && os2.Length >= 64)
        {
            // usWeightClass is at +4 and fsSelection at +62, with bit 0 meaning italic; a shorter
            // table keeps 400 and upright, though a Style containing "italic" still sets Italic.
            f.Weight = U16(os2, 4);
            int sel = U16(os2, 62);
            f.Italic = (sel & 1) != 0;
        }
        if (f.Style.IndexOf("italic", StringComparison.OrdinalIgnoreCase) >= 0) f.Italic = true;
        return f;
    }

    private void ReadNames(byte[] n)
    {
        if (n == null) return;
        // Record count is at +2, string storage at +4, and 12-byte records start at +6; strings
        // running past the table are skipped.
        int count = U16(n, 2);
        int store = U16(n, 4);
        string family = null, fam16 = null, sty2 = null, sty17 = null, ps = null;
        for (int i = 0; i < count; i++)
        {
            int r = 6 + i * 12;
            if (r + 12 > n.Length) break;
            int platform = U16(n, r), enc = U16(n, r + 2), lang = U16(n, r + 4), id = U16(n, r + 6);
            int len = U16(n, r + 8), off = U16(n, r + 10);
            if (store + off + len > n.Length) continue;
            string val;
            if (platform == 3 && (enc == 1 || enc == 10)) val = Encoding.BigEndianUnicode.GetString(n, store + off, len);
            else if (platform == 1 && enc == 0) val = Encoding.Latin1.GetString(n, store + off, len);
            else continue;
            // Mac and US-English (1033) Windows records replace earlier picks, while other
            // languages only fill an empty slot. Typographic ids 16/17 later override legacy 1/2.
            bool pref = platform == 1 || lang == 1033;
            switch (id)
            {
                case 1: if (family == null || pref) family = val; break;
                case 2: if (sty2 == null || pref) sty2 = val; break;
                case 6: if (ps == null) ps = val; break;
                case 16: if (fam16 == null || pref) fam16 = val; break;
                case 17: if (sty17 == null || pref) sty17 = val; break;
            }
        }
        Family = fam16 ?? family ?? ""; Style = sty17 ?? sty2 ?? ""; PostScript = ps ?? "";
    }

    // ---- full load ------------------------------------------------------
    public static TrueTypeFont Load(TrueTypeFont header)
    {
        var d = File.ReadAllBytes(header.Path);
        var tables = Tables(d);
        var f = new TrueTypeFont
        {
            Path = header.Path, Family = header.Family, Style = header.Style, PostScript = header.PostScript,
            Weight = header.Weight, Italic = header.Italic, Variable = header.Variable,
            _data = d, _tables = tables
        };
        int head = tables["head"].Offset;
        f.UnitsPerEm = U16(d, head + 18);
        f.XMin = S16(d, head + 36); f.YMin = S16(d, head + 38); f.XMax = S16(d, head + 40); f.YMax = S16(d, head + 42);
        int indexFormat = S16(d, head + 50);
        int hhea = tables["hhea"].Offset;
        f.Ascender = S16(d, hhea + 4); f.Descender = S16(d, hhea + 6);
        int longHor = U16(d, hhea + 34);
        int maxp = tables["maxp"].Offset;
        f._glyphs = U16(d, maxp + 4);
        // Fallback cap height is 70% of the hhea ascender (1854 → 1297); OS/2 version 2 or later
        // supplies sCapHeight at +88 instead.
        f.CapHeight = (short)(f.Ascender * 0.70);
        if (tables.TryGetValue("OS/2", out var os2) && os2.Length >= 90 && U16(d, os2.Offset) >= 2)
            f.CapHeight = S16(d, os2.Offset + 88);
        // use typo metrics when the OS/2 says so (preferred for sizing)
        if (tables.TryGetValue("OS/2", out os2) && os2.Length >= 72 && (U16(d, os2.Offset + 62) & 0x80) != 0)
        {
            // fsSelection bit 7 selects sTypoAscender/Descender at +68/+70, applied after the
            // cap-height fallback was already taken.
            f.Ascender = S16(d, os2.Offset + 68);
            f.Descender = S16(d, os2.Offset + 70);
        }
        if (tables.TryGetValue("post", out var post) && post.Length >= 16)
        {
            // 16.16 fixed point; the int cast keeps the sign, so 0xFFF40000 becomes -12.0 degrees.
            f.ItalicAngle = (int)U32(d, post.Offset + 4) / 65536.0;
            f.Fixed = U32(d, post.Offset + 12) != 0;
        }
        // advance widths (font units) from hmtx
        int hmtx = tables["hmtx"].Offset;
        f._adv = new ushort[f._glyphs];
        ushort last = 0;
        for (int g = 0; g < f._glyphs; g++)
        {
            // hmtx entries are 4 bytes; glyphs past numberOfHMetrics reuse the last advance, so
            // with 3 metrics and 5 glyphs, glyphs 3 and 4 take glyph 2's width.
            if (g < longHor) last = (ushort)U16(d, hmtx + g * 4);
            f._adv[g] = last;
        }
        // loca
        int loca = tables["loca"].Offset;
        // Short format stores offset/2, so a stored 0x0010 means byte 32.
        f._loca = new int[f._glyphs + 1];
        for (int g = 0; g <= f._glyphs; g++)
            f._loca[g] = indexFormat == 0 ? U16(d, loca + g * 2) * 2 : (int)U32(d, loca + g * 4);
        f.ReadCmap();
        return f;
    }

    private void ReadCmap()
    {
        _cmap = new Dictionary<int, int>();
        var d = _data; int cmap = _tables["cmap"].Offset;
        int n = U16(d, cmap + 2);
        int best = -1, bestKind = -1;
        for (int i = 0; i < n; i++)
        {
            int platform = U16(d, cmap + 4 + i * 8), enc = U16(d, cmap + 6 + i * 8), off = cmap + (int)U32(d, cmap + 8 + i * 8);
            int format = U16(d, off);
            // Windows full-Unicode format 12 outranks Unicode-platform format 12, which outranks
            // BMP format 4; ties keep the earlier record, and with none found every Gid is 0.
            int kind = platform == 3 && enc == 10 && format == 12 ? 3
                : platform == 0 && format == 12 ? 2
                : platform == 3 && enc == 1 && format == 4 ? 1
                : platform == 0 && format == 4 ? 1 : -1;
            if (kind > bestKind) { bestKind = kind; best = off; }
        }
        if (best < 0) return;
        int fmt = U16(d, best);
        if (fmt == 4)
        {
            // segCountX2 sits at +6 and endCode starts at +14, followed by a 2-byte pad, then the
            // startCode, idDelta and idRangeOffset arrays.
            int segCount = U16(d, best + 6) / 2;
            int aEnd = best + 14, aStart = aEnd + segCount * 2 + 2, aDelta = aStart + segCount * 2, aRange = aDelta + segCount * 2;
            for (int s = 0; s < segCount; s++)
            {
                int end = U16(d, aEnd + s * 2), start = U16(d, aStart + s * 2);
                int delta = S16(d, aDelta + s * 2), range = U16(d, aRange + s * 2);
                for (int c = start; c <= end && c != 0xFFFF; c++)
                {
                    int gid;
                    // Wraps at 65536: code 0x41 with delta -29 gives glyph 36.
                    if (range == 0) gid = (c + delta) & 0xFFFF;
                    else
                    {
                        // idRangeOffset counts from its own slot, moving two bytes further per
                        // code past start; a nonzero result still gets the delta. Glyph 0 is never
                        // stored.
                        int at = aRange + s * 2 + range + (c - start) * 2;
                        gid = at + 1 < d.Length ? U16(d, at) : 0;
                        if (gid != 0) gid = (gid + delta) & 0xFFFF;
                    }
                    if (gid != 0) _cmap[c] = gid;
                }
            }
        }
        else if (fmt == 12)
        {
            int groups = (int)U32(d, best + 12);
            for (int g = 0; g < groups; g++)
            {
                int r = best + 16 + g * 12;
                int start = (int)U32(d, r), end = (int)U32(d, r + 4), glyph = (int)U32(d, r + 8);
                // Capped at 70000 codes per group; glyph ids run consecutively from the group's
                // start glyph.
                for (int c = start; c <= end && c - start < 70000; c++) _cmap[c] = glyph + (c - start);
            }
        }
    }

    /// <summary>
    /// Width needs a Load result, since _adv is null on header instances; Gid there just returns 0.
    /// Width converts font units to 1/1000 em: advance 1229 at 2048 units per em gives 600.1.
    /// </summary>
    public int Gid(int codepoint) => _cmap != null && _cmap.TryGetValue(codepoint, out var g) ? g : 0;

    /// <summary>Advance width in PDF text units (1/1000 em).</summary>
    public double Width(int gid) => gid < _adv.Length ? _adv[gid] * 1000.0 / UnitsPerEm : 0;

    /// <summary>Font unit to PDF text unit.</summary>
    public double Scale(double v) => v * 1000.0 / UnitsPerEm;

    // ---- subsetting -----------------------------------------------------
    /// <summary>Produces a minimal sfnt holding only the given glyphs (keeping ids), composites included.</summary>
    public byte[] Subset(IEnumerable<int> gids)
    {
        var keep = new HashSet<int> { 0 };
        var stack = new Stack<int>(gids);
        int glyf = _tables["glyf"].Offset;
        while (stack.Count > 0)
        {
            int g = stack.Pop();
            // Glyph 0 is pre-seeded, so Add fails for it, yet g != 0 still lets it be scanned for
            // components; other repeated ids are skipped, which also ends cycles.
            if (g < 0 || g >= _glyphs || !keep.Add(g) && g != 0) continue;
            int start = _loca[g];
            // Negative numberOfContours marks a composite; its component records follow the
            // 10-byte glyph header.
            if (_loca[g + 1] - start < 10 || S16(_data, glyf + start) >= 0) continue; // empty or simple
            int p = glyf + start + 10;
            ushort flags;
            do
            {
                flags = (ushort)U16(_data, p);
                int comp = U16(_data, p + 2);
                if (!keep.Contains(comp)) stack.Push(comp);
                // After the flags and glyph id come two arguments of 2 bytes each when bit 0 is
                // set, else 1 byte each, then 2, 4 or 8 transform bytes; bit 5 means more
                // components follow.
                p += 4 + ((flags & 0x0001) != 0 ? 4 : 2); // args
                if ((flags & 0x0008) != 0) p += 2;        // scale one
                else if ((flags & 0x0040) != 0) p += 4;  // scale x/y
                else if ((flags & 0x0080) != 0) p += 8;  // 2x2
            } while ((flags & 0x0020) != 0);
        }
        // rebuild glyf + loca in id order
        var glyfOut = new MemoryStream();
        // Every id keeps a slot and unkept ones get zero length, so ids, hmtx and maxp stay
        // consistent. With glyph 0 of 12 bytes and only glyph 2 of 30 bytes kept, loca reads 0,
        // 12, 12, 44.
        var locaOut = new int[_glyphs + 1];
        for (int g = 0; g < _glyphs; g++)
        {
            locaOut[g] = (int)glyfOut.Length;
            if (keep.Contains(g))
            {
                int a = _loca[g], b = _loca[g + 1];
                if (b > a) glyfOut.Write(_data, glyf + a, b - a);
            }
            while (glyfOut.Length % 4 != 0) glyfOut.WriteByte(0);
        }
        locaOut[_glyphs] = (int)glyfOut.Length;
        var loca = new byte[(_glyphs + 1) * 4];
        for (int g = 0; g <= _glyphs; g++) Put32(loca, g * 4, (uint)locaOut[g]);

        // copy verbatim: cvt/fpgm/prep/hhea/hmtx/maxp; patch head (index format 1, zero checksum)
        var tags = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        // Other tables, such as name, cmap, post and OS/2, are not carried into the subset.
        foreach (var t in new[] { "cvt ", "fpgm", "prep", "hhea", "hmtx", "maxp" })
            if (_tables.TryGetValue(t, out var s)) tags[t] = _data.AsSpan(s.Offset, s.Length).ToArray();
        var head = _data.AsSpan(_tables["head"].Offset, _tables["head"].Length).ToArray();
        // Zeroed so the head record checksum and the whole-file sum are both taken with the slot
        // empty.
        Put32(head, 8, 0);         // checksumAdjustment slot
        head[50] = 0; head[51] = 1; // indexToLocFormat = long
        tags["head"] = head;
        tags["loca"] = loca;
        tags["glyf"] = glyfOut.ToArray();

        // assemble sfnt
        int n = tags.Count;
        // searchRange is 16 × the largest power of two ≤ n; for n = 9 that gives entrySelector 3,
        // searchRange 128 and rangeShift 16.
        int searchRange = 1, rangeShift, entrySelector = 0;
        while (searchRange * 2 <= n) { searchRange *= 2; entrySelector++; }
        searchRange *= 16;
        rangeShift = n * 16 - searchRange;
        using var ms = new MemoryStream();
        int headerLen = 12 + 16 * n;
        var hdr = new byte[headerLen];
        Put32(hdr, 0, 0x00010000); Put16(hdr, 4, n); Put16(hdr, 6, searchRange); Put16(hdr, 8, entrySelector); Put16(hdr, 10, rangeShift);
        ms.Write(hdr, 0, headerLen);
        // The sorted map emits tables in ordinal tag order, as binary search over the directory
        // needs; the zeroed directory written above is filled here and copied to the front
        // afterwards.
        int rec = 0, headPos = 0;
        foreach (var kv in tags)
        {
            int offset = (int)ms.Length;
            if (kv.Key == "head") headPos = offset;
            ms.Write(kv.Value, 0, kv.Value.Length);
            while (ms.Length % 4 != 0) ms.WriteByte(0);
            int e = 12 + rec * 16;
            for (int i = 0; i < 4; i++) hdr[e + i] = (byte)kv.Key[i];
            Put32(hdr, e + 4, Checksum(kv.Value));
            Put32(hdr, e + 8, (uint)offset);
            Put32(hdr, e + 12, (uint)kv.Value.Length);
            rec++;
        }
        var outBytes = ms.ToArray();
        Buffer.BlockCopy(hdr, 0, outBytes, 0, headerLen);
        // head's checksumAdjustment = 0xB1B0AFBA - checksum(whole file)
        Put32(outBytes, headPos + 8, 0xB1B0AFBA - Checksum(outBytes));
        return outBytes;
    }

    private static uint Checksum(byte[] b)
    {
        // Big-endian 32-bit words are summed with wraparound; a short tail is zero-padded, e.g. 01
        // 02 03 05 06 gives 0x01020305 + 0x06000000 = 0x07020305.
        uint sum = 0;
        for (int i = 0; i < b.Length; i += 4)
        {
            uint v = 0;
            for (int k = 0; k < 4; k++) v = (v << 8) | (i + k < b.Length ? b[i + k] : (byte)0);
            sum += v;
        }
        return sum;
    }

    // big-endian readers
    private static int U16(byte[] d, int at) => (d[at] << 8) | d[at + 1];
    private static short S16(byte[] d, int at) => (short)((d[at] << 8) | d[at + 1]);
    private static uint U32(byte[] d, int at) => ((uint)d[at] << 24) | ((uint)d[at + 1] << 16) | ((uint)d[at + 2] << 8) | d[at + 3];
    private static void Put16(byte[] d, int at, int v) { d[at] = (byte)(v >> 8); d[at + 1] = (byte)v; }
    private static void Put32(byte[] d, int at, uint v) { d[at] = (byte)(v >> 24); d[at + 1] = (byte)(v >> 16); d[at + 2] = (byte)(v >> 8); d[at + 3] = (byte)v; }
}
