using VALROVO.PhoneDesk.Core.Messages;

namespace VALROVO.PhoneDesk.Core.Storage;

/// <summary>
/// All texts, kept in one JSON file and saved on every change. Sessions call it from their own
/// threads, so every member takes the lock; events are raised outside it.
/// </summary>
public sealed class MessageStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private readonly List<StoredMessage> _messages;

    public MessageStore(string path)
    {
        _path = path;
        _messages = JsonFile.Read<List<StoredMessage>>(path) ?? [];
    }

    public event Action<StoredMessage>? MessageAdded;

    public event Action<StoredMessage>? MessageUpdated;

    /// <summary>Every text, oldest first.</summary>
    public IReadOnlyList<StoredMessage> All
    {
        get { lock (_gate) return _messages.OrderBy(m => m.Timestamp).ToList(); }
    }

    public bool Contains(string id)
    {
        lock (_gate) return _messages.Any(m => m.Id == id);
    }

    public void Add(StoredMessage message)
    {
        lock (_gate)
        {
            _messages.Add(message);
            JsonFile.Write(_path, _messages);
        }
        MessageAdded?.Invoke(message);
    }

    /// <summary>Replaces the text with the same Id.</summary>
    public void Update(StoredMessage message)
    {
        lock (_gate)
        {
            var index = _messages.FindIndex(m => m.Id == message.Id);
            if (index < 0) return;
            _messages[index] = message;
            JsonFile.Write(_path, _messages);
        }
        MessageUpdated?.Invoke(message);
    }
}
