/*
 * Keeps program settings as JSON under the user's local application data folder: Laden normalizes
 * what it reads or falls back to defaults, and Speichern writes it back.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DalmeMex.Services;

public sealed class Programmeinstellungen
{
    public bool AutomatischAbrufen { get; set; }
    public int AbrufMinuten { get; set; } = 15;
    public bool BeimLoeschenVomServerEntfernen { get; set; }
    public bool ExterneBilderLaden { get; set; }
    public bool Benachrichtigungston { get; set; } = true;
    public string Sprache { get; set; } = "de";
}

public sealed class EinstellungenSpeicher
{
    private readonly string dateiPfad;
    public EinstellungenSpeicher()
    {
        var ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorviVel", "DalmeMex");
        Directory.CreateDirectory(ordner);
        dateiPfad = Path.Combine(ordner, "einstellungen.json");
    }

    public Programmeinstellungen Laden()
    {
        // Any read or parse error, including a null Sprache, returns defaults.
        try
        {
            if (!File.Exists(dateiPfad)) return new();
            var einstellungen = JsonSerializer.Deserialize<Programmeinstellungen>(File.ReadAllText(dateiPfad)) ?? new();
            // For example, a stored 90 becomes 60 and -5 becomes 0.
            einstellungen.AbrufMinuten = Math.Clamp(einstellungen.AbrufMinuten, 0, 60);
            // "EN" becomes "en", and any other value becomes "de".
            einstellungen.Sprache = einstellungen.Sprache.Equals("en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
            return einstellungen;
        }
        catch { return new(); }
    }

    public void Speichern(Programmeinstellungen wert)
    {
        // Writing a .tmp file and moving it over the target means a failed write leaves the old
        // file intact.
        var tmp = dateiPfad + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(wert));
        File.Move(tmp, dateiPfad, true);
    }
}
