namespace VALROVO.PhoneDesk.Core.Obex;

/// <summary>The Application Parameters header: tag-length-value entries, values big-endian.</summary>
public sealed class AppParameters
{
    private readonly List<byte> _bytes = [];

    public AppParameters Add(byte tag, byte value)
    {
        _bytes.AddRange([tag, 1, value]);
        return this;
    }

    public AppParameters Add(byte tag, ushort value)
    {
        _bytes.AddRange([tag, 2, (byte)(value >> 8), (byte)value]);
        return this;
    }

    public ObexHeader ToHeader() => new(ObexHeaderId.AppParameters, [.. _bytes]);
}
