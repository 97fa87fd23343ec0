/*
 * Holds one conversation's messages in an observable collection and derives the list row's
 * bindable title, preview, time label and initials from them. The constructor shows the number as
 * the title, with "#" initials, until Refresh runs. Refresh must be called after Messages changes,
 * because nothing here re-derives the row fields on its own.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;

using VALROVO.PhoneDesk.Core.Messages;

namespace VALROVO.PhoneDesk.ViewModels;

/// <summary>One conversation row: title/preview/time plus its open thread.</summary>
public sealed partial class ConversationItem : ObservableObject
{
    public ConversationItem(string key, string number)
    {
        Key = key;
        Number = number;
        Messages = [];
        _title = number;
        _preview = string.Empty;
        _when = string.Empty;
        _initials = "#";
    }

    public string Key { get; }

    public string Number { get; set; }

    public ObservableCollection<MessageItem> Messages { get; }

    public DateTimeOffset LastTime { get; private set; }

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private string _preview;

    [ObservableProperty]
    private string _when;

    [ObservableProperty]
    private string _initials;

    public void Refresh()
    {
        StoredMessage? last = Messages.LastOrDefault()?.Message;
        // An empty thread leaves the row fields and LastTime exactly as they were.
        if (last is null) return;
        // The title uses the latest non-blank sender name across the whole thread, so a newer
        // message without a name does not drop an earlier known name back to the number.
        string? name = Messages.Select(m => m.Message.Name).LastOrDefault(n => !string.IsNullOrWhiteSpace(n));
        Title = name ?? Number;
        Initials = Format.Initials(name ?? string.Empty);
        // Sent messages get a "You: " prefix, and newlines become spaces so the preview reads as
        // one line.
        Preview = (last.Direction == MessageDirection.Sent ? "You: " : string.Empty) + last.Text.Replace('\n', ' ');
        When = Format.When(last.Timestamp);
        LastTime = last.Timestamp;
    }
}
