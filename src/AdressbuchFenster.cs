/*
 * Loads all contacts, sorted by name and then address, into one observable collection that feeds
 * the list, the search filter and the duplicate check. Groups are merged from the group store and
 * from the contacts' own groups. Selecting exactly one entry copies it into the edit fields and
 * makes it the target of Save and Delete. Every save or removal writes the whole collection back.
 * In selection mode, Übernehmen gathers the selected addresses into AusgewaehlteAdressen, sets
 * DialogResult and so ends the dialog; the caller reads the addresses afterwards.
 */
using DalmeMex.Models;
using DalmeMex.Services;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace DalmeMex;

public partial class AdressbuchFenster : Window
{
    /// <summary>
    /// Set once by the constructor; it shows the Übernehmen button and lets a double-click accept
    /// the selection.
    /// </summary>
    private readonly bool auswahlModus;
    private readonly KontaktSpeicher speicher = new();
    private readonly GruppenSpeicher gruppenSpeicher = new();
    private readonly ObservableCollection<Kontakt> alleKontakte = new();
    private readonly ObservableCollection<string> gruppen = new();
    /// <summary>
    /// Null means the next save creates a new contact; otherwise the save overwrites this instance
    /// in place.
    /// </summary>
    private Kontakt? bearbeiteterKontakt;

    /// <summary>
    /// Stays empty unless Übernehmen finds at least one selected contact.
    /// </summary>
    public IReadOnlyList<string> AusgewaehlteAdressen { get; private set; } = Array.Empty<string>();

    public AdressbuchFenster(bool auswahlModus = true)
    {
        InitializeComponent();
        this.auswahlModus = auswahlModus;
        foreach (var kontakt in speicher.Laden().OrderBy(x => x.Name).ThenBy(x => x.EmailAdresse)) alleKontakte.Add(kontakt);
        // Group names are deduplicated without regard to case, and Distinct keeps the first
        // spelling, so a stored "Arbeit" wins over a contact's "arbeit". "Keine Gruppe" gets sort
        // key 0 and comes first; the rest follow alphabetically, e.g. ["Keine Gruppe", "Arbeit",
        // "Privat"].
        foreach (var gruppe in gruppenSpeicher.Laden().Concat(alleKontakte.Select(x => x.Gruppe)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x.Equals("Keine Gruppe", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(x => x)) gruppen.Add(gruppe);
        KontaktListe.ItemsSource = alleKontakte;
        GruppeCombo.ItemsSource = gruppen;
        // If no "Keine Gruppe" entry exists, nothing is selected, and a save then falls back to
        // that name anyway.
        GruppeCombo.SelectedItem = gruppen.FirstOrDefault(x => x.Equals("Keine Gruppe", StringComparison.OrdinalIgnoreCase));
        UebernehmenKnopf.Visibility = auswahlModus ? Visibility.Visible : Visibility.Collapsed;
        UntertitelText.Text = auswahlModus ? "Kontakte auswählen und direkt als Empfänger übernehmen." : "Kontakte sicher hinzufügen, bearbeiten und entfernen.";
        AktualisiereAnzahl();
    }

    private void SucheText_TextChanged(object sender, TextChangedEventArgs e)
    {
        var suche = SucheText.Text.Trim();
        // Case-insensitive substring match on name, address or group, e.g. "mül" finds "Müller".
        // The filter is a view over the full collection, so added and removed contacts show at
        // once, and blank input removes it.
        KontaktListe.Items.Filter = string.IsNullOrWhiteSpace(suche)
            ? null
            : o => o is Kontakt x && (x.Name.Contains(suche, StringComparison.OrdinalIgnoreCase) ||
                                      x.EmailAdresse.Contains(suche, StringComparison.OrdinalIgnoreCase) ||
                                      x.Gruppe.Contains(suche, StringComparison.OrdinalIgnoreCase));
        AktualisiereAnzahl();
    }

    private void KontaktListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A multi-selection leaves the form and bearbeiteterKontakt unchanged, so Save and Delete
        // still act on the last single contact loaded.
        if (KontaktListe.SelectedItems.Count != 1 || KontaktListe.SelectedItem is not Kontakt kontakt) return;
        bearbeiteterKontakt = kontakt;
        NameText.Text = kontakt.Name;
        EmailText.Text = kontakt.EmailAdresse;
        GruppeCombo.SelectedItem = gruppen.FirstOrDefault(x => x.Equals(kontakt.Gruppe, StringComparison.OrdinalIgnoreCase));
        NotizText.Text = kontakt.Notiz;
    }

    private void Neu_Click(object sender, RoutedEventArgs e)
    {
        bearbeiteterKontakt = null;
        // The SelectionChanged this raises returns early because nothing is selected, so it cannot
        // refill the fields about to be cleared.
        KontaktListe.UnselectAll();
        NameText.Clear(); EmailText.Clear(); GruppeCombo.SelectedItem = gruppen.FirstOrDefault(x => x.Equals("Keine Gruppe", StringComparison.OrdinalIgnoreCase)); NotizText.Clear(); NameText.Focus();
    }

    private void KontaktSpeichern_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var email = EmailText.Text.Trim();
            // The constructor throws on an empty or malformed address, and the catch below shows
            // its message.
            _ = new System.Net.Mail.MailAddress(email);
            // Excludes the contact being edited by Id, so re-saving it is allowed. A new contact
            // is compared with every entry.
            if (alleKontakte.Any(x => x.Id != bearbeiteterKontakt?.Id && x.EmailAdresse.Equals(email, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Diese E-Mail-Adresse ist bereits im Adressbuch vorhanden.");
            if (bearbeiteterKontakt is null)
            {
                bearbeiteterKontakt = new Kontakt(); alleKontakte.Add(bearbeiteterKontakt);
            }
            bearbeiteterKontakt.Name = NameText.Text.Trim();
            bearbeiteterKontakt.EmailAdresse = email;
            bearbeiteterKontakt.Gruppe = GruppeCombo.SelectedItem as string ?? "Keine Gruppe";
            bearbeiteterKontakt.Notiz = NotizText.Text.Trim();
            speicher.Speichern(alleKontakte);
            // Re-reads the shown entries so the edited values appear in the list.
            KontaktListe.Items.Refresh(); StatusText.Text = "✓ Kontakt Windows-verschlüsselt gespeichert."; AktualisiereAnzahl();
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private void KontaktLoeschen_Click(object sender, RoutedEventArgs e)
    {
        if (bearbeiteterKontakt is null) return;
        var antwort = MessageBox.Show($"Kontakt {bearbeiteterKontakt.Anzeige} wirklich entfernen?", "Kontakt entfernen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (antwort != MessageBoxResult.Yes) return;
        // The collection is saved before Neu_Click clears the form and selection.
        alleKontakte.Remove(bearbeiteterKontakt); bearbeiteterKontakt = null; speicher.Speichern(alleKontakte); Neu_Click(sender, e); StatusText.Text = "Kontakt entfernt."; AktualisiereAnzahl();
    }

    private void Uebernehmen_Click(object sender, RoutedEventArgs e)
    {
        // Case-insensitive Distinct keeps each address only once.
        AusgewaehlteAdressen = KontaktListe.SelectedItems.Cast<Kontakt>().Select(x => x.EmailAdresse).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (AusgewaehlteAdressen.Count == 0) { StatusText.Text = "Bitte mindestens einen Kontakt auswählen."; return; }
        DialogResult = true;
    }

    private void KontaktListe_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { if (auswahlModus && KontaktListe.SelectedItems.Count > 0) Uebernehmen_Click(sender, e); }

    private void Schliessen_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Counts the displayed items, so the number follows the active search filter.
    /// </summary>
    private void AktualisiereAnzahl() => AnzahlText.Text = $"{KontaktListe.Items.Count} Einträge";
}
