/*
 * Keeps the list of contact group names in a per-user file protected with DPAPI, so only the same
 * Windows user can read it back. Laden decrypts and deserializes the list, adds back any of the
 * three built-in groups that are missing, and returns it sorted. Speichern runs the names through
 * the same Sortieren before encrypting and writing them, so saved and loaded lists follow one
 * ordering.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalmeMex.Services;

public sealed class GruppenSpeicher
{
    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect; if it changes, existing files fail to
    /// decrypt and Laden falls back to the built-in groups.
    /// </summary>
    private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("OBRERO-Email-Tool|Gruppen|v1");
    private readonly string dateiPfad;

    public GruppenSpeicher()
    {
        string ordner = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OBRERO Tools",
            "OBRERO Email Tool");

        Directory.CreateDirectory(ordner);
        dateiPfad = Path.Combine(ordner, "gruppen.dat");
    }

    public List<string> Laden()
    {
        var standard = new List<string>
        {
            "Keine Gruppe",
            "Allgemein",
            "Newsletter"
        };

        if (!File.Exists(dateiPfad))
        {
            return standard;
        }

        try
        {
            byte[] verschluesselt = File.ReadAllBytes(dateiPfad);
            byte[] json = ProtectedData.Unprotect(verschluesselt, Entropie, DataProtectionScope.CurrentUser);

            var gruppen = JsonSerializer.Deserialize<List<string>>(json)
                ?? new List<string>();

            foreach (string eintrag in standard)
            {
                // The check ignores case, so a stored "allgemein" stops a second "Allgemein" from
                // being added.
                if (!gruppen.Contains(eintrag, StringComparer.OrdinalIgnoreCase))
                {
                    gruppen.Add(eintrag);
                }
            }

            return Sortieren(gruppen);
        }
        catch
        {
            // Any failure here, such as a corrupt file, a file from another user or bad JSON,
            // yields only the built-in groups and raises no error.
            return standard;
        }
    }

    public void Speichern(IEnumerable<string> gruppen)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(Sortieren(gruppen));

        byte[] verschluesselt = ProtectedData.Protect(json, Entropie, DataProtectionScope.CurrentUser);

        // Writing to a .tmp file and then moving it over the target leaves the old file intact if
        // the write fails partway.
        string temporaer = dateiPfad + ".tmp";
        File.WriteAllBytes(temporaer, verschluesselt);
        File.Move(temporaer, dateiPfad, overwrite: true);
    }

    /// <summary>
    /// Drops blank names, trims the rest, removes case-insensitive duplicates keeping the first,
    /// puts "Keine Gruppe" first and orders the others by current culture ignoring case; ["
    /// Newsletter", "allgemein", "Keine Gruppe", ""] becomes ["Keine Gruppe", "allgemein",
    /// "Newsletter"].
    /// </summary>
    private static List<string> Sortieren(IEnumerable<string> gruppen)
    {
        return gruppen
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x.Equals("Keine Gruppe", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(x => x, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}
