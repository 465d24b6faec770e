/*
 * Parses a single-export package from its header bytes (ua) and its export-data bytes (ue),
 * rewrites the Texts array and, when copies are requested, the linecode table and native records,
 * then patches every size field the change moves. Merge drives it: Parse locates the tagged
 * properties, and Texts, Table and RecordTextIndex decode the three structures. The linecode table
 * maps a code to a record, and each record points to a text. Write or WriteFull splices new bytes
 * into ue and fixes the tag size, the export serial size and a total-size field in ua. Each result
 * is parsed again and compared with what was meant to be written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

// Story data package: rewrites the Texts array (and, when copies are added, the linecode
// table and the native records after the properties), then fixes up the tag size, the
// export's serial size and the total size in the header.
internal static class StoryData
{
    /// <summary>
    /// Little-endian cursor over a byte array; every read advances P by the bytes consumed, and
    /// reads past the end throw from BitConverter or Encoding.
    /// </summary>
    class Rd
    {
        public byte[] B; public int P;
        public Rd(byte[] b, int p) { B = b; P = p; }
        public int I32() { int v = BitConverter.ToInt32(B, P); P += 4; return v; }
        public uint U32() { uint v = BitConverter.ToUInt32(B, P); P += 4; return v; }
        public long I64() { long v = BitConverter.ToInt64(B, P); P += 8; return v; }
        /// <summary>
        /// Length-prefixed string: a positive count is single-byte characters, a negative count is
        /// UTF-16 code units, and both include a terminator, which is skipped but not returned.
        /// </summary>
        public string FStr()
        {
            int n = I32();
            if (n == 0)
            {
                return "";
            }

            if (n > 0)
            {
                // Code page 28591 is Latin-1; for n = 6 this decodes 5 bytes and advances 6,
                // dropping the trailing zero.
                string s = Encoding.GetEncoding(28591).GetString(B, P, n - 1);
                P += n;
                return s;
            }
            else
            {
                // For n = -3 this decodes 4 bytes (two characters) and advances 6, skipping the
                // two-byte terminator.
                string s = Encoding.Unicode.GetString(B, P, -n * 2 - 2);
                P += -n * 2;
                return s;
            }
        }
    }

    class Prop
    {
        public string Name, Type;
        public int TagStart, SizePos;          // tag start, position of the size field
        public int Off, Size;                  // payload
    }

    /// <summary>
    /// Parsed view of one package: the name table, the header offsets needed to patch sizes, and
    /// each top-level property's tag and payload position in Ue.
    /// </summary>
    class Pkg
    {
        public byte[] Ua, Ue;
        public List<string> Names = new List<string>();
        public int HeaderSize, NameOff, ExportOff;
        public int SerialSizePos;
        public long SerialSize, SerialOffset;
        public int PropsEnd;
        public Dictionary<string, Prop> Props = new Dictionary<string, Prop>(StringComparer.Ordinal);

        /// <summary>
        /// Reads an index into Names plus a number; index 5 with number 3 gives "Name_2", and an
        /// out-of-range index gives "?" followed by the index instead of throwing.
        /// </summary>
        public string FName(Rd r)
        {
            int index = r.I32();
            int number = r.I32();
            string name = index >= 0 && index < Names.Count ? Names[index] : "?" + index;
            if (number != 0)
            {
                return name + "_" + (number - 1);
            }

            return name;
        }
    }

    /// <summary>
    /// Walks the header only far enough to find the name table and the single export, then reads
    /// that export's tagged properties; any layout it does not expect makes it throw.
    /// </summary>
    static Pkg Parse(byte[] ua, byte[] ue)
    {
        Pkg P = new Pkg { Ua = ua, Ue = ue };
        Rd r = new Rd(ua, 0);
        if (r.U32() != 0x9E2A83C1)
        {
            throw new Exception("storydata: not a uasset");
        }

        int legacyVersion = r.I32();
        if (legacyVersion != -4)
        {
            r.I32();       // ue3 version
        }
        r.I32();
        r.I32();              // licensee
        int cnt = r.I32();
        // Each custom version entry is skipped as 20 bytes without being read.
        r.P += 20 * cnt;      // custom versions
        // Offsets stored in ua count from the start of the whole package, so Ue positions are
        // these offsets minus HeaderSize.
        P.HeaderSize = r.I32();
        r.FStr();             // folder name
        uint pkgFlags = r.U32();
        int nameCount = r.I32();
        P.NameOff = r.I32();
        if ((pkgFlags & 0x80000000u) == 0)    // not filtered editor only
        {
            r.FStr();                         // localization id
        }
        r.I32();
        r.I32();
        int exportCount = r.I32();
        P.ExportOff = r.I32();
        // Only one export is handled, so its serial area is the only place properties are looked
        // for.
        if (exportCount != 1)
        {
            throw new Exception("storydata: exports " + exportCount);
        }

        // Names: string + 4-byte hash each.
        r.P = P.NameOff;
        for (int i = 0; i < nameCount; i++)
        {
            P.Names.Add(r.FStr());
            r.P += 4;
        }

        // Export entry.
        r.P = P.ExportOff;     // class, super, template, outer
        r.P += 16;
        r.P += 8;              // object name
        r.U32();               // object flags
        // Remembered so Write and WriteFull can overwrite the 64-bit serial size in place.
        P.SerialSizePos = r.P;
        P.SerialSize = r.I64();
        P.SerialOffset = r.I64();

        // Tagged properties from the export's serialized area.
        Rd t = new Rd(ue, (int)(P.SerialOffset - P.HeaderSize));
        // Each tag is name, type, size, array index, a type-specific extra, then an optional GUID
        // flag; Size counts only the payload that follows.
        while (true)
        {
            int tagStart = t.P;
            string name = P.FName(t);
            // The terminating "None" is an FName alone, so PropsEnd lands right after its 8 bytes.
            if (name == "None")
            {
                break;
            }

            string type = P.FName(t);
            int sizePos = t.P;
            int size = t.I32();
            t.I32();           // ArrayIndex
            if (type == "StructProperty")
            {
                P.FName(t); t.P += 16;     // struct name + guid
            }
            else if (type == "BoolProperty")
            {
                t.P++;
            }
            else if (type == "ByteProperty" || type == "EnumProperty" || type == "ArrayProperty" || type == "SetProperty")
            {
                P.FName(t);
            }
            else if (type == "MapProperty")
            {
                P.FName(t); P.FName(t);
            }

            // The flag byte is read whatever the type, after any type-specific fields.
            if (ue[t.P++] != 0)            // HasPropertyGuid
            {
                t.P += 16;
            }
            // A repeated property name overwrites the earlier entry, so only the last one with
            // that name is kept.
            P.Props[name] = new Prop { Name = name, Type = type, TagStart = tagStart, SizePos = sizePos, Off = t.P, Size = size };
            t.P += size;
        }
        P.PropsEnd = t.P;

        if (!P.Props.ContainsKey("LinecodeTable") || !P.Props.ContainsKey("Texts"))
        {
            throw new Exception("storydata: no LinecodeTable/Texts");
        }

        if (P.Props["Texts"].Type != "ArrayProperty" || P.Props["LinecodeTable"].Type != "MapProperty")
        {
            throw new Exception("storydata: property types");
        }

        return P;
    }

    /// <summary>
    /// Decodes the Texts array as a count followed by that many strings, and throws unless the
    /// strings exactly fill the tag's payload size.
    /// </summary>
    static List<string> Texts(Pkg P)
    {
        Prop p = P.Props["Texts"];
        Rd r = new Rd(P.Ue, p.Off);
        int n = r.I32();
        List<string> list = new List<string>(n);
        for (int i = 0; i < n; i++)
        {
            list.Add(r.FStr());
        }

        if (r.P != p.Off + p.Size)
        {
            throw new Exception("storydata: Texts size");
        }

        return list;
    }

    // MapProperty: removal count (0), count, then {13-byte key + uint32 record index}.
    static List<KeyValuePair<string, uint>> Table(Pkg P)
    {
        Prop p = P.Props["LinecodeTable"];
        Rd r = new Rd(P.Ue, p.Off);
        // A nonzero leading count (entries to remove) is not supported and throws.
        if (r.I32() != 0)
        {
            throw new Exception("storydata: map removals");
        }

        int n = r.I32();
        List<KeyValuePair<string, uint>> list = new List<KeyValuePair<string, uint>>(n);
        for (int i = 0; i < n; i++)
        {
            // Keys are fixed 13-byte ASCII codes with no length prefix or terminator.
            string code = Encoding.ASCII.GetString(P.Ue, r.P, 13);
            r.P += 13;
            list.Add(new KeyValuePair<string, uint>(code, r.U32()));
        }

        if (r.P != p.Off + p.Size)
        {
            throw new Exception("storydata: map size");
        }

        return list;
    }

    // Native records after the properties: 0, count, then 17-byte records that start
    // with their text index.
    static List<uint> RecordTextIndex(Pkg P)
    {
        // The block starts right at PropsEnd: a zero, then a record count.
        Rd r = new Rd(P.Ue, P.PropsEnd);
        if (r.I32() != 0)
        {
            throw new Exception("storydata: native header");
        }

        int n = r.I32();
        List<uint> list = new List<uint>(n);
        for (int i = 0; i < n; i++)
        {
            // Only the first 4 bytes of each 17-byte record are decoded; the rest are kept as
            // opaque bytes by Merge.
            list.Add(BitConverter.ToUInt32(P.Ue, r.P));
            r.P += 17;
        }

        return list;
    }

    /// <summary>
    /// Inverse of Rd.FStr: "hi" becomes count 3, then 'h', 'i', 0, which is 8 bytes in all, and the
    /// empty string becomes a bare zero count.
    /// </summary>
    static byte[] EncFStr(string s)
    {
        if (s.Length == 0)
        {
            return BitConverter.GetBytes(0);
        }

        // Only pure ASCII goes out as single-byte text; a Latin-1 character from 128 to 255 read
        // earlier is written back as UTF-16.
        if (s.All(c => c < 128))
        {
            byte[] b = Encoding.ASCII.GetBytes(s);
            byte[] r = new byte[4 + b.Length + 1];
            BitConverter.GetBytes(b.Length + 1).CopyTo(r, 0);
            b.CopyTo(r, 4);
            return r;
        }

        // A one-character string such as "é" gets count -2, then 2 bytes and a 2-byte terminator.
        byte[] w = Encoding.Unicode.GetBytes(s);
        byte[] res = new byte[4 + w.Length + 2];
        BitConverter.GetBytes(-(w.Length / 2 + 1)).CopyTo(res, 0);
        w.CopyTo(res, 4);
        return res;
    }

    /// <summary>
    /// Replacement only: passes no copy additions and a throwaway set for the copies it would have
    /// added.
    /// </summary>
    public static void Merge(byte[] ua, byte[] ue, Func<string, bool> known, Func<string, uint, string> match,
                             out byte[] ua2, out byte[] ue2, ref int replaced, ref int stale)
    {
        Merge(ua, ue, known, match, null, new HashSet<string>(), out ua2, out ue2, ref replaced, ref stale);
    }

    /// <summary>
    /// known picks the linecodes to consider, and match returns the new text for a linecode given
    /// the CRC-32 of its current UTF-8 text, or null when it no longer fits. replaced counts
    /// entries applied and stale counts entries skipped; both are added to, not reset.
    /// </summary>
    public static void Merge(byte[] ua, byte[] ue, Func<string, bool> known, Func<string, uint, string> match,
                             List<Tuple<string, string, uint>> adds, HashSet<string> added,
                             out byte[] ua2, out byte[] ue2, ref int replaced, ref int stale)
    {
        Pkg P = Parse(ua, ue);
        List<string> lines = Texts(P);
        var table = Table(P);
        List<uint> recText = RecordTextIndex(P);
        List<string> texts = new List<string>(lines);
        // Several linecodes can share one text line; only the first replacement for a line is
        // kept, though each matching entry still counts as replaced.
        HashSet<uint> done = new HashSet<uint>();

        foreach (var kv in table)
        {
            if (!known(kv.Key))
            {
                continue;
            }

            // A record index past the record list or a text index past Texts counts as stale
            // instead of throwing.
            if (kv.Value >= recText.Count)
            {
                stale++;
                continue;
            }

            uint li = recText[(int)kv.Value];
            if (li >= lines.Count)
            {
                stale++;
                continue;
            }

            // Hashes the original line, not an earlier replacement, so a shared line is judged the
            // same way for each of its linecodes.
            string nv = match(kv.Key, PzLoc.Crc32(Encoding.UTF8.GetBytes(lines[(int)li])));
            if (nv == null)
            {
                stale++;
                continue;
            }

            if (done.Add(li))
            {
                texts[(int)li] = nv;
            }
            replaced++;
        }

        // Re-encode (the strings are length-prefixed; everything after Texts shifts).
        Write(P, texts, out ua2, out ue2);

        // Copy additions: each names a primary linecode and a new one. When the primary's
        // text still matches, the new linecode gets a clone of the primary's record that
        // points at an appended copy of its text; table, records and Texts only grow.
        if (adds != null && adds.Count > 0)
        {
            // First occurrence wins when a linecode appears more than once in the table.
            var has = new Dictionary<string, uint>(StringComparer.Ordinal);
            foreach (var kv in table)
            {
                if (!has.ContainsKey(kv.Key))
                {
                    has[kv.Key] = kv.Value;
                }
            }

            var tableW = new List<KeyValuePair<string, uint>>(table);
            // Records start 8 bytes after PropsEnd, past the zero and the count.
            int recBase = P.PropsEnd + 8;       // zero + count
            var recsW = new List<byte[]>();
            for (int i = 0; i < recText.Count; i++)
            {
                var r = new byte[17];
                Buffer.BlockCopy(P.Ue, recBase + 17 * i, r, 0, 17);
                recsW.Add(r);
            }

            var textsW = new List<string>(texts);
            // Sorting by the new linecode keeps the appended order the same whatever order the
            // additions arrive in.
            foreach (var a in adds.OrderBy(x => x.Item2, StringComparer.Ordinal))
            {
                string primary = a.Item1;
                string copy = a.Item2;
                uint tpri;
                // A copy is skipped if its code already exists, including one added earlier in
                // this loop, or if the primary is missing or points past the records.
                if (has.ContainsKey(copy) || !has.TryGetValue(primary, out tpri) || tpri >= recText.Count)
                {
                    continue;
                }

                uint tli = recText[(int)tpri];
                // Item3 is the expected CRC-32 of the primary's original text; a mismatch means
                // the line changed and the copy is skipped.
                if (tli >= lines.Count || PzLoc.Crc32(Encoding.UTF8.GetBytes(lines[(int)tli])) != a.Item3)
                {
                    continue;
                }

                // The clone keeps the primary record's other 13 bytes and only redirects its text
                // index to the line about to be appended.
                var nr = (byte[])recsW[(int)tpri].Clone();
                BitConverter.GetBytes((uint)textsW.Count).CopyTo(nr, 0);
                // Appends the original text, not any replacement made above.
                textsW.Add(lines[(int)tli]);
                tableW.Add(new KeyValuePair<string, uint>(copy, (uint)recsW.Count));
                recsW.Add(nr);
                has[copy] = (uint)recsW.Count - 1;
                added.Add(copy);
            }

            // Builds its output from the original P with the replaced texts included, so it
            // supersedes what Write produced.
            WriteFull(P, tableW, recsW, textsW, out ua2, out ue2);
            // Record bytes are only checked by count here, unlike the plain path, which compares
            // every text index.
            Pkg P2 = Parse(ua2, ue2);
            var t2 = Texts(P2);
            if (!t2.SequenceEqual(textsW, StringComparer.Ordinal))
            {
                throw new Exception("storydata: read back differs (copies)");
            }

            var m2 = Table(P2);
            if (m2.Count != tableW.Count || Enumerable.Range(0, m2.Count).Any(i => m2[i].Key != tableW[i].Key || m2[i].Value != tableW[i].Value))
            {
                throw new Exception("storydata: table differs (copies)");
            }

            if (RecordTextIndex(P2).Count != recsW.Count)
            {
                throw new Exception("storydata: records differ (copies)");
            }

            return;
        }

        // Read back: same strings, same table.
        Pkg P3 = Parse(ua2, ue2);
        // Parsing the output again checks that every offset and size patched by Write still yields
        // the intended strings, and an unchanged table and record list.
        if (!Texts(P3).SequenceEqual(texts, StringComparer.Ordinal))
        {
            throw new Exception("storydata: read back differs");
        }

        var t3 = Table(P3);
        if (t3.Count != table.Count || Enumerable.Range(0, t3.Count).Any(i => t3[i].Key != table[i].Key || t3[i].Value != table[i].Value))
        {
            throw new Exception("storydata: table differs");
        }

        if (!RecordTextIndex(P3).SequenceEqual(recText))
        {
            throw new Exception("storydata: records differ");
        }
    }

    // Rewrite the package with the linecode table and records replaced wholesale
    // (used when it gains copy entries).
    static void WriteFull(Pkg P, List<KeyValuePair<string, uint>> map, List<byte[]> recs, List<string> texts,
                          out byte[] ua2, out byte[] ue2)
    {
        // Replaces three regions of Ue: the LinecodeTable payload, the Texts payload, and the
        // record count plus records after PropsEnd; the leading zero of that block is left in
        // place.
        Prop lp = P.Props["LinecodeTable"];
        Prop tp = P.Props["Texts"];
        var mb = new MemoryStream();
        mb.Write(BitConverter.GetBytes(0), 0, 4);
        mb.Write(BitConverter.GetBytes(map.Count), 0, 4);
        foreach (var kv in map)
        {
            byte[] k = Encoding.ASCII.GetBytes(kv.Key);
            if (k.Length != 13)
            {
                throw new Exception("storydata: linecode length");
            }

            mb.Write(k, 0, 13);
            mb.Write(BitConverter.GetBytes(kv.Value), 0, 4);
        }

        var tb = new MemoryStream();
        tb.Write(BitConverter.GetBytes(texts.Count), 0, 4);
        foreach (string s in texts)
        {
            byte[] e = EncFStr(s);
            tb.Write(e, 0, e.Length);
        }

        var rp = new MemoryStream();
        rp.Write(BitConverter.GetBytes(recs.Count), 0, 4);
        foreach (var r in recs)
        {
            rp.Write(r, 0, 17);
        }

        // The replaced record region begins at the count and spans its 4 bytes plus 17 per
        // original record.
        int recOff = P.PropsEnd + 4;
        int recSize = 4 + 17 * RecordTextIndex(P).Count;
        var ch = new List<Tuple<int, int, byte[], int>>
        {
            Tuple.Create(lp.Off, lp.Size, mb.ToArray(), lp.SizePos),
            Tuple.Create(tp.Off, tp.Size, tb.ToArray(), tp.SizePos),
            Tuple.Create(recOff, recSize, rp.ToArray(), -1),
        };
        var outp = new MemoryStream();
        int pos = 0;
        int shift = 0;
        var sizes = new List<Tuple<int, int>>();
        // Regions are spliced in offset order, copying the untouched bytes between them; shift
        // accumulates how much earlier regions grew or shrank.
        foreach (var c in ch.OrderBy(x => x.Item1))
        {
            if (c.Item4 >= 0)
            {
                if (BitConverter.ToInt32(P.Ue, c.Item4) != c.Item2)
                {
                    throw new Exception("storydata: tag size");
                }

                // The size field sits before its own payload, so only the growth of earlier
                // regions moves it; for example, if the table comes first and gains one 17-byte
                // entry, the Texts size field moves by 17.
                sizes.Add(Tuple.Create(c.Item4 + shift, c.Item3.Length));
            }

            outp.Write(P.Ue, pos, c.Item1 - pos);
            outp.Write(c.Item3, 0, c.Item3.Length);
            pos = c.Item1 + c.Item2;
            // The record region has no tag of its own (size position -1), but its growth still
            // adds to shift.
            shift += c.Item3.Length - c.Item2;
        }

        outp.Write(P.Ue, pos, P.Ue.Length - pos);
        byte[] newUe = outp.ToArray();
        foreach (Tuple<int, int> t in sizes)
        {
            BitConverter.GetBytes(t.Item2).CopyTo(newUe, t.Item1);
        }

        byte[] newUa = (byte[])P.Ua.Clone();
        // The export's serial size grows by the total change in Ue.
        BitConverter.GetBytes(P.SerialSize + shift).CopyTo(newUa, P.SerialSizePos);
        // Looks for an 8-byte value in the header, before the name table, equal to ua length plus
        // ue length minus 4; the first match is raised by shift, and if none matches nothing is
        // changed.
        long totalW = P.Ua.Length + P.Ue.Length - 4;
        byte[] totalBytes = BitConverter.GetBytes(totalW);
        for (int i = 0; i + 8 <= P.NameOff; i++)
        {
            bool ok = true;
            for (int b = 0; b < 8 && ok; b++)
            {
                if (P.Ua[i + b] != totalBytes[b])
                {
                    ok = false;
                }
            }

            if (ok)
            {
                BitConverter.GetBytes(totalW + shift).CopyTo(newUa, i);
                break;
            }
        }

        ua2 = newUa;
        ue2 = newUe;
    }

    /// <summary>
    /// Replaces only the Texts payload; everything after it in Ue moves by shift, and the tag's
    /// size field, which lies before the payload, stays at SizePos.
    /// </summary>
    static void Write(Pkg P, List<string> texts, out byte[] ua2, out byte[] ue2)
    {
        Prop tp = P.Props["Texts"];
        var tb = new MemoryStream();
        tb.Write(BitConverter.GetBytes(texts.Count), 0, 4);
        foreach (string s in texts)
        {
            byte[] e = EncFStr(s);
            tb.Write(e, 0, e.Length);
        }

        byte[] newT = tb.ToArray();
        // The new count and encodings may differ in length from the old ones, so shift can be
        // negative as well as positive.
        int shift = newT.Length - tp.Size;

        var outp = new MemoryStream();
        outp.Write(P.Ue, 0, tp.Off);
        outp.Write(newT, 0, newT.Length);
        outp.Write(P.Ue, tp.Off + tp.Size, P.Ue.Length - tp.Off - tp.Size);
        byte[] newUe = outp.ToArray();
        // Checks the old size is still at SizePos before overwriting it, so a wrong position
        // throws instead of corrupting other bytes.
        if (BitConverter.ToInt32(newUe, tp.SizePos) != tp.Size)
        {
            throw new Exception("storydata: tag size");
        }

        BitConverter.GetBytes(newT.Length).CopyTo(newUe, tp.SizePos);

        byte[] newUa = (byte[])P.Ua.Clone();
        if (BitConverter.ToInt64(newUa, P.SerialSizePos) != P.SerialSize)
        {
            throw new Exception("storydata: serial size");
        }

        // Same header fix-ups as WriteFull: the serial size and then the first total-size match
        // are moved by shift.
        BitConverter.GetBytes(P.SerialSize + shift).CopyTo(newUa, P.SerialSizePos);
        long total = P.Ua.Length + P.Ue.Length - 4;
        byte[] totalBytes = BitConverter.GetBytes(total);
        for (int i = 0; i + 8 <= P.NameOff; i++)
        {
            bool ok = true;
            for (int b = 0; b < 8 && ok; b++)
            {
                if (P.Ua[i + b] != totalBytes[b])
                {
                    ok = false;
                }
            }

            if (ok)
            {
                BitConverter.GetBytes(total + shift).CopyTo(newUa, i);
                break;
            }
        }

        ua2 = newUa;
        ue2 = newUe;
    }
}
