using VALROVO.PhoneDesk.Core.Hfp;

namespace VALROVO.PhoneDesk.Core.Storage;

/// <summary>Recent calls, kept in one JSON file and saved on every call.</summary>
public sealed class CallLogStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private readonly List<CallRecord> _records;

    public CallLogStore(string path)
    {
        _path = path;
        _records = JsonFile.Read<List<CallRecord>>(path) ?? [];
    }

    /// <summary>Every call, newest first.</summary>
    public IReadOnlyList<CallRecord> All
    {
        get { lock (_gate) return _records.OrderByDescending(r => r.StartedAt).ToList(); }
    }

    public void Add(CallRecord record)
    {
        lock (_gate)
        {
            _records.Add(record);
            JsonFile.Write(_path, _records);
        }
    }
}
