/*
 * Describes one deleted message in the trash list: its account, message number, former unread
 * state, header fields and when it was deleted.
 */
namespace DalmeMex.Models;

public sealed class PapierkorbEintrag
{
    public Guid KontoId { get; set; }
    public uint NachrichtenId { get; set; }
    public bool WarUngelesen { get; set; }

    public string Absender { get; set; } = "";
    public string Betreff { get; set; } = "";
    public string Zeitpunkt { get; set; } = "";

    /// <summary>
    /// Local time of construction unless deserialization supplies a stored value;
    /// GeloeschtAmAnzeige shows it as day.month.year and 24-hour time.
    /// </summary>
    public DateTime GeloeschtAm { get; set; } = DateTime.Now;

    public string GeloeschtAmAnzeige
        => GeloeschtAm.ToString("dd.MM.yyyy HH:mm");

    /// <summary>
    /// Row background: light blue when the message was unread, as in the inbox, otherwise white.
    /// </summary>
    public string Farbe => WarUngelesen ? "#E2EEF9" : "#FFFFFF";
}
