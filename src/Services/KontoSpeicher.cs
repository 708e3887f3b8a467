/*
 * Persists mail account settings such as servers, ports, SSL flags and user name as indented JSON,
 * encrypted for the current Windows user. EmailKonto has no password property, so no password is
 * written here, and its JsonIgnore properties Ungelesen, Status and AnzeigeMitZaehler are skipped,
 * so they come back with their defaults after Laden.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalmeMex.Models;

namespace DalmeMex.Services;

public sealed class KontoSpeicher
{
    private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("OBRERO-Email-Tool|Konten|v1");

    /// <summary>
    /// The same options serve reading and writing; WriteIndented only shapes the plaintext before
    /// encryption and does not affect reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptionen = new()
    {
        WriteIndented = true
    };

    private readonly string dateiPfad;

    public KontoSpeicher()
    {
        string ordner = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OBRERO Tools",
            "OBRERO Email Tool");

        Directory.CreateDirectory(ordner);

        dateiPfad = Path.Combine(ordner, "konten.dat");
    }

    public List<EmailKonto> Laden()
    {
        if (!File.Exists(dateiPfad))
        {
            return new List<EmailKonto>();
        }

        try
        {
            byte[] verschluesselt = File.ReadAllBytes(dateiPfad);

            byte[] json = ProtectedData.Unprotect(
                verschluesselt,
                Entropie,
                DataProtectionScope.CurrentUser);

            return JsonSerializer.Deserialize<List<EmailKonto>>(json, JsonOptionen)
                   ?? new List<EmailKonto>();
        }
        catch
        {
            // An unreadable file returns an empty list, which looks to callers the same as having
            // no accounts; if the caller then saves, the old file is replaced.
            return new List<EmailKonto>();
        }
    }

    public void Speichern(IEnumerable<EmailKonto> konten)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(konten, JsonOptionen);

        byte[] verschluesselt = ProtectedData.Protect(
            json,
            Entropie,
            DataProtectionScope.CurrentUser);

        string temporaer = dateiPfad + ".tmp";

        File.WriteAllBytes(temporaer, verschluesselt);
        File.Move(temporaer, dateiPfad, overwrite: true);
    }
}
