namespace VALROVO.PhoneDesk.Core.Storage;

/// <summary>settings.json: the phone chosen last.</summary>
public sealed class AppSettings
{
    public string? PhoneId { get; set; }

    public string? PhoneName { get; set; }
}
