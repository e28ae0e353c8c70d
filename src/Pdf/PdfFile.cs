/*
 * Loads a PDF from bytes into an object index and a flat page list, decodes streams, and writes an
 * incremental update as new bytes. Open first follows the startxref chain through xref tables and
 * xref streams, newest section first. If that fails or gives no Root, it rebuilds the index by
 * scanning for object headers. Objects are then fetched lazily through Get, which caches every
 * result, including failures. SaveIncremental copies the original bytes and appends new objects
 * plus an xref section. That section links back with Prev only when the index came from a real
 * chain (_startXref > 0).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zahvat.Pdf;

/// <summary>One PDF file: parse (with recovery), page tree and incremental save.</summary>
internal sealed class PdfFile
{
    /// <summary>
    /// The raw file bytes. Offsets in the xref index and in saved sections refer to positions in
    /// this array.
    /// </summary>
    public readonly byte[] Data;
    public List<PdfPage> Pages { get; } = new();

    public PdfDict Trailer { get; private set; }
    /// <summary>
    /// Keyed by object number. For type 1, A is a byte offset in Data and B the generation. For
    /// type 2, A is the object-stream number and B the index within it. The first section read for
    /// a number wins, because later writes are skipped with ContainsKey.
    /// </summary>
    private readonly Dictionary<int, (int Type, long A, int B)> _xref = new();   // type 0 free,1 offset,2 objstm
    /// <summary>
    /// Memo of parsed objects by number. It holds PdfNull while an object is being read and
    /// afterwards whatever the read produced.
    /// </summary>
    private readonly Dictionary<int, PdfObj> _cache = new();
    /// <summary>
    /// Keys compare by reference, so two font dictionaries with equal contents still get separate
    /// entries.
    /// </summary>
    internal readonly Dictionary<PdfDict, PdfFont> Fonts = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Offset of the newest xref section. Zero means the index was rebuilt by scanning and there is
    /// no section to link back to.
    /// </summary>
    private int _startXref;
    /// <summary>
    /// Set by the newest section only. It decides whether SaveIncremental writes a stream or a
    /// table.
    /// </summary>
    private bool _xrefStream;

    PdfFile(byte[] data) => Data = data;

    public static PdfFile Open(string path) => Open(File.ReadAllBytes(path));

    /// <summary>
    /// Order matters: the xref index must exist before Trailer is inspected, and encryption is
    /// checked before any page objects are read. Parse exceptions during xref loading are treated
    /// the same as a false result.
    /// </summary>
    public static PdfFile Open(byte[] data)
    {
        var f = new PdfFile(data);
        bool xrefOk;
        try { xrefOk = f.LoadXref(); } catch { xrefOk = false; }
        if (!xrefOk || f.Trailer?["Root"] == null) f.Reconstruct();
        if (f.Trailer?["Encrypt"] != null) throw new PdfEncryptedException();
        f.LoadPages();
        return f;
    }

    // ---- cross reference -------------------------------------------------
    bool LoadXref()
    {
        // Only the last 2048 bytes are searched, and LastIndexOf scans backwards so the final
        // startxref is found first.
        int from = Math.Max(0, Data.Length - 2048);
        int sx = LastIndexOf("startxref", from);
        if (sx < 0) return false;
        var par = new PdfParser(Data, sx + 9);
        if (par.Read() is not PdfNum n) return false;
        _startXref = n.I;
        int at = _startXref;
        var seen = new HashSet<int>();
        bool first = true;
        // The seen set stops Prev chains that loop back to an offset already read.
        while (at > 0 && at < Data.Length && seen.Add(at))
        {
            var dict = ReadXrefSection(at, first);
            if (dict == null) return false;
            // Only the newest section's dictionary becomes Trailer. Older trailers contribute xref
            // entries only.
            if (first) { Trailer = dict; first = false; }
            // Hybrid files: the XRefStm section is read after the table of the same revision, so
            // table entries take precedence for numbers present in both.
            if (dict["XRefStm"] is PdfNum xs && seen.Add(xs.I)) ReadXrefSection(xs.I, false);
            // A missing Prev gives 0, which ends the loop.
            at = (dict["Prev"] as PdfNum)?.I ?? 0;
        }
        return Trailer != null;
    }

    /// Reads one xref section (table or stream) into <see cref="_xref"/> where not already known.
    PdfDict ReadXrefSection(int at, bool newest)
    {
        var p = new PdfParser(Data, at);
        p.SkipWs();
        // Classic table: repeated subsection headers "start count" followed by count rows of
        // offset, generation and keyword, until "trailer".
        if (p.At(p.Pos, "xref"))
        {
            if (newest) _xrefStream = false;
            p.Pos += 4;
            while (true)
            {
                p.SkipWs();
                if (p.At(p.Pos, "trailer"))
                {
                    p.Pos += 7;
                    return p.Read() as PdfDict;
                }
                if (p.Read() is not PdfNum start || p.Read() is not PdfNum count) return null;
                p.SkipWs();
                for (int i = 0; i < count.I; i++)
                {
                    // Keyword "n" marks an in-use entry. Anything else, normally "f", is stored as
                    // free with offset 0.
                    if (p.Read() is not PdfNum off || p.Read() is not PdfNum gen || p.Read() is not PdfKeyword kw) return null;
                    int num = start.I + i;
                    if (!_xref.ContainsKey(num))
                        _xref[num] = kw.V == "n" ? (1, (long)off.V, gen.I) : (0, 0L, gen.I);
                }
            }
        }
        // cross reference stream
        if (newest) _xrefStream = true;
        // Otherwise the offset must hold "num gen obj" followed by a stream dictionary with W
        // widths.
        if (p.Read() is not PdfNum || p.Read() is not PdfNum || p.Read() is not PdfKeyword okw || okw.V != "obj") return null;
        if (ReadObjectBody(p) is not PdfStream st) return null;
        var d = st.Dict;
        var w = (d["W"] as PdfArr)?.V.Select(x => ((PdfNum)x).I).ToArray();
        if (w == null || w.Length < 3) return null;
        int size = (d["Size"] as PdfNum)?.I ?? 0;
        // Without Index, one subsection is assumed, covering objects 0 to Size-1.
        var index = (d["Index"] as PdfArr)?.V.Select(x => ((PdfNum)x).I).ToArray() ?? new[] { 0, size };
        var raw = Decode(st);
        int pos = 0, rowSize = w[0] + w[1] + w[2];
        for (int k = 0; k + 1 < index.Length; k += 2)
        for (int i = 0; i < index[k + 1] && pos + rowSize <= raw.Length; i++, pos += rowSize)
        {
            // Each field is big-endian. A zero-width type field defaults to type 1. For example, W
            // [1 2 1] and row bytes 01 00 0F 00 give type 1, offset 15, generation 0.
            long t = w[0] == 0 ? 1 : Field(raw, pos, w[0]);
            long fa = Field(raw, pos + w[0], w[1]);
            long fb = Field(raw, pos + w[0] + w[1], w[2]);
            int num = index[k] + i;
            // Type 0 and unknown types are recorded as free, which still blocks older sections
            // from defining that number.
            if (!_xref.ContainsKey(num))
                _xref[num] = t switch { 1 => (1, fa, (int)fb), 2 => (2, fa, (int)fb), _ => (0, 0, 0) };
        }
        return d;
    }

    /// <summary>
    /// Reads n bytes big-endian, so n = 0 yields 0.
    /// </summary>
    static long Field(byte[] d, int at, int n) { long v = 0; for (int i = 0; i < n; i++) v = (v << 8) | d[at + i]; return v; }

    int LastIndexOf(string text, int from)
    {
        // Backward search that returns the start of the last match beginning at or after from, or
        // -1.
        for (int i = Data.Length - text.Length; i >= from; i--)
        {
            int j = 0;
            while (j < text.Length && Data[i + j] == text[j]) j++;
            if (j == text.Length) return i;
        }
        return -1;
    }

    /// <summary>No usable file structure: index every "n m obj" found by scanning.</summary>
    void Reconstruct()
    {
        // The cache is cleared too, since objects parsed via a broken index may be wrong.
        _xref.Clear();
        _cache.Clear();
        string text = Encoding.Latin1.GetString(Data);
        // Latin1 maps each byte to one char, so match indexes equal byte offsets. A later header
        // with the same number overwrites an earlier one, so the last occurrence wins.
        foreach (Match m in Regex.Matches(text, @"(?<![0-9])(\d{1,7})\s+(\d{1,5})\s+obj\b"))
            _xref[int.Parse(m.Groups[1].Value)] = (1, m.Index, int.Parse(m.Groups[2].Value));
        var trailer = new PdfDict();
        // Uses the last "trailer" keyword in the file, if its dictionary parses.
        int ti = text.LastIndexOf("trailer", StringComparison.Ordinal);
        if (ti >= 0)
        {
            var td = new PdfParser(Data, ti + 7).Read() as PdfDict;
            if (td != null) trailer = td;
        }
        // With no usable Root, every indexed object is parsed and the first with /Type /Catalog in
        // key enumeration order becomes Root.
        if (trailer["Root"] == null)
        {
            // find a Catalog
            foreach (int num in _xref.Keys.ToList())
            {
                if (Get(num) is PdfDict d && d["Type"] is PdfName nm && nm.V == "Catalog") { trailer["Root"] = new PdfRef(num, _xref[num].B); break; }
            }
        }
        // Size is one past the highest number found, or 1 when nothing was found.
        trailer["Size"] = new PdfNum(_xref.Count == 0 ? 1 : _xref.Keys.Max() + 1);
        Trailer = trailer;
        // Zero tells SaveIncremental to write a full table with no Prev.
        _startXref = 0;
        _xrefStream = false;
    }

    // ---- object access ---------------------------------------------------
    public PdfObj Resolve(PdfObj o, int depth = 0)
    {
        // Follows reference chains at most 32 steps. Past that, the reference itself is returned
        // instead of a value.
        if (o is not PdfRef r || depth >= 32) return o;
        return Resolve(Get(r.Num), depth + 1);
    }

    public PdfDict Dict(PdfObj o) => Resolve(o) as PdfDict ?? (Resolve(o) as PdfStream)?.Dict;

    /// <summary>Generation number of an object taken from the cross reference (0 if unknown).</summary>
    public int GenOf(int num) => _xref.TryGetValue(num, out var e) && e.Type == 1 ? e.B : 0;

    public PdfObj Get(int num)
    {
        if (_cache.TryGetValue(num, out var hit)) return hit;
        // The placeholder makes a re-entrant Get of the same number, such as a self-referencing
        // stream Length or object stream, return null instead of recursing.
        _cache[num] = PdfNull.I; // guard against reference cycles
        PdfObj result = PdfNull.I;
        if (_xref.TryGetValue(num, out var e))
        {
            try
            {
                if (e.Type == 1)
                {
                    var p = new PdfParser(Data, (int)e.A);
                    if (p.Read() is PdfNum && p.Read() is PdfNum && p.Read() is PdfKeyword kw && kw.V == "obj")
                        result = ReadObjectBody(p) ?? PdfNull.I;
                }
                else if (e.Type == 2) result = FromObjStm((int)e.A, e.B, num) ?? PdfNull.I;
            }
            catch { result = PdfNull.I; }
        }
        // Failures are cached as PdfNull too, so a broken object is parsed only once.
        _cache[num] = result;
        return result;
    }

    /// <summary>
    /// -1 means NewNum has not yet chosen a starting number.
    /// </summary>
    int _nextNum = -1;

    /// <summary>
    /// The object-stream header (N pairs of number and relative offset) is parsed once per stream
    /// and cached in _objStm. Each object is then parsed at First plus its offset.
    /// </summary>
    PdfObj FromObjStm(int stmNum, int index, int num)
    {
        if (!_objStm.TryGetValue(stmNum, out var c))
        {
            if (Get(stmNum) is not PdfStream s) return null;
            var raw = Decode(s);
            // N is clamped to half the decoded length to bound the arrays when N is damaged.
            int n = Math.Clamp((s.Dict["N"] as PdfNum)?.I ?? 0, 0, raw.Length / 2);
            int first = (s.Dict["First"] as PdfNum)?.I ?? 0;
            var nums = new int[n]; var offs = new int[n];
            var p = new PdfParser(raw, 0);
            for (int i = 0; i < n; i++) { nums[i] = (p.Read() as PdfNum)?.I ?? -1; offs[i] = (p.Read() as PdfNum)?.I ?? 0; }
            c = (raw, first, nums, offs);
            _objStm[stmNum] = c;
        }
        // The xref index is tried first as a hint. If its number does not match, the header is
        // searched by object number.
        int at = index >= 0 && index < c.Nums.Length && c.Nums[index] == num ? index : Array.IndexOf(c.Nums, num);
        if (at < 0) return null;
        return new PdfParser(c.Data, c.First + c.Offsets[at]).Read();
    }

    private readonly Dictionary<int, (byte[] Data, int First, int[] Nums, int[] Offsets)> _objStm = new();

    /// <summary>After "N obj": a value, possibly followed by a stream.</summary>
    PdfObj ReadObjectBody(PdfParser p)
    {
        var val = p.Read();
        if (val is not PdfDict dict) return val;
        int save = p.Pos;
        p.SkipWs();
        // If "stream" does not follow the dictionary, the position is restored so the caller sees
        // only the dictionary.
        if (!p.At(p.Pos, "stream")) { p.Pos = save; return dict; }
        // Data starts after the keyword and one optional CR and/or LF. "stream\r\n" skips both.
        int start = p.Pos + 6;
        if (start < Data.Length && Data[start] == (byte)'\r') start++;
        if (start < Data.Length && Data[start] == (byte)'\n') start++;
        int len = -1;
        if (dict["Length"] is PdfNum ln) len = ln.I;
        else if (dict["Length"] is PdfRef lr && lr.Num != 0) len = (Get(lr.Num) as PdfNum)?.I ?? -1;
        // Length is trusted only if it stays within Data and "endstream" follows it after
        // whitespace. Otherwise the data is cut at the next "endstream", minus one trailing LF and
        // one CR before it.
        if (len < 0 || start + len > Data.Length || !EndstreamNear(start + len))
        {
            int ei = IndexOf("endstream", start);
            if (ei < 0) ei = Data.Length;
            int end = ei;
            if (end > start && Data[end - 1] == '\n') end--;
            if (end > start && Data[end - 1] == '\r') end--;
            len = end - start;
        }
        var raw = new byte[len];
        Buffer.BlockCopy(Data, start, raw, 0, len);
        return new PdfStream(dict, raw);
    }

    bool EndstreamNear(int at)
    {
        var p = new PdfParser(Data, at);
        p.SkipWs();
        return p.At(p.Pos, "endstream");
    }

    int IndexOf(string text, int from)
    {
        for (int i = from; i + text.Length <= Data.Length; i++)
        {
            int j = 0;
            while (j < text.Length && Data[i + j] == text[j]) j++;
            if (j == text.Length) return i;
        }
        return -1;
    }

    // ---- stream filters --------------------------------------------------
    /// <summary>Applies the stream filter chain (and predictors) to raw stream data.</summary>
    public byte[] Decode(PdfStream s)
    {
        var raw = s.Raw;
        // Filter can be a single name or an array applied in order. DecodeParms is matched to each
        // filter by position when it is an array.
        var filters = Resolve(s.Dict["Filter"]) switch
        {
            PdfName n => new List<PdfObj> { n },
            PdfArr a => a.V,
            _ => new List<PdfObj>()
        };
        var parms = Resolve(s.Dict["DecodeParms"]);
        for (int i = 0; i < filters.Count; i++)
        {
            string f = (Resolve(filters[i]) as PdfName)?.V ?? "";
            var dp = parms is PdfArr a ? (i < a.Count ? Dict(a[i]) : null) : Dict(parms);
            switch (f)
            {
                case "FlateDecode": case "Fl": raw = Predict(Inflate(raw), dp); break;
                case "LZWDecode": case "LZW": raw = Predict(Lzw(raw, (dp?["EarlyChange"] as PdfNum)?.I ?? 1), dp); break;
                case "AHx": case "ASCIIHexDecode": raw = AsciiHex(raw); break;
                case "A85": case "ASCII85Decode": raw = Ascii85(raw); break;
                // An unsupported or unnamed filter stops the chain, so later filters are not
                // applied either.
                default:
                    // Other filters: the data is returned as decoded so far.
                    return raw;
            }
        }
        return raw;
    }

    static byte[] Inflate(byte[] data)
    {
        try
        {
            // Tries zlib framing first, including its header and checksum.
            using var st = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
            using var ms = new MemoryStream();
            st.CopyTo(ms);
            return ms.ToArray();
        }
        catch
        {
            // Damaged stream: inflate as much as possible.
            var ms = new MemoryStream();
            try
            {
                // Fallback: skip the 2-byte zlib header and inflate raw deflate data. Output read
                // before an error is kept in ms.
                using var st = new DeflateStream(new MemoryStream(data, data.Length > 2 ? 2 : 0, Math.Max(0, data.Length - 2)), CompressionMode.Decompress);
                var buf = new byte[8192];
                int n;
                while ((n = st.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
            }
            catch { }
            return ms.ToArray();
        }
    }

    static byte[] Predict(byte[] data, PdfDict dp)
    {
        int pred = (dp?["Predictor"] as PdfNum)?.I ?? 1;
        // Values below 10 return the data unchanged. PNG predictors (10 and up) choose the filter
        // per row from its leading type byte.
        if (pred < 10) return data;
        int colors = (dp["Colors"] as PdfNum)?.I ?? 1;
        int bpc = (dp["BitsPerComponent"] as PdfNum)?.I ?? 8;
        int columns = (dp["Columns"] as PdfNum)?.I ?? 1;
        // Bytes per pixel, at least 1, so sub-byte samples use the previous byte as "left".
        int bpp = Math.Max(1, (colors * bpc) / 8);
        // For example, Colors 1, BitsPerComponent 8 and Columns 5 give rowLen 5, so each encoded
        // row takes 6 bytes with its type byte. A trailing partial row is dropped.
        int rowLen = (colors * bpc * columns + 7) / 8;
        var ms = new MemoryStream();
        byte[] prev = new byte[rowLen], cur = new byte[rowLen];
        for (int pos = 0; pos + 1 + rowLen <= data.Length; pos += rowLen + 1)
        {
            int type = data[pos];
            Buffer.BlockCopy(data, pos + 1, cur, 0, rowLen);
            for (int i = 0; i < rowLen; i++)
            {
                // Left and upper-left are 0 in the first bpp bytes. prev starts zeroed, so the
                // first row has no "up".
                int left = i < bpp ? 0 : cur[i - bpp];
                int up = prev[i];
                int upper = i < bpp ? 0 : prev[i - bpp];
                // The result is cast to byte, so sums wrap modulo 256. Type 3 averages with
                // integer division, and unknown types leave bytes unchanged.
                cur[i] = (byte)(type switch
                {
                    1 => cur[i] + left,
                    2 => cur[i] + up,
                    3 => cur[i] + (left + up) / 2,
                    4 => cur[i] + Paeth(left, up, upper),
                    _ => cur[i]
                });
            }
            ms.Write(cur, 0, rowLen);
            (prev, cur) = (cur, prev);
        }
        return ms.ToArray();
    }

    static int Paeth(int a, int b, int c)
    {
        // Picks the neighbour closest to a+b-c, preferring a then b on ties. For a=10, b=20, c=15,
        // p=15 and the distances are 5, 5, 0, so c is returned.
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    static byte[] AsciiHex(byte[] data)
    {
        var list = new List<byte>();
        int hi = -1;
        foreach (byte b in data)
        {
            if (b == '>') break;
            // Accepts digits and either case of a-f. Whitespace and other bytes are skipped.
            int v = b is >= (byte)'0' and <= (byte)'9' ? b - '0' : (b | 32) is >= 'a' and <= 'f' ? (b | 32) - 'a' + 10 : -1;
            if (v < 0) continue;
            if (hi < 0) hi = v; else { list.Add((byte)(hi * 16 + v)); hi = -1; }
        }
        // A leftover odd digit counts as the high nibble: a final "A" gives 0xA0.
        if (hi >= 0) list.Add((byte)(hi * 16));
        return list.ToArray();
    }

    static byte[] Ascii85(byte[] data)
    {
        var list = new List<byte>();
        var tuple = new int[5];
        int k = 0;
        for (int i = 0; i < data.Length; i++)
        {
            byte b = data[i];
            if (b == '~') break;
            if (PdfParser.IsWs(b)) continue;
            // 'z' is a shorthand for four zero bytes only at a group boundary. Elsewhere it falls
            // through and is treated as a digit.
            if (b == 'z' && k == 0) { list.AddRange(new byte[4]); continue; }
            if (b < 33 || b > 117) continue;
            tuple[k++] = b - 33;
            if (k == 5)
            {
                long v = 0;
                foreach (int t in tuple) v = v * 85 + t;
                list.Add((byte)(v >> 24)); list.Add((byte)(v >> 16)); list.Add((byte)(v >> 8)); list.Add((byte)v);
                k = 0;
            }
        }
        // A final group of k chars is padded with 'u' (84) and yields k-1 bytes. A lone char
        // yields nothing.
        if (k > 1)
        {
            for (int i = k; i < 5; i++) tuple[i] = 84;
            long v = 0;
            foreach (int t in tuple) v = v * 85 + t;
            for (int i = 0; i < k - 1; i++) list.Add((byte)(v >> (24 - 8 * i)));
        }
        return list.ToArray();
    }

    static byte[] Lzw(byte[] data, int early)
    {
        var dict = new List<byte[]>();
        var ms = new MemoryStream();
        void Reset()
        {
            dict.Clear();
            for (int i = 0; i < 256; i++) dict.Add(new[] { (byte)i });
            // Codes 256 (clear) and 257 (end of data) are reserved, so the first added string gets
            // code 258.
            dict.Add(null); dict.Add(null); // 256, 257 placeholders
        }
        Reset();
        int bits = 9;
        int pos = 0;
        byte[] prev = null;
        // Continues only while the bytes hold the next whole code, read MSB first.
        while ((pos + bits + 7) / 8 <= data.Length)
        {
            int code = 0;
            for (int i = 0; i < bits; i++) { code = (code << 1) | ((data[pos >> 3] >> (7 - (pos & 7))) & 1); pos++; }
            // Clear resets the table and code width and forgets the previous string.
            if (code == 256) { Reset(); bits = 9; prev = null; continue; }
            if (code == 257) break;
            byte[] entry;
            // A code not yet in the table is the one about to be added: the previous string plus
            // its own first byte.
            if (code < dict.Count && dict[code] != null) entry = dict[code];
            else if (prev != null) { entry = new byte[prev.Length + 1]; prev.CopyTo(entry, 0); entry[^1] = prev[0]; }
            else break;
            ms.Write(entry, 0, entry.Length);
            // Each code after the first adds the previous string extended with the first byte of
            // the current one.
            if (prev != null)
            {
                var add = new byte[prev.Length + 1];
                prev.CopyTo(add, 0); add[^1] = entry[0];
                dict.Add(add);
            }
            prev = entry;
            // EarlyChange shifts the width switch one entry earlier. With early 1, the width
            // becomes 10 bits once the table holds 511 entries (511+1 = 512).
            int size = dict.Count + early;
            bits = size >= 2048 ? 12 : size >= 1024 ? 11 : size >= 512 ? 10 : 9;
        }
        return ms.ToArray();
    }

    // ---- page tree -------------------------------------------------------
    void LoadPages()
    {
        var root = Dict(Trailer["Root"]);
        var seen = new HashSet<int>();
        void Walk(PdfObj node, PdfDict res, double[] box, int rot, int depth, double[] crop = null)
        {
            // Depth cap and the seen set of object numbers guard against cyclic or very deep page
            // trees. Direct dictionaries have number -1 and are not tracked.
            if (depth > 64) return;
            int objNum = node is PdfRef r ? r.Num : -1;
            if (objNum >= 0 && !seen.Add(objNum)) return;
            var d = Dict(node);
            if (d == null) return;
            // Resources, MediaBox, Rotate and CropBox are inherited: values found on a node are
            // passed down to all its kids unless a kid overrides them.
            if (d["Resources"] != null) res = Dict(d["Resources"]);
            if (Resolve(d["MediaBox"]) is PdfArr mb && mb.Count == 4)
                box = mb.V.Select(x => (Resolve(x) as PdfNum)?.V ?? 0).ToArray();
            if (Resolve(d["Rotate"]) is PdfNum rn) rot = rn.I;
            if (Resolve(d["CropBox"]) is PdfArr cb && cb.Count == 4)
                crop = cb.V.Select(x => (Resolve(x) as PdfNum)?.V ?? 0).ToArray();
            string type = (d["Type"] as PdfName)?.V;
            // A node without Type still counts as an intermediate node if it has Kids. Any other
            // node becomes a page.
            if (type == "Pages" || (type == null && d["Kids"] != null))
            {
                if (Resolve(d["Kids"]) is PdfArr kids)
                    foreach (var k in kids.V) Walk(k, res, box, rot, depth + 1, crop);
                return;
            }
            // Rotation is normalised into 0..359, so -90 becomes 270. Missing resources become an
            // empty dictionary.
            Pages.Add(new PdfPage { Num = objNum, Gen = objNum >= 0 ? GenOf(objNum) : 0, Dict = d, Resources = res ?? new PdfDict(), MediaBox = box, CropBox = crop, Rotate = ((rot % 360) + 360) % 360 });
        }
        // The walk starts from the catalog's Pages entry with a default 612 x 792 MediaBox, no
        // rotation and no resources.
        Walk(root?["Pages"], null, new double[] { 0, 0, 612, 792 }, 0, 0);
    }

    /// <summary>Concatenated and decoded content streams of a page.</summary>
    public byte[] PageContent(PdfPage page)
    {
        var content = Resolve(page.Dict["Contents"]);
        var ms = new MemoryStream();
        void Add(PdfObj o)
        {
            if (Resolve(o) is PdfStream s)
            {
                var raw = Decode(s);
                ms.Write(raw, 0, raw.Length);
                // A newline is added after each stream so tokens at the end of one stream and the
                // start of the next do not merge.
                ms.WriteByte((byte)'\n');
            }
        }
        if (content is PdfArr a) foreach (var o in a.V) Add(o);
        else Add(page.Dict["Contents"]);
        return ms.ToArray();
    }

    // ---- saving ----------------------------------------------------------
    public int NewNum()
    {
        // The first call starts after both the trailer Size and the highest indexed number. Later
        // calls keep counting, so numbers stay unique across saves of this instance.
        if (_nextNum < 0)
            _nextNum = Math.Max((Trailer["Size"] as PdfNum)?.I ?? 0, _xref.Count == 0 ? 1 : _xref.Keys.Max() + 1);
        return _nextNum++;
    }

    /// <summary>Appends a new revision containing the given objects (num -> new object, new gen 0).</summary>
    public byte[] SaveIncremental(IDictionary<int, PdfObj> objects)
    {
        var ms = new MemoryStream();
        ms.Write(Data, 0, Data.Length);
        // A newline is added if needed so the first appended header begins on its own line.
        if (Data.Length != 0 && Data[^1] != 10 && Data[^1] != 13) ms.WriteByte((byte)'\n');

        var offsets = new SortedDictionary<int, (long Off, int Gen)>();
        foreach (var kv in objects)
        {
            // Each object is written with its generation from the current index, or 0 if not in
            // use there.
            int gen = GenOf(kv.Key);
            offsets[kv.Key] = (ms.Position, gen);
            PdfWriter.Ascii(ms, $"{kv.Key} {gen} obj\n");
            PdfWriter.Write(ms, kv.Value);
            PdfWriter.Ascii(ms, "\nendobj\n");
        }
        // A cross reference rebuilt by scanning has no section to link back to with Prev, so the
        // new section lists every object, unchanged ones at their place in the original data.
        if (_startXref == 0)
            foreach (var (num, e) in _xref)
                if (e.Type == 1 && !offsets.ContainsKey(num)) offsets[num] = (e.A, e.B);

        // Size covers the old Size, every number written, and every number handed out by NewNum.
        int size = Math.Max((Trailer["Size"] as PdfNum)?.I ?? 0, offsets.Count == 0 ? 0 : offsets.Keys.Max() + 1);
        if (_nextNum > size) size = _nextNum;
        var trailer = new PdfDict();
        // Only Root, Info and ID carry over from the old trailer. Encrypt never reaches here
        // because Open rejects it.
        foreach (string key in new[] { "Root", "Info", "ID" })
            if (Trailer[key] != null) trailer[key] = Trailer[key];
        // Prev links back only to a real xref section. A rebuilt index has none, so the table
        // above lists all objects instead.
        if (_startXref > 0) trailer["Prev"] = new PdfNum(_startXref);
        long xrefAt = ms.Position;

        // A stream is written only when the newest original section was a stream and came from a
        // real chain. Otherwise a classic table is written.
        if (_xrefStream && _startXref > 0)
        {
            // modern file: write a cross reference stream
            int xrefNum = size++;
            // The xref stream lists itself, at the offset where its own header begins.
            offsets[xrefNum] = (xrefAt, 0);
            var index = new PdfArr();
            var rows = new MemoryStream();
            foreach (var (start, count) in Runs(offsets.Keys))
            {
                index.V.Add(new PdfNum(start)); index.V.Add(new PdfNum(count));
                for (int n = start; n < start + count; n++)
                {
                    var (off, gen) = offsets[n];
                    // Row layout matches W [1 4 2]: type 1, four-byte offset and two-byte
                    // generation, all big-endian.
                    rows.WriteByte(1);
                    rows.WriteByte((byte)(off >> 24)); rows.WriteByte((byte)(off >> 16)); rows.WriteByte((byte)(off >> 8)); rows.WriteByte((byte)off);
                    rows.WriteByte((byte)(gen >> 8)); rows.WriteByte((byte)gen);
                }
            }
            trailer["Type"] = new PdfName("XRef");
            trailer["Size"] = new PdfNum(size);
            trailer["Index"] = index;
            trailer["W"] = new PdfArr(new PdfNum(1), new PdfNum(4), new PdfNum(2));
            PdfWriter.Ascii(ms, $"{xrefNum} 0 obj\n");
            PdfWriter.Write(ms, new PdfStream(trailer, rows.ToArray()));
            PdfWriter.Ascii(ms, "\nendobj\n");
        }
        else
        {
            // Each table row is exactly 20 bytes: a 10-digit offset, a space, a 5-digit
            // generation, a space, "n" and CRLF.
            PdfWriter.Ascii(ms, "xref\n");
            foreach (var (start, count) in Runs(offsets.Keys))
            {
                PdfWriter.Ascii(ms, $"{start} {count}\n");
                for (int n = start; n < start + count; n++)
                {
                    var (off, gen) = offsets[n];
                    PdfWriter.Ascii(ms, off.ToString("D10") + " " + gen.ToString("D5") + " n\r\n");
                }
            }
            trailer["Size"] = new PdfNum(size);
            PdfWriter.Ascii(ms, "trailer\n");
            PdfWriter.Write(ms, trailer);
            PdfWriter.Ascii(ms, "\n");
        }
        // startxref points at the section just written, which is the newest one for readers.
        PdfWriter.Ascii(ms, $"startxref\n{xrefAt}\n%%EOF\n");
        return ms.ToArray();
    }

    /// <summary>
    /// Splits sorted numbers into consecutive runs for subsection headers. For example, 3, 4, 5, 9
    /// gives (3,3) and (9,1), and an empty input gives none.
    /// </summary>
    static IEnumerable<(int Start, int Count)> Runs(IEnumerable<int> sorted)
    {
        int start = -1, prev = -2;
        foreach (int n in sorted)
        {
            // A gap ends the current run. The start of -1 marks that no run has begun yet.
            if (n != prev + 1)
            {
                if (start >= 0) yield return (start, prev - start + 1);
                start = n;
            }
            prev = n;
        }
        if (start >= 0) yield return (start, prev - start + 1);
    }
}
