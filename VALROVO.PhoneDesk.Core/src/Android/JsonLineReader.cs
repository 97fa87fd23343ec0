using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VALROVO.PhoneDesk.Core.Android;

/// <summary>
/// Reads the Android link one line at a time: each <c>\n</c>-terminated UTF-8 line is one JSON object.
/// </summary>
public sealed class JsonLineReader
{
    /// <summary>No message of the link comes near this; a longer line means the peer is not speaking it.</summary>
    public const int MaxLineBytes = 1 << 20;

    private readonly Stream _stream;
    private readonly byte[] _buffer = new byte[8192];
    private readonly MemoryStream _line = new();
    private int _start;
    private int _end;

    public JsonLineReader(Stream stream) => _stream = stream;

    /// <summary>The next object; null at the end of the stream.</summary>
    /// <exception cref="InvalidDataException">The line is too long or not a JSON object.</exception>
    public async Task<JsonObject?> ReadAsync(CancellationToken ct = default)
    {
        _line.SetLength(0);
        while (true)
        {
            if (_start == _end)
            {
                _start = 0;
                _end = await _stream.ReadAsync(_buffer, ct).ConfigureAwait(false);
                if (_end == 0) return null;
            }
            var newline = Array.IndexOf(_buffer, (byte)'\n', _start, _end - _start);
            var stop = newline < 0 ? _end : newline;
            _line.Write(_buffer, _start, stop - _start);
            _start = newline < 0 ? _end : newline + 1;
            if (_line.Length > MaxLineBytes) throw new InvalidDataException("A line of the link is too long.");
            if (newline < 0) continue;

            var text = Encoding.UTF8.GetString(_line.GetBuffer(), 0, (int)_line.Length).Trim();
            _line.SetLength(0);
            if (text.Length == 0) continue;
            try
            {
                return JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException("A line of the link is not a JSON object.");
            }
            catch (JsonException e)
            {
                throw new InvalidDataException("A line of the link is not JSON: " + e.Message, e);
            }
        }
    }
}
