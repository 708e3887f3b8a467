/*
 * Defines the data types shared by the mail views and stores: account settings, a message's list
 * row and full content, and an address book contact. EmailKonto raises PropertyChanged for its
 * runtime-only unread count and status so bound views refresh, while its other properties are
 * plain settings that KontoSpeicher serializes. JsonIgnore keeps those runtime values out of the
 * saved file.
 */
using System.Text.Json.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DalmeMex.Models;

public sealed class EmailKonto : INotifyPropertyChanged
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Anzeigename { get; set; } = "";
    public string EmailAdresse { get; set; } = "";
    public string Benutzername { get; set; } = "";

    public string ImapServer { get; set; } = "";
    /// <summary>
    /// 993 and 465 are the usual ports for IMAP and SMTP over implicit TLS, matching the SSL flags
    /// that default to true.
    /// </summary>
    public int ImapPort { get; set; } = 993;
    public bool ImapSsl { get; set; } = true;

    public string SmtpServer { get; set; } = "";
    public int SmtpPort { get; set; } = 465;
    public bool SmtpSsl { get; set; } = true;

    private int ungelesen;
    private string status = "Noch nicht geprüft";

    [JsonIgnore]
    public int Ungelesen
    {
        get => ungelesen;
        // Also notifies AnzeigeMitZaehler, which is computed from Ungelesen and cannot raise its
        // own event; both events fire even when the value does not change.
        set
        {
            ungelesen = value;
            Melde(nameof(Ungelesen));
            Melde(nameof(AnzeigeMitZaehler));
        }
    }

    [JsonIgnore]
    public string Status
    {
        get => status;
        set
        {
            status = value;
            Melde(nameof(Status));
        }
    }

    [JsonIgnore]
    public string AnzeigeMitZaehler
        => Ungelesen > 0 ? $"{EmailAdresse}  ({Ungelesen})" : EmailAdresse;

    public override string ToString()
    {
        // A blank display name falls back to the address alone, otherwise "name · address".
        return string.IsNullOrWhiteSpace(Anzeigename)
            ? EmailAdresse
            : $"{Anzeigename} · {EmailAdresse}";
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Melde([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// Positional values are fixed at creation, IstGesendet can only be set in an initializer, and
/// Ausgewaehlt stays settable afterwards; record equality compares all of them, Ausgewaehlt
/// included.
/// </summary>
public sealed record EmailVorschau(
    uint NachrichtenId,
    string Absender,
    string Betreff,
    string Zeitpunkt,
    bool Ungelesen)
{
    public bool Ausgewaehlt { get; set; }

    public bool IstGesendet { get; init; }

    /// <summary>
    /// Row background: unread messages in the light blue of the active navigation, others white.
    /// </summary>
    public string Farbe => Ungelesen ? "#E2EEF9" : "#FFFFFF";
}

public sealed record EmailInhalt(
    string Absender,
    string Empfaenger,
    string Betreff,
    string Zeitpunkt,
    string Inhalt,
    bool IstHtml,
    string TextAlternative);

public sealed class Kontakt
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "";
    public string EmailAdresse { get; set; } = "";
    /// <summary>
    /// New contacts start in "Keine Gruppe", the same name GruppenSpeicher always restores and
    /// sorts first.
    /// </summary>
    public string Gruppe { get; set; } = "Keine Gruppe";
    public string Notiz { get; set; } = "";

    public string Anzeige
    {
        get
        {
            return string.IsNullOrWhiteSpace(Name)
                ? EmailAdresse
                : Name + "  <" + EmailAdresse + ">";
        }
    }
}
