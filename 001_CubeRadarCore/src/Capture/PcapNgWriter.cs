/*
 * Writes a pcapng capture file. The constructor writes a little-endian section header that carries
 * the application name. Interface adds one description block per distinct name and link type, and
 * WritePacket appends packet blocks that point to those interface indices. Blocks go to the stream
 * in call order, so an interface must be registered before any packet that uses its index.
 */
using System.Buffers.Binary;
using System.Text;

namespace CubeRadar.Core.Capture;

/// <summary>
/// Minimal pcapng writer: one Section Header Block, one Interface Description Block per interface,
/// then Enhanced Packet Blocks. Each registered adapter gets its own IDB, so packets keep the
/// adapter they were captured on.
/// </summary>
public sealed class PcapNgWriter : IDisposable
{
    private const uint ShbType = 0x0A0D0D0A;
    private const uint IdbType = 0x00000001;
    private const uint EpbType = 0x00000006;
    private const uint ByteOrderMagic = 0x1A2B3C4D;

    private readonly Stream _out;
    private readonly Dictionary<string, int> _interfaces = new();

    public string Path { get; }

    public long Packets { get; private set; }

    public PcapNgWriter(string path, string application)
    {
        // CreateNew makes construction throw if the file already exists, so an existing capture is
        // never overwritten.
        _out = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 64 * 1024);
        Path = path;
        var options = new List<byte>();
        AddOption(options, 4, Encoding.UTF8.GetBytes(application));
        AddEnd(options);
        var body = new byte[16 + options.Count];
        BinaryPrimitives.WriteUInt32LittleEndian(body, ByteOrderMagic);
        BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(6), 0);
        // A section length of -1 marks the section length as unspecified, so it never needs
        // patching after packets are written.
        BinaryPrimitives.WriteInt64LittleEndian(body.AsSpan(8), -1);
        options.CopyTo(body, 16);
        WriteBlock(ShbType, body);
    }

    /// <summary>Registers an adapter and returns its index; already-registered adapters keep theirs.</summary>
    public int Interface(string name, int linkType, string? description = null)
    {
        // The key joins name and link type, so one adapter seen with two link types gets two
        // description blocks and two indices.
        var key = name + "|" + linkType;
        if (_interfaces.TryGetValue(key, out var id)) return id;
        var options = new List<byte>();
        AddOption(options, 2, Encoding.UTF8.GetBytes(name));
        if (!string.IsNullOrEmpty(description)) AddOption(options, 3, Encoding.UTF8.GetBytes(description!));
        AddOption(options, 9, new byte[] { 6 }); // microsecond timestamps
        AddEnd(options);
        var body = new byte[8 + options.Count];
        BinaryPrimitives.WriteUInt16LittleEndian(body, (ushort)linkType);
        // A snapshot length of 0 means no capture length limit is declared.
        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(4), 0);
        options.CopyTo(body, 8);
        WriteBlock(IdbType, body);
        // Indices follow registration order from 0, which is the order the description blocks were
        // written and how packet blocks refer to them.
        id = _interfaces.Count;
        _interfaces[key] = id;
        return id;
    }

    /// <summary>Writes one packet, padded to the 32-bit boundary pcapng requires.</summary>
    public void WritePacket(int interfaceId, ulong unixMicroseconds, ReadOnlySpan<byte> data, int originalLength)
    {
        // Rounds the captured length up to a multiple of 4, for example 61 bytes to 64, and the
        // extra bytes stay zero.
        int padded = (data.Length + 3) & ~3;
        var body = new byte[20 + padded];
        BinaryPrimitives.WriteUInt32LittleEndian(body, (uint)interfaceId);
        // The 64-bit timestamp is stored as a high word then a low word, in microseconds to match
        // the option 9 resolution set in Interface.
        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(4), (uint)(unixMicroseconds >> 32));
        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(8), (uint)unixMicroseconds);
        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(12), (uint)data.Length);
        // The original length is never recorded as smaller than the captured length.
        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(16), (uint)Math.Max(originalLength, data.Length));
        data.CopyTo(body.AsSpan(20));
        WriteBlock(EpbType, body);
        Packets++;
    }

    public void Flush() => _out.Flush();

    public void Dispose() => _out.Dispose();

    private void WriteBlock(uint type, byte[] body)
    {
        // 12 covers the type, the leading length and the trailing length, and callers have already
        // padded the body to 4 bytes.
        int total = 12 + body.Length;
        Span<byte> header = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(header, type);
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], (uint)total);
        _out.Write(header);
        _out.Write(body);
        Span<byte> trailer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(trailer, (uint)total);
        _out.Write(trailer);
    }

    private static void AddOption(List<byte> options, ushort code, byte[] value)
    {
        Span<byte> option = stackalloc byte[4];
        BinaryPrimitives.WriteUInt16LittleEndian(option, code);
        BinaryPrimitives.WriteUInt16LittleEndian(option[2..], (ushort)value.Length);
        options.AddRange(option.ToArray());
        options.AddRange(value);
        // The length field keeps the unpadded size, and the value is padded with zeros, so 5 bytes
        // get 3 zeros.
        for (int length = value.Length; length % 4 != 0; length++) options.Add(0);
    }

    /// <summary>
    /// Code 0 with length 0 ends the option list.
    /// </summary>
    private static void AddEnd(List<byte> options) => options.AddRange(new byte[] { 0, 0, 0, 0 });
}
