namespace MonitorSwitcher.Core.Ddc;

/// <summary>The VCP part of a monitor's MCCS capabilities string: which codes it supports and,
/// for enumerated codes, which values it accepts.</summary>
public sealed class MccsCapabilities
{
    private readonly List<byte> codes = [];
    private readonly Dictionary<byte, List<uint>> values = [];

    public static MccsCapabilities Empty { get; } = new();

    private MccsCapabilities()
    {
    }

    public IReadOnlyList<byte> SupportedVcps => codes;

    public bool IsEmpty => codes.Count == 0;

    public bool Supports(byte code) => values.ContainsKey(code);

    /// <summary>The values listed for the code: empty when it lists none, null when it is not supported.</summary>
    public IReadOnlyList<uint>? AllowedValues(byte code) => values.GetValueOrDefault(code);

    /// <summary>Parses e.g. <c>(prot(monitor)vcp(10 12 14(05 08 0B) DC(00 02))mccs_ver(2.1))</c>.
    /// Hex codes may run together without spaces; values in nested lists belong to the code the
    /// outer list follows. A string without <c>vcp(</c> gives an empty set.</summary>
    public static MccsCapabilities Parse(string? text)
    {
        var result = new MccsCapabilities();
        var start = text?.IndexOf("vcp(", StringComparison.OrdinalIgnoreCase) ?? -1;
        if (start < 0)
            return result;
        var depth = 1;
        byte? last = null;
        for (var i = start + 4; i < text!.Length && depth > 0; i++)
        {
            var c = text[i];
            if (c == '(')
            {
                depth++;
            }
            else if (c == ')')
            {
                depth--;
            }
            else if (char.IsAsciiHexDigit(c))
            {
                // Two hex digits make one number; a lone digit before a separator is one too.
                var length = i + 1 < text.Length && char.IsAsciiHexDigit(text[i + 1]) ? 2 : 1;
                var number = Convert.ToUInt32(text.Substring(i, length), 16);
                i += length - 1;
                if (depth == 1)
                    last = result.Add((byte)number);
                else if (last is { } code)
                    result.values[code].Add(number);
            }
        }
        return result;
    }

    private byte Add(byte code)
    {
        if (values.TryAdd(code, []))
            codes.Add(code);
        return code;
    }
}
