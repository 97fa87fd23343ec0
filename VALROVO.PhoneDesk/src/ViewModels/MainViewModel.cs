/*
 * Acts as the main screen's view model. It loads saved settings, the call log and stored messages,
 * then keeps one live phone connection whose events drive the call, status and conversation
 * properties. Every event from the store, the hub and the connection passes through OnUi before it
 * touches bound state, so collections change only on the UI dispatcher. Connecting always stops
 * and disposes the previous connection first, under a one-slot lock. Conversations come from the
 * message store and stay ordered by latest message time. Caller names are looked up in those
 * conversations, so messages must load before any name is needed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using VALROVO.PhoneDesk.Core;
using VALROVO.PhoneDesk.Core.Android;
using VALROVO.PhoneDesk.Core.Bluetooth;
using VALROVO.PhoneDesk.Core.Diagnostics;
using VALROVO.PhoneDesk.Core.Hfp;
using VALROVO.PhoneDesk.Core.Messages;
using VALROVO.PhoneDesk.Core.Phone;
using VALROVO.PhoneDesk.Core.Storage;
using VALROVO.PhoneDesk.Services;
using Windows.UI;

namespace VALROVO.PhoneDesk.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// UI dispatcher used by OnUi, so ObservableCollections and bound properties are only changed
    /// on the UI thread even when events arrive from background work.
    /// </summary>
    private readonly DispatcherQueue _ui;
    private readonly string _settingsPath;
    /// <summary>
    /// Loaded once in the constructor. InitializeAsync reads PhoneId to pick a phone, and
    /// ConnectAsync overwrites PhoneId and PhoneName and writes the whole object back to
    /// _settingsPath.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly CallLogStore _callLog;
    /// <summary>
    /// Ticks every second while a call is in progress so UpdateCallText can recompute the elapsed
    /// duration. OnCallChanged starts it on any non-idle state and stops it on idle.
    /// </summary>
    private readonly DispatcherQueueTimer _callTimer;
    /// <summary>
    /// In demo mode the hub is never started, the phone list is a single fake phone and connections
    /// are DemoPhone instances.
    /// </summary>
    private readonly bool _demo;
    /// <summary>
    /// A single slot, so only one ConnectAsync body runs at a time and the others wait their turn.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);

    public MainViewModel(DispatcherQueue ui, string dataDirectory, bool demo = false)
    {
        _ui = ui;
        _demo = demo;
        _settingsPath = Path.Combine(dataDirectory, "settings.json");
        // When Read gives null, defaults are used, so PhoneId matches nothing and InitializeAsync
        // falls back to the single-phone rule.
        _settings = JsonFile.Read<AppSettings>(_settingsPath) ?? new AppSettings();
        _callLog = new CallLogStore(Path.Combine(dataDirectory, "calls.json"));
        Store = new MessageStore(Path.Combine(dataDirectory, "messages.json"));
        Hub = new AndroidHub(dataDirectory, Environment.MachineName);
        // The hub event is moved onto the UI thread, and the async handler is wrapped in Run so a
        // failure becomes Problem text instead of an unobserved exception; the returned task is
        // discarded.
        Hub.DevicePaired += device => OnUi(() => _ = Run(() => OnAndroidPairedAsync(device), e => Problem = e));

        // Seeding happens before the stores are read below, so the demo messages and calls appear
        // in the lists.
        if (demo) DemoPhone.Seed(Store, _callLog);
        else Hub.Start();

        _callTimer = ui.CreateTimer();
        _callTimer.Interval = TimeSpan.FromSeconds(1);
        _callTimer.Tick += (_, _) => UpdateCallText();

        // Live additions and status updates go through the same methods used for the initial load,
        // so conversations are built and sorted one way.
        Store.MessageAdded += m => OnUi(() => AddToConversation(m));
        Store.MessageUpdated += m => OnUi(() => UpdateInConversation(m));
        // Messages load before the call log on purpose: FindName searches Conversations, so recent
        // calls can only show names once conversations exist.
        foreach (var message in Store.All) AddToConversation(message);
        foreach (var record in _callLog.All)
            RecentCalls.Add(new CallLogItem(record, record.Number is null ? null : FindName(record.Number)));
        // At this point IsRunning is false, so this only sets the off state and the phone name.
        UpdateConnection();
    }

    public AndroidHub Hub { get; }

    /// <summary>Raised (on the UI thread) when an Android phone pairs.</summary>
    public event Action<PairedPhone>? AndroidPaired;

    public ObservableCollection<PairedPhone> Phones { get; } = [];
    public ObservableCollection<CallLogItem> RecentCalls { get; } = [];
    public ObservableCollection<ConversationItem> Conversations { get; } = [];
    public MessageStore Store { get; }

    [ObservableProperty] public partial PairedPhone? SelectedPhone { get; set; }
    [ObservableProperty] public partial string PhoneName { get; set; } = "No phone connected";
    [ObservableProperty] public partial string ConnectionText { get; set; } = "Choose your phone to get started";
    [ObservableProperty] public partial Brush ConnectionBrush { get; set; } = Brush("StatusOffBrush");
    [ObservableProperty] public partial bool IsRunning { get; set; }
    [ObservableProperty] public partial string CallsStatus { get; set; } = "Off";
    [ObservableProperty] public partial string MessagesStatus { get; set; } = "Off";
    [ObservableProperty] public partial string Problem { get; set; } = string.Empty;
    [ObservableProperty] public partial string BatteryText { get; set; } = string.Empty;

    [ObservableProperty] public partial string DialNumber { get; set; } = string.Empty;
    [ObservableProperty] public partial string CallTitle { get; set; } = string.Empty;
    [ObservableProperty] public partial string CallSubtitle { get; set; } = string.Empty;
    [ObservableProperty] public partial bool IsInCall { get; set; }
    [ObservableProperty] public partial bool IsRinging { get; set; }
    [ObservableProperty] public partial string CallError { get; set; } = string.Empty;

    /// <summary>Raised (on the UI thread) when the phone starts or stops ringing.</summary>
    public event Action<bool>? RingingChanged;

    [ObservableProperty]
    public partial ConversationItem? SelectedConversation { get; set; }
    [ObservableProperty]
    public partial bool IsComposingNew { get; set; }
    [ObservableProperty] public partial string NewRecipient { get; set; } = string.Empty;
    [ObservableProperty] public partial string Draft { get; set; } = string.Empty;
    [ObservableProperty] public partial string MessageError { get; set; } = string.Empty;

    public IPhoneConnection? Connection { get; private set; }

    private PairedPhone? ConnectedPhone { get; set; }

    public bool HasNoRecentCalls => RecentCalls.Count == 0;

    /// <summary>
    /// Falls back from a saved name to the raw number to "Unknown number". Being computed, it is
    /// re-announced by hand in OnCallChanged.
    /// </summary>
    public string CallerName => _call.Number is { } number ? FindName(number) ?? number : "Unknown number";

    /// <summary>
    /// Built only from a saved name; a number with no saved name gives Initials an empty string.
    /// </summary>
    public string CallerInitials => Format.Initials(_call.Number is { } number ? FindName(number) ?? string.Empty : string.Empty);

    public bool HasConversation => SelectedConversation is not null || IsComposingNew;

    public bool HasNoConversation => !HasConversation;

    public bool HasConversationSelected => SelectedConversation is not null && !IsComposingNew;

    public string ConversationTitle => IsComposingNew ? "New message" : SelectedConversation?.Title ?? string.Empty;

    /// <summary>
    /// The number is shown under the title only when the title differs from it, which means a name
    /// is known; for a conversation titled with its own number this is empty.
    /// </summary>
    public string ConversationNumber => !IsComposingNew
        && SelectedConversation is not null
        && SelectedConversation.Title != SelectedConversation.Number
            ? SelectedConversation.Number
            : string.Empty;

    /// <summary>
    /// The current call. It starts as CallInfo.None and is replaced whole by OnCallChanged.
    /// </summary>
    private CallInfo _call = CallInfo.None;

    /// <summary>Find the phones and reconnect to the one used last.</summary>
    public async Task InitializeAsync()
    {
        await RefreshPhonesAsync();
        // Prefers the phone saved last time. If none matches and exactly one phone is listed, that
        // one is used; with two or more and no match, nothing connects until the user chooses.
        var chosen = Phones.FirstOrDefault(p => p.Id == _settings.PhoneId)
            ?? (Phones.Count == 1 ? Phones[0] : null);
        if (chosen is null) return;

        SelectedPhone = chosen;
        await ConnectAsync();
    }

    public async Task RefreshPhonesAsync()
    {
        if (_demo)
        {
            // Demo mode replaces the list with one fake Android phone and selects it.
            Phones.Clear();
            Phones.Add(new PairedPhone("demo", "Galaxy A55", false, PhoneKind.AndroidApp));
            SelectedPhone = Phones[0];
            return;
        }
        try
        {
            // Android devices come before Bluetooth phones and Concat keeps that order, so the
            // first-phone fallback below picks an Android device when there is one.
            var android = Hub.Devices.Select(d => new PairedPhone(d.Id, d.Name, false, PhoneKind.AndroidApp));
            var bluetooth = await BluetoothPhones.GetPairedPhonesAsync();
            var all = android.Concat(bluetooth).ToList();
            // The selected id is kept before the list is rebuilt, so the same phone stays selected
            // when it is still listed and the first phone is chosen otherwise.
            var selectedId = SelectedPhone?.Id;
            Phones.Clear();
            foreach (var phone in all) Phones.Add(phone);
            SelectedPhone = Phones.FirstOrDefault(p => p.Id == selectedId) ?? Phones.FirstOrDefault();
            // UpdateConnection keeps Problem as it is while Phones is empty, so this hint survives
            // later status updates.
            if (Phones.Count == 0)
                Problem = "No phone is set up yet. Pair an iPhone in Windows Bluetooth settings, "
                    + "or pair an Android phone with the PhoneDesk app.";
        }
        catch (Exception ex)
        {
            Log.Error("UI", "Listing phones failed", ex);
            Problem = "Couldn't read Bluetooth devices. Check that Bluetooth is on.";
        }
    }


    public async Task ConnectAsync()
    {
        // One connect at a time: a second one (a double click, or a phone that pairs meanwhile)
        // waits, then replaces what the first one connected.
        await _connectLock.WaitAsync();
        try
        {
            if (SelectedPhone is null)
            {
                Problem = "Choose a phone first.";
                return;
            }

            // The choice is saved before connecting, so it is remembered even if starting the
            // connection below throws.
            _settings.PhoneId = SelectedPhone.Id;
            _settings.PhoneName = SelectedPhone.Name;
            JsonFile.Write(_settingsPath, _settings);

            Problem = string.Empty;
            // The previous connection is stopped and disposed before a new one is created, and any
            // call still on screen is cleared.
            await StopConnectionAsync();

            IPhoneConnection connection;
            if (_demo)
            {
                connection = new DemoPhone(Store);
            }
            else if (SelectedPhone.Kind == PhoneKind.AndroidApp)
            {
                connection = new AndroidSession(Hub, Store, SelectedPhone);
            }
            else
            {
                var bluetooth = new PhoneSession(Store);
                // Only the Bluetooth session is started here. If this throws, the exception leaves
                // ConnectAsync after the lock is released, and Connection stays null.
                await bluetooth.StartAsync(SelectedPhone);
                connection = bluetooth;
            }

            // Each connection event handler uses OnUi, because these events can be raised from
            // background work.
            connection.StateChanged += () => OnUi(UpdateConnection);
            connection.StatusChanged += _ => OnUi(UpdateConnection);
            connection.CallChanged += c => OnUi(() => OnCallChanged(c));
            connection.CallEnded += r => OnUi(() => OnCallEnded(r));
            connection.MessageReceived += m => OnUi(() => Notifications.ShowMessage(m));
            // Connection and ConnectedPhone are set only after the connection was created (and
            // started, for Bluetooth), so a failure above leaves both null.
            Connection = connection;
            ConnectedPhone = SelectedPhone;
            IsRunning = true;
            UpdateConnection();
        }
        finally
        {
            _connectLock.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        await StopConnectionAsync();
        IsRunning = false;
        UpdateConnection();
    }

    public async Task ShutdownAsync()
    {
        await StopConnectionAsync();
        await Hub.DisposeAsync();
    }

    // ------------------------------------------------------------ Android phones

    /// <summary>Open a pairing window and return the offer to show on screen.</summary>
    public PairingOffer? StartAndroidPairing() => Hub.CreatePairingOffer();

    public void CancelAndroidPairing() => Hub.CancelPairing();

    public async Task ForgetSelectedAndroidAsync()
    {
        // Only phones of the Android app kind can be forgotten; for any other selection this does
        // nothing.
        if (SelectedPhone is not { Kind: PhoneKind.AndroidApp } phone) return;

        // The connection to the phone being forgotten is closed before the hub drops it.
        if (ConnectedPhone?.Id == phone.Id) await DisconnectAsync();
        await Hub.ForgetAsync(phone.Id);
        await RefreshPhonesAsync();
    }

    /// <summary>A device finished pairing: show it and switch to it.</summary>
    async Task OnAndroidPairedAsync(AndroidDevice device)
    {
        await RefreshPhonesAsync();
        var phone = Phones.FirstOrDefault(p => p.Id == device.Id);
        if (phone is null) return;

        SelectedPhone = phone;
        // Listeners are told before connecting starts, so the UI can react while ConnectAsync
        // waits for the lock.
        AndroidPaired?.Invoke(phone);
        await ConnectAsync();
    }

    private async Task StopConnectionAsync()
    {
        // Connection is cleared before the awaits, so code that runs meanwhile sees no connection,
        // and RequireConnection throws instead of using one that is shutting down.
        var connection = Connection;
        Connection = null;
        ConnectedPhone = null;
        if (connection is not null)
        {
            await connection.StopAsync();
            await connection.DisposeAsync();
        }
        // Don't leave a ringing call on screen after disconnecting.
        if (_call.State != CallState.Idle) OnCallChanged(CallInfo.None);
    }

    private void UpdateConnection()
    {
        // Shows the connected phone's name and falls back to the selected phone, so the name is
        // visible before connecting.
        var connectedTo = ConnectedPhone ?? SelectedPhone;
        PhoneName = connectedTo?.Name ?? "No phone connected";

        var calls = Connection?.CallsState ?? LinkState.Off;
        var messages = Connection?.MessagesState ?? LinkState.Off;
        CallsStatus = Describe(calls);
        MessagesStatus = Describe(messages);

        // Not running shows off. Both links connected is good. Exactly one connected shows warn
        // with which one. Otherwise it shows connecting.
        if (!IsRunning)
        {
            ConnectionText = connectedTo is null ? "Choose your phone to get started" : "Not connected";
            ConnectionBrush = Brush("StatusOffBrush");
        }
        else if (calls == LinkState.Connected && messages == LinkState.Connected)
        {
            ConnectionText = "Connected";
            ConnectionBrush = Brush("StatusGoodBrush");
        }
        else if (calls == LinkState.Connected || messages == LinkState.Connected)
        {
            ConnectionText = calls == LinkState.Connected ? "Calls connected" : "Messages connected";
            ConnectionBrush = Brush("StatusWarnBrush");
        }
        else
        {
            ConnectionText = "Connecting…";
            ConnectionBrush = Brush("StatusWarnBrush");
        }

        // A calls problem wins over a messages problem. With no connection problem, Problem is
        // cleared unless the phone list is empty, which keeps the setup hint from
        // RefreshPhonesAsync.
        Problem = Connection?.CallsProblem ?? Connection?.MessagesProblem
            ?? (Phones.Count == 0 ? Problem : string.Empty);

        var status = Connection?.Status ?? PhoneStatus.Unknown;
        // The status level is multiplied by 20 for display, so a level of 3 shows "Battery 60%";
        // below zero the text is hidden.
        BatteryText = status.Battery >= 0 ? $"Battery {status.Battery * 20}%" : string.Empty;
    }

    private static string Describe(LinkState state) => state switch
    {
        LinkState.Connected => "Connected",
        LinkState.Connecting => "Connecting…",
        _ => "Off",
    };

    /// <summary>
    /// Brushes are taken from the application's resources by key, so their colours are defined in
    /// XAML.
    /// </summary>
    private static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    private void OnUi(Action action)
    {
        // Already on the UI thread, the action runs inline, so it happens before the caller
        // continues. Otherwise it is queued, and the TryEnqueue result is not checked.
        if (_ui.HasThreadAccess) action();
        else _ui.TryEnqueue(() => action());
    }

    /// <summary>
    /// Wraps an async action so a failure becomes user text through onError. IO and timeout
    /// messages are shown as they are, anything else gets a generic retry message, and the full
    /// exception is logged.
    /// </summary>
    private static async Task Run(Func<Task> action, Action<string> onError)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Log.Error("UI", "Action failed", ex);
            onError(ex is IOException or TimeoutException ? ex.Message : "Something went wrong. Try again.");
        }
    }

    // ---------------------------------------------------------------- Phone

    /// <summary>Add a digit typed on the keypad. During a call, digits are also sent as tones.</summary>
    public void AppendDigit(string digit)
    {
        // The digit is always added to the number field, in a call or not.
        DialNumber += digit;

        // A tone is sent only during an active call, only for single-character input and only when
        // the connection supports DTMF. It is fire and forget, with failures shown in CallError.
        if (IsInCall && _call.State == CallState.Active && digit.Length == 1)
        {
            var connection = Connection;
            if (connection is not null && connection.SupportsDtmf)
                _ = Run(() => connection.SendDtmfAsync(digit[0]), e => CallError = e);
        }
    }

    public void Backspace()
    {
        // Removes the last character; on an empty number nothing happens.
        if (DialNumber.Length > 0) DialNumber = DialNumber[..^1];
    }

    public Task CallAsync() => DialAsync(DialNumber);

    public Task CallFromLinkAsync(string number)
    {
        // The number is copied into the keypad field so the dialled number is visible.
        DialNumber = number;
        return DialAsync(number);
    }

    public Task CallConversationAsync()
    {
        return SelectedConversation is null ? Task.CompletedTask : DialAsync(SelectedConversation.Number);
    }

    public Task AnswerAsync() => Run(() => RequireConnection().AnswerAsync(), e => CallError = e);

    public Task HangUpAsync() => Run(() => RequireConnection().HangUpAsync(), e => CallError = e);

    /// <summary>
    /// Throws when no connection exists. Callers either run it inside Run or check IsRunning first.
    /// </summary>
    private IPhoneConnection RequireConnection() =>
        Connection ?? throw new PhoneConnectionException("Connect your phone first on the Phone page.");

    /// <summary>
    /// Starts a call. Guards against this running twice at once.
    /// </summary>
    private async Task DialAsync(string number)
    {
        // While a dial is still awaiting, a second request returns at once without an error, so a
        // double tap places one call.
        if (_dialing) return;
        _dialing = true;
        try
        {
            await DialOnceAsync(number);
        }
        finally
        {
            _dialing = false;
        }
    }

    private bool _dialing;

    private Task DialOnceAsync(string number)
    {
        // Checked after ForDial has normalised the number; input left with no dialable characters
        // is rejected.
        if (string.IsNullOrWhiteSpace(PhoneNumber.ForDial(number)))
        {
            CallError = "Enter a number to call.";
            return Task.CompletedTask;
        }
        // This checks IsRunning rather than Connection. If the connection is null anyway,
        // RequireConnection throws inside Run and the error goes to CallError.
        if (!IsRunning)
        {
            CallError = "Connect your phone first on the Phone page.";
            return Task.CompletedTask;
        }

        CallError = string.Empty;
        return Run(() => RequireConnection().DialAsync(number), e => CallError = e);
    }

    private void OnCallChanged(CallInfo call)
    {
        // The old ringing state is captured before the update so RingingChanged fires only when
        // ringing actually starts or stops.
        var wasRinging = IsRinging;
        _call = call;
        IsInCall = call.State != CallState.Idle;
        IsRinging = call.State == CallState.Incoming;

        if (IsInCall)
        {
            CallError = string.Empty;
            _callTimer.Start();
        }
        else
        {
            _callTimer.Stop();
        }

        UpdateCallText();
        OnPropertyChanged(nameof(CallerName));
        OnPropertyChanged(nameof(CallerInitials));

        if (wasRinging != IsRinging) RingingChanged?.Invoke(IsRinging);
    }

    private void OnCallEnded(CallRecord record)
    {
        // The record is saved first, then shown at the top of the recent list, with its name found
        // the same way as in the constructor.
        _callLog.Add(record);
        RecentCalls.Insert(0, new CallLogItem(record, record.Number is null ? null : FindName(record.Number)));
        OnPropertyChanged(nameof(HasNoRecentCalls));

        // A missed call is an incoming record that was not answered; its notification uses the
        // same name fallback as CallerName.
        if (record.Direction == CallDirection.Incoming && !record.Answered)
            Notifications.ShowMissedCall(record.Number is { } number ? FindName(number) ?? number : "Unknown number");
    }

    private void UpdateCallText()
    {
        CallTitle = CallerName;

        // An active call with a ConnectedAt time shows the elapsed time, recomputed on each timer
        // tick; an active call without one just shows "Connected".
        CallSubtitle = _call.State switch
        {
            CallState.Incoming => "Incoming call",
            CallState.Dialing => "Calling…",
            CallState.Alerting => "Ringing…",
            CallState.Active when _call.ConnectedAt is { } start => Format.Duration(DateTimeOffset.Now - start),
            CallState.Active => "Connected",
            _ => string.Empty,
        };
    }

    // ------------------------------------------------------------ Messages

    partial void OnSelectedConversationChanged(ConversationItem? value)
    {
        // Picking a conversation leaves compose mode. A null selection leaves IsComposingNew
        // alone, which lets StartNewMessage clear the selection and then turn compose on.
        if (value is not null) IsComposingNew = false;
        MessageError = string.Empty;
        NotifyConversationHeader();
    }

    /// <summary>
    /// The header properties depend on both IsComposingNew and SelectedConversation, so either
    /// change refreshes all of them.
    /// </summary>
    partial void OnIsComposingNewChanged(bool value) => NotifyConversationHeader();

    public void StartNewMessage()
    {
        // The selection is cleared before compose mode is turned on, because a non-null selection
        // would turn compose mode off.
        SelectedConversation = null;
        IsComposingNew = true;
        NewRecipient = string.Empty;
        MessageError = string.Empty;
    }

    public void CloseConversation()
    {
        SelectedConversation = null;
        IsComposingNew = false;
        MessageError = string.Empty;
    }

    /// <summary>Open the conversation with a number, or start a new one and put the draft there.</summary>
    public void OpenConversation(string number, string? draft)
    {
        // Conversations are matched by ConversationKey, so different spellings of the same number
        // open one conversation.
        var key = PhoneNumber.ConversationKey(number);
        var existing = Conversations.FirstOrDefault(c => c.Key == key);
        if (existing is null)
        {
            IsComposingNew = true;
            // Compose mode is set first; clearing the selection afterwards does not turn it off
            // again.
            SelectedConversation = null;
            NewRecipient = number;
        }
        else
        {
            SelectedConversation = existing;
        }

        // A null draft keeps whatever the user had already typed.
        if (draft is not null) Draft = draft;
    }

    public async Task SendAsync()
    {
        var text = Draft.Trim();
        var number = IsComposingNew ? NewRecipient : SelectedConversation?.Number;

        // The recipient must contain something dialable after ForDial; a blank or symbol-only
        // entry is rejected with a message.
        if (string.IsNullOrWhiteSpace(number) || PhoneNumber.ForDial(number).Length == 0)
        {
            MessageError = "Enter who to send to.";
            return;
        }
        // Empty or whitespace-only text is ignored without showing an error.
        if (text.Length == 0) return;

        if (!IsRunning)
        {
            MessageError = "Connect your phone first on the Phone page, then send again.";
            return;
        }

        MessageError = string.Empty;
        // The draft is cleared before sending, so the box empties at once; on failure the text is
        // not put back.
        Draft = string.Empty;

        var newConversation = IsComposingNew;
        // The send starts before the view switches and is awaited afterwards. The lookup below
        // selects the conversation only if one with this key already exists; otherwise the
        // selection becomes null.
        var sending = RequireConnection().SendSmsAsync(number, text);
        if (newConversation)
        {
            IsComposingNew = false;
            SelectedConversation = Conversations.FirstOrDefault(c => c.Key == PhoneNumber.ConversationKey(number));
        }

        var message = await sending;
        // On failure the connection's messages problem is preferred while still running; if the
        // phone disconnected meanwhile, the user is asked to reconnect.
        if (message.Status == MessageStatus.Failed)
        {
            MessageError = IsRunning
                ? (Connection?.MessagesProblem ?? "The phone didn't accept the message. Check the connection and try again.")
                : "Connect your phone first on the Phone page, then send again.";
        }
    }

    private void NotifyConversationHeader()
    {
        OnPropertyChanged(nameof(HasConversation));
        OnPropertyChanged(nameof(HasNoConversation));
        OnPropertyChanged(nameof(HasConversationSelected));
        OnPropertyChanged(nameof(ConversationTitle));
        OnPropertyChanged(nameof(ConversationNumber));
    }

    /// <summary>
    /// Finds or creates the conversation, adds the message, then moves the conversation to its
    /// place so the newest activity comes first.
    /// </summary>
    private void AddToConversation(StoredMessage message)
    {
        var key = message.ConversationKey;
        var conversation = Conversations.FirstOrDefault(c => c.Key == key);
        if (conversation is null)
        {
            conversation = new ConversationItem(key, message.Number);
            Conversations.Insert(0, conversation);
        }

        conversation.Messages.Add(new MessageItem(message));
        conversation.Refresh();

        var index = Conversations.IndexOf(conversation);
        // The target index is the number of other conversations with a later LastTime. With two
        // newer ones it lands at index 2, and on equal times it sits ahead of them.
        var target = Conversations.Count(c => c != conversation && c.LastTime > conversation.LastTime);
        if (index != target)
        {
            // The selection is saved and put back after Move so the selected conversation stays
            // selected while the list reorders.
            var selected = SelectedConversation;
            Conversations.Move(index, target);
            SelectedConversation = selected;
        }
    }

    private void UpdateInConversation(StoredMessage message)
    {
        var conversation = Conversations.FirstOrDefault(c => c.Key == message.ConversationKey);
        if (conversation is null) return;

        // The message is found by Id; an update for a message not in the list is ignored.
        var index = conversation.Messages.ToList().FindIndex(m => m.Message.Id == message.Id);
        if (index < 0) return;

        // The item is replaced rather than changed in place, so the collection raises a replace
        // notification and bound views redraw it.
        conversation.Messages[index] = new MessageItem(message);
        conversation.Refresh();
    }

    /// <summary>A name saved on a previous message from this number, if there is one.</summary>
    private string? FindName(string number)
    {
        // Finds a conversation with SameNumber, then takes the last non-blank name among its
        // messages; with no match or no name it returns null.
        var conversation = Conversations.FirstOrDefault(c => PhoneNumber.SameNumber(c.Number, number));
        return conversation?.Messages.Select(m => m.Message.Name).LastOrDefault(n => !string.IsNullOrWhiteSpace(n));
    }
}
