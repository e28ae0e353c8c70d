/*
 * Reads an AVIF (HEIF) box tree to find the primary AV1 image item, its data extents and its
 * associated properties, decodes that frame through a Media Foundation decoder into four 16-bit
 * values per pixel, and turns the result into a WPF bitmap. Load drives the whole path. Parse
 * yields an Item. Decode444 walks the installed AV1 decoders and hands each one to Run until one
 * produces a frame. Load then maps the samples to 8-bit BGRA, either directly or, for transfer
 * codes 16 and 18, through a linear half-float buffer and the capture HDR converter, and finally
 * applies rotation and mirroring. Media Foundation is started lazily, once, on the first decode.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Zahvat.Viewer
{
    /// <summary>
    /// Декодер AV1 через Media Foundation.
    /// </summary>
    internal static class AvifMf
    {
        /// <summary>
        /// Run compares ProcessOutput results against these codes. StreamChange makes it
        /// renegotiate the output type. NeedMoreInput ends decoding with an error, because the only
        /// input sample has already been given and drained.
        /// </summary>
        private const int StreamChange = unchecked((int)0xC00D6D61);
        private const int NeedMoreInput = unchecked((int)0xC00D6D72);

        /// <summary>
        /// Identifiers passed to Media Foundation: the decoder category for MFTEnumEx, the
        /// attribute keys and values set on the input type, and the two output subtypes that Run
        /// searches for after a stream change.
        /// </summary>
        private static readonly Guid VideoDecoders = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
        private static readonly Guid MajorVideo = new("73646976-0000-0010-8000-00AA00389B71");
        private static readonly Guid SubAv1 = new("31305641-0000-0010-8000-00AA00389B71");
        private static readonly Guid SubY416 = new("36313459-0000-0010-8000-00AA00389B71");
        private static readonly Guid SubY410 = new("30313459-0000-0010-8000-00AA00389B71");
        private static readonly Guid KeyMajor = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        private static readonly Guid KeySub = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        private static readonly Guid KeySize = new("1652c33d-d6b2-4012-b834-72030849a37d");

        /// <summary>
        /// Evaluated at most once, on the first Decode444 call. A non-zero startup result is cached
        /// as false, so every later call fails with NotSupportedException instead of retrying
        /// startup.
        /// </summary>
        private static readonly Lazy<bool> Started = new(() => MFStartup(0x00020070, 1) == 0);

        /// <summary>Кадр AV1 и коробки на него — из HEIF или без.</summary>
        public sealed class Item
        {
            /// <summary>
            /// Concatenated bytes of every extent of the primary item, in iloc order.
            /// </summary>
            public byte[] Av1 = null!;
            public int Width, Height;
            /// <summary>
            /// Quarter turns from the irot property, 0 to 3; Load rotates by -90 degrees per turn.
            /// </summary>
            public int Rotate;
            /// <summary>
            /// These defaults remain when the primary item has no nclx colr property. Load rejects
            /// any Matrix other than 0, so such items cannot be loaded.
            /// </summary>
            public int Primaries = 2, Transfer = 2, Matrix = 2;
            public bool FullRange = true;
            /// <summary>
            /// -1 means no imir property. 0 and 1 are the imir axis bit, which Load turns into a
            /// horizontal or vertical flip.
            /// </summary>
            public int Mirror = -1;
        }

        /// <summary>
        /// Big-endian read used for box sizes and 32-bit fields; for example, bytes 00 00 01 2C
        /// give 300.
        /// </summary>
        private static uint U32(byte[] d, long p) =>
            (uint)d[p] << 24 | (uint)d[p + 1] << 16 | (uint)d[p + 2] << 8 | d[p + 3];

        private static int U16(byte[] d, long p) => d[p] << 8 | d[p + 1];

        /// <summary>
        /// Reads n bytes big-endian. With n = 0 it reads nothing and returns 0, so a zero field
        /// width in iloc yields an offset or length of 0. Example: bytes 01 02 03 with n = 3 give
        /// 66051.
        /// </summary>
        private static long UN(byte[] d, long p, int n)
        {
            long v = 0;
            for (int i = 0; i < n; i++)
                v = v << 8 | d[p + i];
            return v;
        }

        /// <summary>
        /// Each byte becomes one char, so tags compare directly with strings such as "meta".
        /// </summary>
        private static string Tag(byte[] d, long p) =>
            new string(new[] { (char)d[p], (char)d[p + 1], (char)d[p + 2], (char)d[p + 3] });

        /// <summary>
        /// Lazily walks sibling boxes between from and to, yielding each box's type and payload
        /// range after its header. A size of 1 means a 64-bit size follows the type and the header
        /// is 16 bytes; a size of 0 means the box runs to 'to'. Example: at p = 100, a header 00 00
        /// 00 18 'ispe' yields ("ispe", 108, 124), and the walk resumes at 124.
        /// </summary>
        private static IEnumerable<(string Type, long Start, long End)> Boxes(byte[] d, long from, long to)
        {
            long p = from;
            while (p + 8 <= to)
            {
                long size = U32(d, p);
                long head = 8;
                string type = Tag(d, p + 4);
                if (size == 1) { size = UN(d, p + 8, 8); head = 16; }
                else if (size == 0) size = to - p;
                // A size smaller than its own header, or one running past the range, ends the walk
                // quietly instead of throwing. Because every accepted size is at least 8, p always
                // moves forward.
                if (size < head || p + size > to) yield break;
                yield return (type, p + head, p + size);
                p += size;
            }
        }

        /// <summary>
        /// Collects, in one pass over meta's children, the primary item id, item types, item
        /// extents, the property list and the per-item property associations, and then keeps only
        /// what belongs to the primary item. Child order inside meta does not matter, because
        /// lookups happen after the pass. Throws when meta is absent, when the primary item is not
        /// av01 or has no file-offset extents, when an extent runs past the file, or when no
        /// positive ispe size is associated.
        /// </summary>
        public static Item Parse(byte[] d)
        {
            long metaFrom = -1, metaTo = -1;
            foreach (var b in Boxes(d, 0, d.Length))
            {
                // meta is a full box, so its four version and flags bytes are skipped before its
                // children. Only the first top-level meta is used.
                if (b.Type == "meta") { metaFrom = b.Start + 4; metaTo = b.End; break; }
            }
            if (metaFrom < 0) throw new InvalidOperationException("в AVIF нет meta");
            // Item id 1 is assumed when no pitm box is present.
            uint primary = 1;
            var types = new Dictionary<uint, string>();
            var extents = new Dictionary<uint, List<(long Offset, long Length)>>();
            var props = new List<(string Type, long Start, long End)>();
            var assoc = new Dictionary<uint, List<int>>();
            foreach (var box in Boxes(d, metaFrom, metaTo))
            {
                // Every child is read as a full box, and this first byte is the version that
                // selects the field widths below.
                int version = d[box.Start];
                switch (box.Type)
                {
                    case "pitm":
                    {
                        // After the 4-byte version and flags, version 0 stores a 16-bit item id
                        // and later versions a 32-bit one.
                        primary = version == 0 ? (uint)U16(d, box.Start + 4) : U32(d, box.Start + 4);
                        break;
                    }
                    case "iinf":
                    {
                        // Skips version, flags and the entry count, which is 16-bit for version 0
                        // and 32-bit otherwise. The count itself is not needed, because the infe
                        // boxes are walked by size.
                        long p = box.Start + 4 + (version == 0 ? 2 : 4);
                        foreach (var e in Boxes(d, p, box.End))
                        {
                            if (e.Type != "infe") continue;
                            int v = d[e.Start];
                            // Only infe version 2 and later carry a four-character item type, so
                            // older entries are ignored.
                            if (v < 2) continue;
                            uint id = v == 2 ? (uint)U16(d, e.Start + 4) : U32(d, e.Start + 4);
                            // The type follows the item id and a 16-bit protection index. Example
                            // for version 2: the id is at Start+4..5, the protection index at
                            // Start+6..7, and the type at Start+8.
                            long typeAt = e.Start + 4 + (v == 2 ? 2 : 4) + 2;
                            types[id] = Tag(d, typeAt);
                        }
                        break;
                    }
                    case "iloc":
                    {
                        long p = box.Start + 4;
                        // The first two bytes pack four 4-bit widths: offset, length, base offset
                        // and, for versions 1 and 2, index. Example: bytes 44 00 give 4-byte
                        // offsets and lengths with no base offset and no index, so each extent
                        // takes 8 bytes.
                        int offSize = d[p] >> 4, lenSize = d[p] & 15, baseSize = d[p + 1] >> 4;
                        int indexSize = version >= 1 ? d[p + 1] & 15 : 0;
                        p += 2;
                        long count = version < 2 ? U16(d, p) : U32(d, p);
                        p += version < 2 ? 2 : 4;
                        for (long i = 0; i < count; i++)
                        {
                            uint id = version < 2 ? (uint)U16(d, p) : U32(d, p);
                            p += version < 2 ? 2 : 4;
                            int method = 0;
                            // Versions 1 and 2 add a 16-bit field whose low 4 bits are the
                            // construction method.
                            if (version >= 1) { method = U16(d, p) & 15; p += 2; }
                            // Skips the 16-bit data reference index.
                            p += 2;
                            long baseOffset = UN(d, p, baseSize);
                            p += baseSize;
                            int extentCount = U16(d, p);
                            p += 2;
                            var list = new List<(long Offset, long Length)>();
                            for (int k = 0; k < extentCount; k++)
                            {
                                // Extent indexes, present only for versions 1 and 2 with a
                                // non-zero index width, are skipped unread.
                                if (version >= 1 && indexSize > 0) p += indexSize;
                                long off = UN(d, p, offSize);
                                p += offSize;
                                long len = UN(d, p, lenSize);
                                p += lenSize;
                                // Adding the base offset makes each extent an absolute file
                                // position. Only the primary item's extents are checked against
                                // the file length, later.
                                list.Add((baseOffset + off, len));
                            }
                            // Only construction method 0, data at file offsets, is kept, so an
                            // item built another way has no extents and fails the lookup below if
                            // it is primary. A later entry for the same id replaces an earlier
                            // one.
                            if (method == 0) extents[id] = list;
                        }
                        break;
                    }
                    case "iprp":
                    {
                        // iprp has no version header, so its children start right at box.Start.
                        foreach (var sub in Boxes(d, box.Start, box.End))
                        {
                            // All ipco children go into one list in file order. Their positions
                            // are the 1-based property indexes that ipma refers to.
                            if (sub.Type == "ipco")
                                props.AddRange(Boxes(d, sub.Start, sub.End));
                            else if (sub.Type == "ipma")
                            {
                                int v = d[sub.Start];
                                // Bit 0 of the flags selects 16-bit property entries; otherwise
                                // entries are 8-bit.
                                bool wide = (d[sub.Start + 3] & 1) != 0;
                                long p = sub.Start + 4;
                                long count = U32(d, p);
                                p += 4;
                                for (long i = 0; i < count; i++)
                                {
                                    // ipma version 0 uses 16-bit item ids, and later versions
                                    // 32-bit ones.
                                    uint id = v < 1 ? (uint)U16(d, p) : U32(d, p);
                                    p += v < 1 ? 2 : 4;
                                    int n = d[p++];
                                    var list = new List<int>();
                                    for (int k = 0; k < n; k++)
                                    {
                                        // The top bit of each entry is the essential flag, which
                                        // is masked off to leave the index. Example: the 16-bit
                                        // entry 0x8003 gives index 3, and the 8-bit entry 0x82
                                        // gives index 2.
                                        list.Add(wide ? U16(d, p) & 0x7FFF : d[p] & 0x7F);
                                        p += wide ? 2 : 1;
                                    }
                                    assoc[id] = list;
                                }
                            }
                        }
                        break;
                    }
                }
            }
            // Only a primary item whose infe type is av01 is accepted; a missing type or any other
            // type fails here.
            if (!types.TryGetValue(primary, out var type) || type != "av01")
                throw new NotSupportedException("основной элемент AVIF — не один кадр AV1 (" + type + ")");
            if (!extents.TryGetValue(primary, out var parts) || parts.Count == 0)
                throw new InvalidOperationException("кадр AVIF не найден");
            var item = new Item();
            long total = 0;
            foreach (var (off, len) in parts)
            {
                // Extents are checked against the file length and their lengths summed before
                // anything is copied, so the frame buffer is allocated at its exact size.
                if (off < 0 || off + len > d.Length)
                    throw new InvalidOperationException("кадр AVIF за концом файла");
                total += len;
            }
            item.Av1 = new byte[total];
            long at = 0;
            // Extents are joined in iloc order into one contiguous AV1 buffer, with 'at' tracking
            // the write position.
            foreach (var (off, len) in parts)
            {
                Array.Copy(d, off, item.Av1, at, len);
                at += len;
            }
            if (assoc.TryGetValue(primary, out var indexes))
            {
                foreach (int ix in indexes)
                {
                    // Index 0 means no property, and an index past the ipco list is skipped rather
                    // than failing.
                    if (ix < 1 || ix > props.Count) continue;
                    var pr = props[ix - 1];
                    switch (pr.Type)
                    {
                        case "ispe":
                            // ispe fields follow its 4-byte version and flags. A later associated
                            // ispe overwrites an earlier one.
                            item.Width = (int)U32(d, pr.Start + 4);
                            item.Height = (int)U32(d, pr.Start + 8);
                            break;
                        case "colr":
                            // Only nclx colour boxes carry code points. Other colour types are
                            // skipped and leave the defaults.
                            if (Tag(d, pr.Start) != "nclx") break;
                            item.Primaries = U16(d, pr.Start + 4);
                            item.Transfer = U16(d, pr.Start + 6);
                            item.Matrix = U16(d, pr.Start + 8);
                            // The full-range flag is the top bit of the byte after the three
                            // 16-bit codes.
                            item.FullRange = (d[pr.Start + 10] & 0x80) != 0;
                            break;
                        case "irot":
                            // irot is read without a version header, and its low two bits count
                            // quarter turns.
                            item.Rotate = d[pr.Start] & 3;
                            break;
                        case "imir":
                            // imir keeps only its axis bit.
                            item.Mirror = d[pr.Start] & 1;
                            break;
                    }
                }
            }
            // Decode444 and Load size their buffers from these values, so a frame without a
            // positive width and height is rejected here.
            if (item.Width <= 0 || item.Height <= 0)
                throw new InvalidOperationException("в AVIF нет размера кадра");
            return item;
        }

        /// <summary>Декодирует AV1 в 4:4:4 по 16 бит на канал.</summary>
        public static ushort[] Decode444(byte[] av1, int w, int h)
        {
            // Fails before enumeration when Media Foundation startup returned an error.
            if (!Started.Value)
                throw new NotSupportedException("Media Foundation не запустилась");
            // Asks for decoders whose input matches video/AV1. MFTEnumEx returns a CoTaskMem array
            // of activation pointers that this method must release and free.
            var filter = new RegType { Major = MajorVideo, Sub = SubAv1 };
            if (MFTEnumEx(VideoDecoders, 0x3F, ref filter, IntPtr.Zero, out var acts, out int n) != 0 || n == 0)
                throw new NotSupportedException("в системе нет декодера AV1");
            Exception? last = null;
            try
            {
                // Tries the decoders in enumeration order and returns the first frame produced.
                // Each failure is remembered, and the last one becomes the inner exception if none
                // succeeds.
                for (int i = 0; i < n; i++)
                {
                    var act = (IMFActivate)Marshal.GetObjectForIUnknown(Marshal.ReadIntPtr(acts, i * IntPtr.Size));
                    try { return Run(act, av1, w, h); }
                    catch (Exception e) { last = e; }
                    finally
                    {
                        // Each activation is shut down and its runtime wrapper released whether
                        // Run returned or threw. Errors from shutdown are swallowed so they cannot
                        // replace Run's result.
                        try { act.ShutdownObject(); } catch { }
                        Marshal.ReleaseComObject(act);
                    }
                }
            }
            finally
            {
                // The array holds its own reference per activation, separate from the wrapper's.
                // Each pointer is therefore released and the array freed, even after a success.
                for (int i = 0; i < n; i++)
                    Marshal.Release(Marshal.ReadIntPtr(acts, i * IntPtr.Size));
                Marshal.FreeCoTaskMem(acts);
            }
            throw new NotSupportedException("декодер AV1 не раскрыл кадр", last);
        }

        /// <summary>
        /// Decodes one frame with one decoder. It sets a video/AV1 input type with the frame size,
        /// accepts the decoder's first offered output type, and feeds the whole frame as a single
        /// sample. It then signals end of stream and drain, and polls ProcessOutput. The result is
        /// four 16-bit values per pixel, row after row, w*h*4 in all.
        /// </summary>
        private static ushort[] Run(IMFActivate act, byte[] av1, int w, int h)
        {
            var iid = typeof(IMFTransform).GUID;
            Check(act.ActivateObject(ref iid, out object o), "декодер не создался");
            var t = (IMFTransform)o;
            Check(MFCreateMediaType(out var type), "тип входа");
            Guid keyMajor = KeyMajor, keySub = KeySub, keySize = KeySize;
            Guid major = MajorVideo, sub = SubAv1;
            type.SetGUID(ref keyMajor, ref major);
            type.SetGUID(ref keySub, ref sub);
            // The width goes into the high 32 bits and the height into the low 32. Example:
            // 1920×1080 gives (1920 << 32) | 1080.
            type.SetUINT64(ref keySize, ((long)w << 32) | (uint)h);
            Check(t.SetInputType(0, type, 0), "вход AV1 не принят");
            // The first offered output type is set without checking the result. A stream change
            // later replaces it with a 4:4:4 type.
            if (t.GetOutputAvailableType(0, 0, out var otype) == 0)
                t.SetOutputType(0, otype, 0);
            Check(MFCreateMemoryBuffer(av1.Length, out var inBuf), "буфер");
            Check(inBuf.Lock(out IntPtr p, out _, out _), "буфер");
            Marshal.Copy(av1, 0, p, av1.Length);
            inBuf.Unlock();
            // A newly created buffer reports length 0, so the current length is set to make the
            // copied bytes visible to the decoder.
            inBuf.SetCurrentLength(av1.Length);
            Check(MFCreateSample(out var sample), "кадр");
            sample.AddBuffer(inBuf);
            sample.SetSampleTime(0);
            sample.SetSampleDuration(333333);
            t.ProcessMessage(0x10000000, IntPtr.Zero); // NOTIFY_BEGIN_STREAMING
            t.ProcessMessage(0x10000003, IntPtr.Zero); // NOTIFY_START_OF_STREAM
            // Input is given exactly once. End of stream and drain then ask the decoder to emit
            // everything it holds for that frame.
            Check(t.ProcessInput(0, sample, 0), "кадр не принят");
            t.ProcessMessage(0x10000002, IntPtr.Zero); // NOTIFY_END_OF_STREAM
            t.ProcessMessage(0x00000001, IntPtr.Zero); // COMMAND_DRAIN
            bool hdr = false;
            // Six tries leave room for format-change replies before a frame arrives. Each try
            // allocates a fresh sample.
            for (int i = 0; i < 6; i++)
            {
                Check(MFCreateSample(out var outSample), "выход");
                // Sized for 8 bytes per pixel, the larger of the two layouts handled below.
                // checked makes an oversized frame throw OverflowException instead of wrapping.
                Check(MFCreateMemoryBuffer(checked(w * h * 8), out var buf), "выход");
                outSample.AddBuffer(buf);
                // GetIUnknownForObject adds a reference, which the finally block releases. An
                // events collection returned by the decoder is released there as well.
                var box = new OutputBuffer[] { new() { Sample = Marshal.GetIUnknownForObject(outSample) } };
                int hr;
                try { hr = t.ProcessOutput(0, 1, box, out _); }
                finally
                {
                    Marshal.Release(box[0].Sample);
                    if (box[0].Events != IntPtr.Zero) Marshal.Release(box[0].Events);
                }
                // On a stream change, up to 32 offered output types are scanned. Y416 is taken at
                // once, and Y410 only as a fallback. The loop then retries with a new sample.
                if (hr == StreamChange)
                {
                    IMFMediaType? wide = null;
                    bool y416 = false;
                    for (int k = 0; k < 32; k++)
                    {
                        if (t.GetOutputAvailableType(0, k, out var tt) != 0) break;
                        Guid key = keySub;
                        // Types whose subtype cannot be read are skipped.
                        if (tt.GetGUID(ref key, out Guid s) != 0) continue;
                        if (s == SubY416) { wide = tt; y416 = true; break; }
                        if (s == SubY410 && wide == null) wide = tt;
                    }
                    if (wide == null)
                        throw new NotSupportedException("декодер AV1 не отдаёт 4:4:4");
                    Check(t.SetOutputType(0, wide, 0), "выход 4:4:4 не принят");
                    // true selects the 8-bytes-per-pixel copy below; false selects unpacking of
                    // 32-bit words.
                    hdr = y416;
                    continue;
                }
                // The single sample has already been drained, so a request for more input means no
                // frame will come.
                if (hr == NeedMoreInput)
                    throw new NotSupportedException("декодер AV1 не выдал кадр");
                Check(hr, "кадр не раскрыт");
                // The sample may hold several buffers; a contiguous one lets the row loops index
                // by pitch.
                Check(outSample.ConvertToContiguousBuffer(out var whole), "кадр");
                Check(whole.Lock(out IntPtr src, out _, out int len), "кадр");
                try
                {
                    var pixels = new ushort[checked(w * h * 4)];
                    if (hdr)
                    {
                        // Pitch is inferred as the locked length divided by the height, which
                        // assumes rows of equal size. Example: len = 1920*1080*8 gives pitch 15360
                        // for w = 1920.
                        int pitch = len / h;
                        if (pitch < w * 8) throw new InvalidOperationException("кадр короче ожидаемого");
                        var row = new short[w * 4];
                        for (int y = 0; y < h; y++)
                        {
                            // Each row's 8 bytes per pixel are copied unchanged, keeping the
                            // decoder's channel order.
                            Marshal.Copy(src + y * pitch, row, 0, row.Length);
                            Buffer.BlockCopy(row, 0, pixels, y * w * 8, w * 8);
                        }
                    }
                    else
                    {
                        int pitch = len / h;
                        if (pitch < w * 4) throw new InvalidOperationException("кадр короче ожидаемого");
                        var row = new int[w];
                        for (int y = 0; y < h; y++)
                        {
                            Marshal.Copy(src + y * pitch, row, 0, w);
                            for (int x = 0; x < w; x++)
                            {
                                // Each 32-bit word holds three 10-bit values: bits 0-9 go to slot
                                // 0, bits 10-19 to slot 1, and bits 20-29 to slot 2. The top two
                                // bits are dropped, and slot 3 is set to 0xFFFF. Example: the word
                                // 0x20080200 gives 512 in each field, and each is widened to
                                // 32800.
                                uint word = (uint)row[x];
                                int q = (y * w + x) * 4;
                                pixels[q] = Wide((int)(word & 0x3FF));
                                pixels[q + 1] = Wide((int)((word >> 10) & 0x3FF));
                                pixels[q + 2] = Wide((int)((word >> 20) & 0x3FF));
                                pixels[q + 3] = 0xFFFF;
                            }
                        }
                    }
                    return pixels;
                }
                finally { whole.Unlock(); }
            }
            // Reached when six attempts end in stream changes, yielding neither a frame nor an
            // error.
            throw new NotSupportedException("декодер AV1 не выдал кадр");
        }

        /// <summary>
        /// Widens 10 bits to 16 by shifting left 6 and repeating the top 4 bits in the low bits, so
        /// 0 maps to 0 and 1023 to 65535. Example: 512 gives 32768 | 32 = 32800.
        /// </summary>
        private static ushort Wide(int v10) => (ushort)((v10 << 6) | (v10 >> 4));

        private static void Check(int hr, string what)
        {
            // Only negative HRESULTs throw; zero and positive success codes pass.
            if (hr < 0) throw new COMException("AV1: " + what, hr);
        }

        /// <summary>Кадр на холст: разбор, AV1 в 4:4:4, цвет в битовую карту, поворот и отражение.</summary>
        public static System.Windows.Media.Imaging.BitmapSource Load(byte[] file,
            out float peak, out bool hdr)
        {
            var bx = Parse(file);
            // The decoded planes are used directly as color channels with no matrix conversion, so
            // only matrix code 0 is accepted.
            if (bx.Matrix != 0) throw new NotSupportedException("не цвет «как есть»");
            int w = bx.Width, h = bx.Height;
            var px = Decode444(bx.Av1, w, h);
            // For limited range, lo and hi map codes 64..940 (out of 1023) onto 0..1. Full range
            // keeps 0..1 unchanged.
            double lo = bx.FullRange ? 0 : 64.0 / 1023;
            double hi = bx.FullRange ? 1 : 940.0 / 1023;
            var bgra = new byte[checked(w * h * 4)];
            peak = 0;
            // Transfer codes 16 and 18 take the HDR path. Every other code is only rescaled to 8
            // bits.
            hdr = bx.Transfer == 16 || bx.Transfer == 18;
            System.Windows.Media.Imaging.BitmapSource im;
            if (!hdr)
            {
                // Rows are converted in parallel because each writes only its own span. Slot 0 of
                // each pixel lands in byte 0 of BGRA, the blue byte.
                System.Threading.Tasks.Parallel.For(0, h, y =>
                {
                    int o = y * w * 4;
                    for (int z = o + w * 4; o < z; o += 4)
                    {
                        bgra[o] = To8(px[o], lo, hi);
                        bgra[o + 1] = To8(px[o + 1], lo, hi);
                        bgra[o + 2] = To8(px[o + 2], lo, hi);
                        bgra[o + 3] = 255;
                    }
                });
            }
            else
            {
                bool pq = bx.Transfer == 16;
                // One table entry per 16-bit code turns the normalized signal into linear values.
                // The PQ path multiplies PqToLinear by 10000/80; the other path uses HlgToScene
                // and is scaled per pixel below.
                var lut = new float[65536];
                for (int i = 0; i < 65536; i++)
                {
                    double v = Math.Clamp((i / 65535.0 - lo) / (hi - lo), 0, 1);
                    lut[i] = (float)(pq ? ViewRules.PqToLinear(v) * 10000.0 / 80.0 : ViewRules.HlgToScene(v));
                }
                bool p2020 = bx.Primaries == 9; // 709 — тождественное преобразование, только шум
                var half = new ushort[checked(w * h * 4)];
                System.Threading.Tasks.Parallel.For(0, h, y =>
                {
                    int o = y * w * 4;
                    for (int z = o + w * 4; o < z; o += 4)
                    {
                        double b = lut[px[o]], g = lut[px[o + 1]], r = lut[px[o + 2]];
                        if (!pq)
                        {
                            // For transfer 18, each pixel is scaled by its weighted luminance
                            // raised to 0.2, times 1000/80. Example: lum = 0.5 gives 0.5^0.2 ≈
                            // 0.8706, so k ≈ 10.88.
                            double lum = 0.2627 * r + 0.6780 * g + 0.0593 * b;
                            double k = lum > 0 ? Math.Pow(lum, 0.2) * 1000 / 80 : 0;
                            r *= k; g *= k; b *= k;
                        }
                        // For primaries code 9, the linear color goes through this 3×3 matrix; any
                        // other code passes unchanged.
                        if (p2020)
                        {
                            double r2 = 1.660491 * r - 0.587641 * g - 0.072850 * b;
                            double g2 = -0.124550 * r + 1.132900 * g - 0.008349 * b;
                            double b2 = -0.018151 * r - 0.100579 * g + 1.118730 * b;
                            r = r2; g = g2; b = b2;
                        }
                        // The half buffer is written as R, G, B, then alpha, whereas slot 0 of the
                        // input was read as blue. Negative values are clamped to 0 before
                        // conversion.
                        half[o] = BitConverter.HalfToUInt16Bits((Half)(float)Math.Max(0, r));
                        half[o + 1] = BitConverter.HalfToUInt16Bits((Half)(float)Math.Max(0, g));
                        half[o + 2] = BitConverter.HalfToUInt16Bits((Half)(float)Math.Max(0, b));
                        half[o + 3] = 0x3C00;
                    }
                });
                // Pinning keeps the address fixed while the converter reads the buffer at a stride
                // of w*8 bytes (four 2-byte halves per pixel). The handle is freed even if
                // conversion throws.
                var hg = System.Runtime.InteropServices.GCHandle.Alloc(half, System.Runtime.InteropServices.GCHandleType.Pinned);
                try
                {
                    // The converter fills bgra and returns the peak passed back to the caller; on
                    // the non-HDR path peak stays 0.
                    peak = Capture.HdrConverter.Convert(
                        new Capture.HdrConverter.Frame(hg.AddrOfPinnedObject(), w * 8, w, h),
                        Capture.HdrConverter.Passthrough, ImageLoader.HdrWhiteNits(), Capture.HdrMode.Compress, bgra, w, h);
                }
                finally { hg.Free(); }
            }
            // Bgra32 at 96 dpi, with a stride of w*4 bytes matching the array layout.
            im = System.Windows.Media.Imaging.BitmapSource.Create(
                w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, bgra, w * 4);
            // Rotation is added to the group before mirroring. Rotate 1 gives -90 degrees, a
            // counterclockwise quarter turn in WPF. Mirror 0 then flips left-right, and Mirror 1
            // top-bottom.
            if (bx.Rotate != 0 || bx.Mirror >= 0)
            {
                var g = new System.Windows.Media.TransformGroup();
                if (bx.Rotate != 0) g.Children.Add(new System.Windows.Media.RotateTransform(-90 * bx.Rotate));
                if (bx.Mirror == 0) g.Children.Add(new System.Windows.Media.ScaleTransform(-1, 1));
                else if (bx.Mirror == 1) g.Children.Add(new System.Windows.Media.ScaleTransform(1, -1));
                im = new System.Windows.Media.Imaging.TransformedBitmap(im, g);
            }
            return im;
        }

        /// <summary>
        /// Normalizes a 16-bit code with the lo/hi range, clamps it to 0..1 and rounds it to 8
        /// bits. Example: 32800 at limited range gives (0.5005 - 0.0626) / 0.8563 ≈ 0.5114, times
        /// 255 ≈ 130.4, so 130. At full range it gives 127.6, so 128.
        /// </summary>
        private static byte To8(ushort v, double lo, double hi) =>
            (byte)Math.Round(Math.Clamp((v / 65535.0 - lo) / (hi - lo), 0, 1) * 255);

        /// <summary>
        /// Sequential layout of the per-stream record that ProcessOutput fills in place. Sample is
        /// passed in, and Events may come back set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct OutputBuffer
        {
            public int StreamId;
            public IntPtr Sample;
            public int Status;
            public IntPtr Events;
        }

        /// <summary>
        /// Input filter for MFTEnumEx: major type, then subtype.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RegType { public Guid Major, Sub; }

        /// <summary>
        /// Only ActivateObject and ShutdownObject are called. The thirty placeholder slots before
        /// them stand for the inherited attribute methods, so the two calls hit the right vtable
        /// positions.
        /// </summary>
        [ComImport, Guid("7FEE9E9A-4A89-47a6-899C-B6A53A70FB67"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFActivate
        {
            void A00(); void A01(); void A02(); void A03(); void A04();
            void A05(); void A06(); void A07(); void A08(); void A09();
            void A10(); void A11(); void A12(); void A13(); void A14();
            void A15(); void A16(); void A17(); void A18(); void A19();
            void A20(); void A21(); void A22(); void A23(); void A24();
            void A25(); void A26(); void A27(); void A28(); void A29();
            [PreserveSig] int ActivateObject(ref Guid riid,
                [MarshalAs(UnmanagedType.IUnknown)] out object o);
            [PreserveSig] int ShutdownObject();
        }

        /// <summary>
        /// Placeholder members keep the vtable order, and only the type negotiation, message and
        /// processing methods have real signatures.
        /// </summary>
        [ComImport, Guid("bf94c121-5b05-4e6f-8000-ba598961414d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFTransform
        {
            void GetStreamLimits(); void GetStreamCount(); void GetStreamIDs();
            void GetInputStreamInfo(); void GetOutputStreamInfo(); void GetAttributes();
            void GetInputStreamAttributes(); void GetOutputStreamAttributes();
            void DeleteInputStream(); void AddInputStreams();
            [PreserveSig] int GetInputAvailableType(int s, int i, out IMFMediaType t);
            [PreserveSig] int GetOutputAvailableType(int s, int i, out IMFMediaType t);
            [PreserveSig] int SetInputType(int s, IMFMediaType t, int flags);
            [PreserveSig] int SetOutputType(int s, IMFMediaType t, int flags);
            void GetInputCurrentType(); void GetOutputCurrentType();
            void GetInputStatus(); void GetOutputStatus();
            void SetOutputBounds(); void ProcessEvent();
            [PreserveSig] int ProcessMessage(int msg, IntPtr param);
            [PreserveSig] int ProcessInput(int s, IMFSample sample, int flags);
            [PreserveSig] int ProcessOutput(int flags, int count,
                [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), In, Out] OutputBuffer[] buffers,
                out int status);
        }

        /// <summary>
        /// Same slot scheme as the activation interface: thirty attribute placeholders, then the
        /// sample methods in order up to AddBuffer.
        /// </summary>
        [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFSample
        {
            void A00(); void A01(); void A02(); void A03(); void A04();
            void A05(); void A06(); void A07(); void A08(); void A09();
            void A10(); void A11(); void A12(); void A13(); void A14();
            void A15(); void A16(); void A17(); void A18(); void A19();
            void A20(); void A21(); void A22(); void A23(); void A24();
            void A25(); void A26(); void A27(); void A28(); void A29();
            void GetSampleFlags(); void SetSampleFlags(); void GetSampleTime();
            [PreserveSig] int SetSampleTime(long t);
            void GetSampleDuration();
            [PreserveSig] int SetSampleDuration(long d);
            void GetBufferCount(); void GetBufferByIndex();
            [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer b);
            [PreserveSig] int AddBuffer(IMFMediaBuffer b);
        }

        /// <summary>
        /// Lock returns the data pointer with the maximum and current lengths. Every Lock in Run is
        /// paired with an Unlock.
        /// </summary>
        [ComImport, Guid("045FA593-8799-42b8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFMediaBuffer
        {
            [PreserveSig] int Lock(out IntPtr p, out int max, out int cur);
            [PreserveSig] int Unlock();
            [PreserveSig] int GetCurrentLength(out int l);
            [PreserveSig] int SetCurrentLength(int l);
        }

        /// <summary>
        /// Attribute methods in vtable order up to SetGUID; Run uses GetGUID, SetUINT64 and
        /// SetGUID.
        /// </summary>
        [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFMediaType
        {
            void GetItem(); void GetItemType(); void CompareItem(); void Compare();
            void GetUINT32();
            void GetUINT64();
            void GetDouble();
            [PreserveSig] int GetGUID(ref Guid key, out Guid v);
            void GetStringLength(); void GetString(); void GetAllocatedString();
            void GetBlobSize(); void GetBlob(); void GetAllocatedBlob(); void GetUnknown();
            void SetItem(); void DeleteItem(); void DeleteAllItems();
            [PreserveSig] int SetUINT32(ref Guid key, int v);
            [PreserveSig] int SetUINT64(ref Guid key, long v);
            void SetDouble();
            [PreserveSig] int SetGUID(ref Guid key, ref Guid v);
        }

        /// <summary>
        /// Media Foundation entry points. Each returns an HRESULT that the callers pass to Check or
        /// compare with zero.
        /// </summary>
        [DllImport("mfplat.dll")] private static extern int MFStartup(int version, int flags);
        [DllImport("mfplat.dll")] private static extern int MFTEnumEx(Guid category, int flags,
            ref RegType input, IntPtr output, out IntPtr activates, out int count);
        [DllImport("mfplat.dll")] private static extern int MFCreateMediaType(out IMFMediaType t);
        [DllImport("mfplat.dll")] private static extern int MFCreateSample(out IMFSample s);
        [DllImport("mfplat.dll")] private static extern int MFCreateMemoryBuffer(int len, out IMFMediaBuffer b);
    }
}
