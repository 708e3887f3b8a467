/*
 * Stores the trash records, one PapierkorbEintrag per deleted message, in a DPAPI-encrypted file
 * for the current user. The whole list is read and written at once: Laden returns every entry, and
 * Speichern replaces the file with exactly the entries passed in, so removing an entry means
 * saving the list without it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalmeMex.Models;

namespace DalmeMex.Services;

public sealed class PapierkorbSpeicher
{
    /// <summary>
    /// Entropy differs from the other stores; Unprotect with any other value fails and Laden then
    /// returns an empty list.
    /// </summary>
    private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("OBRERO-Email-Tool|Papierkorb|v1");
    private readonly string dateiPfad;

    public PapierkorbSpeicher()
    {
        string ordner = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OBRERO Tools",
            "OBRERO Email Tool");

        Directory.CreateDirectory(ordner);
        dateiPfad = Path.Combine(ordner, "papierkorb.dat");
    }

    public List<PapierkorbEintrag> Laden()
    {
        if (!File.Exists(dateiPfad))
        {
            return new List<PapierkorbEintrag>();
        }

        try
        {
            byte[] verschluesselt = File.ReadAllBytes(dateiPfad);
            byte[] json = ProtectedData.Unprotect(verschluesselt, Entropie, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<List<PapierkorbEintrag>>(json) ?? new List<PapierkorbEintrag>();
        }
        catch
        {
            return new List<PapierkorbEintrag>();
        }
    }

    public void Speichern(IEnumerable<PapierkorbEintrag> eintraege)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(eintraege);
        byte[] verschluesselt = ProtectedData.Protect(json, Entropie, DataProtectionScope.CurrentUser);

        // Same write-then-move order as the other stores, keeping the previous file whole if
        // writing the temp file fails.
        string temporaer = dateiPfad + ".tmp";
        File.WriteAllBytes(temporaer, verschluesselt);
        File.Move(temporaer, dateiPfad, overwrite: true);
    }
}
