/*
 * Loads and saves the address book as a JSON list of Kontakt objects, encrypted with DPAPI for the
 * current Windows user in its own file in the shared application folder. Laden returns an empty
 * list when the file is missing or cannot be decrypted or parsed, so reading never throws to the
 * caller.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalmeMex.Models;

namespace DalmeMex.Services;

public sealed class KontaktSpeicher
{
    /// <summary>
    /// Each store has its own entropy value, so a file protected by one store cannot be unprotected
    /// with another store's entropy.
    /// </summary>
    private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("OBRERO-Email-Tool|Adressbuch|v1");

    private readonly string dateiPfad;

    public KontaktSpeicher()
    {
        string ordner = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OBRERO Tools",
            "OBRERO Email Tool");

        Directory.CreateDirectory(ordner);

        dateiPfad = Path.Combine(ordner, "adressbuch.dat");
    }

    public List<Kontakt> Laden()
    {
        if (!File.Exists(dateiPfad))
        {
            return new List<Kontakt>();
        }

        try
        {
            byte[] verschluesselt = File.ReadAllBytes(dateiPfad);

            byte[] json = ProtectedData.Unprotect(
                verschluesselt,
                Entropie,
                DataProtectionScope.CurrentUser);

            // A JSON literal null deserializes to null, so the fallback keeps the result non-null.
            return JsonSerializer.Deserialize<List<Kontakt>>(json) ?? new List<Kontakt>();
        }
        catch
        {
            return new List<Kontakt>();
        }
    }

    public void Speichern(IEnumerable<Kontakt> kontakte)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(kontakte);

        byte[] verschluesselt = ProtectedData.Protect(
            json,
            Entropie,
            DataProtectionScope.CurrentUser);

        string temporaer = dateiPfad + ".tmp";

        // Temp file then move, so an interrupted write leaves the previous address book in place;
        // Speichern catches nothing, so IO or encryption errors reach the caller.
        File.WriteAllBytes(temporaer, verschluesselt);
        File.Move(temporaer, dateiPfad, overwrite: true);
    }
}
