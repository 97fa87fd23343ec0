using VALROVO.PhoneDesk.Core.Hfp;
using VALROVO.PhoneDesk.Core.Messages;

namespace VALROVO.PhoneDesk.Core;

/// <summary>
/// Calls and messages, the same features whether the phone is reached over
/// Bluetooth or over Wi-Fi through the Android companion app.
/// </summary>
public interface IPhoneConnection : IAsyncDisposable
{
    /// <summary>Raised when the connection itself changes, not the call or phone.</summary>
    event Action StateChanged;

    /// <summary>The call. Raised on every step, including when a call ends.</summary>
    event Action<CallInfo> CallChanged;

    /// <summary>Raised when a call ends, with its record.</summary>
    event Action<CallRecord> CallEnded;

    /// <summary>Battery, signal and network.</summary>
    event Action<PhoneStatus> StatusChanged;

    /// <summary>A text arriving now, as it arrives.</summary>
    event Action<StoredMessage> MessageReceived;

    /// <summary>Whether the calls half is open.</summary>
    LinkState CallsState { get; }

    /// <summary>Whether the messages half is open.</summary>
    LinkState MessagesState { get; }

    /// <summary>
    /// What went wrong for the calls half, in the user's words.
    /// <see langword="null"/> when there is nothing to say.
    /// </summary>
    string? CallsProblem { get; }

    /// <summary>
    /// What went wrong for the messages half, in the user's words; null when there is nothing to
    /// say.
    /// </summary>
    string? MessagesProblem { get; }

    /// <summary>The current call.</summary>
    CallInfo CurrentCall { get; }

    /// <summary>Last reported phone status.</summary>
    PhoneStatus Status { get; }

    /// <summary>Whether this phone takes DTMF digits.</summary>
    bool SupportsDtmf { get; }

    /// <summary>Stops the connection.</summary>
    Task StopAsync();

    // ---- calls ----

    Task DialAsync(string number);
    /// <summary>
    /// Answers the call that is ringing; pairs with CallState.Incoming on CurrentCall.
    /// </summary>
    Task AnswerAsync();
    Task HangUpAsync();
    /// <summary>
    /// One digit per call; check SupportsDtmf first, since not every phone takes tones.
    /// </summary>
    Task SendDtmfAsync(char digit);

    // ---- messages ----

    /// <summary>Sends one text, and returns it as it was stored.</summary>
    Task<StoredMessage> SendSmsAsync(string number, string text);
}

/// <summary>
/// Where a connection, or a half of one, stands.
/// </summary>
public enum LinkState
{
    /// <summary>
    /// Each half holds its own state, so calls can be Connected while messages are still Off.
    /// </summary>
    Off,
    Connecting,
    Connected,
}
