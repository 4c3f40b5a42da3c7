/*
 * Builds multicast DNS queries, parses replies into records, and joins those records into
 * NearbyDevice values. Read checks the header and walks every question and record with bounds
 * checks. It keeps only IN-class A, PTR, TXT and SRV records and uses ReadName for compressed
 * names. Devices links a service PTR to its instance's SRV and TXT, parsing the TXT with ReadText,
 * and to the SRV host's A records. Malformed input throws InvalidDataException or
 * DecoderFallbackException.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace BrariVio.Core;

/// <summary>Bounded DNS-SD parsing helpers used by companion mDNS discovery.</summary>
public static class BonjourPacket
{
    public const string ServiceType = "_brarivio._tcp.local";
    /// <summary>
    /// Throws on invalid bytes instead of substituting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// For the default name the labels are 9, 4 and 5 bytes, giving a 22-byte encoded name and a
    /// 38-byte query.
    /// </summary>
    public static byte[] Query(ushort id, string name = ServiceType, ushort type = 12)
    {
        if (id == 0 || !name.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Geçersiz yerel sorgu.");
        using var output = new MemoryStream();
        var header = new byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(header, id);
        header[5] = 1; // QDCOUNT
        output.Write(header);
        // A trailing dot is trimmed first; an empty label, as from a doubled dot, throws.
        foreach (var label in name.TrimEnd('.').Split('.'))
        {
            var bytes = StrictUtf8.GetBytes(label);
            if (bytes.Length is < 1 or > 63) throw new InvalidDataException("Geçersiz DNS adı.");
            output.WriteByte((byte)bytes.Length);
            output.Write(bytes);
        }
        output.WriteByte(0);
        var q = new byte[4];
        BinaryPrimitives.WriteUInt16BigEndian(q, type);
        BinaryPrimitives.WriteUInt16BigEndian(q.AsSpan(2), 1); // IN class
        output.Write(q);
        // Removing the 12-byte header and the 4-byte type and class leaves the encoded name
        // length.
        if (output.Length - 16 > 255) throw new InvalidDataException("DNS adı çok uzun.");
        return output.ToArray();
    }

    public static IReadOnlyList<Record> Read(byte[] data, ushort expectedId)
    {
        // Mask 0xF80F covers the response bit, opcode and response code, so only error-free
        // standard responses pass. 0x0200 is the truncation flag, and truncated replies are
        // rejected.
        if (expectedId == 0 || data.Length is < 12 or > 4096 || U16(data, 0) != expectedId || (U16(data, 2) & 0xF80F) != 0x8000 || (U16(data, 2) & 0x0200) != 0)
            throw new InvalidDataException("Geçersiz mDNS yanıtı.");
        var questions = U16(data, 4);
        var answers = U16(data, 6) + U16(data, 8) + U16(data, 10);
        var offset = 12;
        if (questions > 8 || answers > 64) throw new InvalidDataException("mDNS kayıt sınırı.");
        for (var i = 0; i < questions; i++) { _ = ReadName(data, ref offset); Require(data, offset, 4); offset += 4; }
        var records = new List<Record>();
        for (var i = 0; i < answers; i++)
        {
            var name = ReadName(data, ref offset);
            Require(data, offset, 10);
            var type = U16(data, offset);
            // The top class bit is the mDNS cache-flush flag; masking it off lets flagged records
            // still count as IN.
            var cls = (ushort)(U16(data, offset + 2) & 0x7FFF);
            var ttl = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset + 4));
            var len = U16(data, offset + 8);
            offset += 10;
            Require(data, offset, len);
            var next = offset + len;
            var rdataOffset = offset;
            var port = 0;
            string? target = null;
            switch (type)
            {
                case 12: target = ReadName(data, ref rdataOffset); break; // PTR
                case 33: // SRV
                    // SRV data is priority, weight and port, two bytes each, followed by at least
                    // one byte of target.
                    if (len < 7) throw new InvalidDataException("Eksik SRV kaydı.");
                    port = U16(data, offset + 4);
                    rdataOffset += 6;
                    target = ReadName(data, ref rdataOffset);
                    break;
            }
            // The decoded name must end exactly at the data length; a compressed target counts
            // only its pointer bytes here.
            if ((type is 12 or 33) && rdataOffset != next) throw new InvalidDataException("DNS kayıt uzunluğu uyuşmuyor.");
            // Data keeps a raw copy of the record data, which is how A and TXT contents reach
            // Devices.
            if (cls == 1 && type is 1 or 12 or 16 or 33)
                records.Add(new Record(name, type, ttl, target, port, data.AsSpan(offset, len).ToArray()));
            offset = next;
        }
        if (offset != data.Length) throw new InvalidDataException("mDNS sonunda beklenmeyen veri.");
        return records;
    }

    /// <summary>
    /// Each non-empty string must be key=value with a non-empty, case-sensitive and unique key.
    /// Empty strings are skipped, empty values are allowed, and a 17th key throws.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadText(byte[] data)
    {
        if (data.Length > 1024) throw new InvalidDataException("TXT kaydı çok uzun.");
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var offset = 0; offset < data.Length;)
        {
            var length = data[offset++]; Require(data, offset, length);
            if (length == 0) continue;
            var value = StrictUtf8.GetString(data, offset, length); offset += length;
            var eq = value.IndexOf('=');
            if (eq <= 0 || !result.TryAdd(value[..eq], value[(eq + 1)..]))
                throw new InvalidDataException("Geçersiz veya yinelenen TXT alanı.");
            if (result.Count > 16) throw new InvalidDataException("TXT alan sınırı.");
        }
        return result;
    }

    /// <summary>
    /// The last live SRV and TXT under an instance name win. Each private 4-byte A record of the
    /// SRV host yields a device, and only the first device per Id is kept. A failure of the caught
    /// types from ReadText or FromBonjour skips only that address.
    /// </summary>
    public static IReadOnlyList<NearbyDevice> Devices(IReadOnlyList<Record> records)
    {
        var result = new List<NearbyDevice>();
        foreach (var pointer in records.Where(r => r.Type == 12 && r.Ttl > 0 && r.Name.Equals(ServiceType, StringComparison.OrdinalIgnoreCase)))
        {
            var srv = records.LastOrDefault(r => r.Type == 33 && r.Ttl > 0 && r.Name.Equals(pointer.Target, StringComparison.OrdinalIgnoreCase));
            var txt = records.LastOrDefault(r => r.Type == 16 && r.Ttl > 0 && r.Name.Equals(pointer.Target, StringComparison.OrdinalIgnoreCase));
            if (srv is null || txt is null || pointer.Target?.EndsWith($".{ServiceType}", StringComparison.OrdinalIgnoreCase) != true || srv.Target?.EndsWith(".local", StringComparison.OrdinalIgnoreCase) != true) continue;
            foreach (var a in records.Where(r => r.Type == 1 && r.Ttl > 0 && r.Data.Length == 4 && r.Name.Equals(srv.Target, StringComparison.OrdinalIgnoreCase)))
            {
                var address = new IPAddress(a.Data);
                if (!TrustedPhone.IsPrivate(address)) continue;
                try
                {
                    var device = NearbyDevice.FromBonjour(ReadText(txt.Data), address.ToString(), srv.Port);
                    if (!result.Any(d => d.Id == device.Id)) result.Add(device);
                }
                catch (Exception failure) when (failure is InvalidDataException or DecoderFallbackException)
                {
                    Trace.TraceInformation("Invalid Bonjour service: {0}", failure.GetType().Name);
                    continue;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the labels joined by dots, without a trailing dot. first holds the position just
    /// past the first pointer, so offset ends there rather than inside the jumped-to labels. steps
    /// caps the loop at 128 labels and pointers.
    /// </summary>
    private static string ReadName(byte[] data, ref int offset)
    {
        var first = -1; var steps = 0; var bytes = 0; var labels = new List<string>();
        while (true)
        {
            Require(data, offset, 1);
            if (++steps > 128) throw new InvalidDataException("DNS işaretçi sınırı.");
            var length = data[offset++];
            if (length == 0) { offset = first < 0 ? offset : first; return string.Join('.', labels); }
            if ((length & 0xC0) == 0xC0)
            {
                Require(data, offset, 1);
                // For example, bytes C0 0C give pointer 12, the first name after the header.
                var pointer = ((length & 0x3F) << 8) + data[offset++];
                // Only accept pointers to earlier labels: forward/self-pointers cannot terminate semantically.
                if (pointer >= offset - 2) throw new InvalidDataException("DNS ileri işaretçisi.");
                if (first < 0) first = offset;
                offset = pointer;
            }
            else
            {
                // Each label counts together with its length octet, capping a name at 254. Octets
                // 0x40 to 0xBF are not pointers and fail the 63-byte check.
                bytes += length + 1;
                if (length > 63 || bytes > 254) throw new InvalidDataException("Geçersiz DNS etiketi.");
                Require(data, offset, length);
                var label = StrictUtf8.GetString(data, offset, length);
                // Dots and control characters are refused so that one label cannot pass for
                // several in the joined name.
                if (label.Any(char.IsControl) || label.Contains('.')) throw new InvalidDataException("Geçersiz DNS etiketi.");
                labels.Add(label);
                offset += length;
            }
        }
    }

    private static ushort U16(byte[] data, int offset) { Require(data, offset, 2); return BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset)); }
    /// <summary>
    /// Comparing against data.Length minus length avoids the overflow that offset plus length could
    /// cause.
    /// </summary>
    private static void Require(byte[] data, int offset, int length) { if (offset < 0 || length < 0 || offset > data.Length - length) throw new InvalidDataException("Kesilmiş DNS paketi."); }

    public sealed record Record(string Name, ushort Type, uint Ttl, string? Target, int Port, byte[] Data);
}
