using System.Globalization;
using System.Text.Json;

namespace CubeRadar.Core.Protocol;

/// <summary>One named opcode.</summary>
public sealed record OpcodeInfo(ushort Opcode, string Name);

/// <summary>
/// Names for the opcodes, read from a JSON object whose keys are four hex digits, high byte first,
/// and whose values are the names: <c>{ "0036": "heartbeat", "4136": "spawn" }</c>.
/// </summary>
public sealed class OpcodeBook
{
    public OpcodeBook(IReadOnlyDictionary<ushort, OpcodeInfo> all) => All = all;

    public IReadOnlyDictionary<ushort, OpcodeInfo> All { get; }

    /// <summary>A missing file gives an empty book; a malformed one throws.</summary>
    public static OpcodeBook Load(string path)
    {
        var all = new Dictionary<ushort, OpcodeInfo>();
        if (!File.Exists(path)) return new(all);
        var names = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
        foreach (var (key, name) in names)
        {
            var hex = key.Replace(" ", "").Replace("0x", "", StringComparison.OrdinalIgnoreCase);
            if (!ushort.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var opcode))
                throw new FormatException($"opcode key '{key}' in {path} is not four hex digits");
            all[opcode] = new(opcode, name);
        }
        return new(all);
    }

    /// <summary>The opcode's name, or an empty string when the book does not know it.</summary>
    public string Name(ushort opcode) => All.TryGetValue(opcode, out var info) ? info.Name : "";

    /// <summary>The two opcode bytes as they stand on the wire, high byte first: 0x4136 gives "41 36".</summary>
    public static string Hex(ushort opcode) => $"{opcode >> 8:x2} {opcode & 0xFF:x2}";
}
