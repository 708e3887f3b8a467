/*
 * Main window code-behind for the mail client. It keeps all session state in memory: inbox
 * previews, sent previews and the ids seen at the last fetch, each kept per account id, plus the
 * local trash entries of all accounts. It wires the WPF controls to the storage classes and to
 * EmailDienst. KontenAbrufenAsync fills nachrichtenProKonto, and the right-hand list, the inbox
 * page, the unread counters, the selection checkboxes and the delete and mark-read actions all
 * read and change those same lists. Every change ends in AktualisiereNachrichtenStatus or
 * ZeigeNachrichten, which redraw the views. Pages are switched only by toggling Visibility. The
 * beschaeftigt flag keeps network operations from overlapping, and the language switch rewrites
 * visible strings through a fixed German-to-English table.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Net.Mail;
using DalmeMex.Models;
using DalmeMex.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace DalmeMex;

public partial class MainWindow : Window
{
    /// <summary>
    /// The stores below load and save accounts, contacts, groups, settings and trash entries. This
    /// window calls Speichern right after each change it makes, so the files on disk always match
    /// the in-memory collections after a handler finishes.
    /// </summary>
    private readonly KontoSpeicher kontoSpeicher = new();
    private readonly KontaktSpeicher kontaktSpeicher = new();
    private readonly GruppenSpeicher gruppenSpeicher = new();
    private readonly EinstellungenSpeicher einstellungenSpeicher = new();
    private readonly PapierkorbSpeicher papierkorbSpeicher = new();
    private readonly EmailDienst emailDienst = new();
    /// <summary>
    /// Each tick runs a full fetch of all accounts. Only AktualisiereAbrufTimer starts it, and
    /// AutomatikMinuten_TextChanged also stops it while the minute field holds an invalid value. A
    /// tick that arrives during another operation does nothing, because KontenAbrufenAsync returns
    /// early while beschaeftigt is set.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer abrufTimer = new();
    /// <summary>
    /// Serves as ItemsSource for both the sidebar account list and the sender combo box, so adding
    /// or removing accounts updates both. A change to a property of an existing account, such as
    /// Status or Ungelesen, only shows after KontenListe.Items.Refresh.
    /// </summary>
    private readonly ObservableCollection<EmailKonto> konten = [];
    /// <summary>
    /// Holds full file paths. Duplicates are skipped when added, and the same collection is passed
    /// unchanged to EmailDienst.SendenAsync and written into saved drafts.
    /// </summary>
    private readonly ObservableCollection<string> anhaenge = [];
    /// <summary>
    /// Displayed group names. The list is rebuilt from the stored groups plus every group name used
    /// by a contact, so a name disappears only after no contact refers to it.
    /// </summary>
    private readonly ObservableCollection<string> gruppen = [];
    private readonly ObservableCollection<Kontakt> newsletterKontakte = [];
    /// <summary>
    /// Inbox previews per account id, with messages in the local trash already removed. The
    /// ListBoxes show these same list objects, so code changes them in place and then calls
    /// Items.Refresh. A missing key means the account has not been fetched successfully in this
    /// session, and Posteingang_Click uses that to decide whether to fetch.
    /// </summary>
    private readonly Dictionary<Guid, List<EmailVorschau>> nachrichtenProKonto = [];
    /// <summary>
    /// Cached sent-folder previews per account. The entry is removed after each successful send, so
    /// the next visit to Sent reloads from the server and includes the new message.
    /// </summary>
    private readonly Dictionary<Guid, List<EmailVorschau>> gesendeteNachrichtenProKonto = [];
    /// <summary>
    /// Message ids returned by the previous fetch of each account, counted before the trash filter.
    /// A notification sound plays only when a fetch returns an id that is missing from this set, so
    /// the first fetch of an account in a session never plays a sound.
    /// </summary>
    private readonly Dictionary<Guid, HashSet<uint>> bekannteNachrichten = [];
    /// <summary>
    /// Trash entries of all accounts in one list. Every view filters it by KontoId, and removing an
    /// account drops that account's entries.
    /// </summary>
    private readonly List<PapierkorbEintrag> papierkorb = [];
    private readonly System.Windows.Media.MediaPlayer benachrichtigungsPlayer = new();
    /// <summary>
    /// The account that inbox, sent, trash, mark-read and delete actions apply to. It is kept in
    /// step with the sender combo box in both directions and is null only when no account exists.
    /// </summary>
    private EmailKonto? ausgewaehltesKonto;
  private int erfolgreichGesendet, fehlgeschlagen;
  /// <summary>
  /// Set only through SetzeBeschaeftigt. Fetching, opening, marking and deleting return immediately
  /// while it is true, so a second click or a timer tick is dropped rather than queued.
  /// </summary>
  private bool beschaeftigt;
  /// <summary>
  /// Makes sure the WebView2 settings and event handlers are attached only once. Without it, every
  /// opened HTML message would add another set of request and navigation handlers.
  /// </summary>
  private bool htmlAnsichtInitialisiert;
  /// <summary>
  /// Number of accounts that connected during the last fetch. The dashboard and the status panel
  /// read it.
  /// </summary>
  private int verbundeneKonten;
  /// <summary>
  /// The fully loaded message shown in the reading view. Reply uses it, and it is shown again when
  /// the external-image setting changes. It is cleared when another message starts loading and when
  /// that message is deleted.
  /// </summary>
  private EmailInhalt? geoeffneteNachricht;
  /// <summary>
  /// The list entry behind the open message, used by the reading view's mark-read and delete
  /// buttons and compared by NachrichtenId when messages are deleted from the lists. It is cleared
  /// with geoeffneteNachricht, and also when another account is selected.
  /// </summary>
  private EmailVorschau? geoeffneteVorschau;
  /// <summary>
  /// String key of the current page, compared in several handlers. seiteVorLeseansicht stores this
  /// value when a message is opened, so the back buttons can return to Inbox, Sent or the editor.
  /// </summary>
  private string aktiveSeite = "NeueEmail";
  private string seiteVorLeseansicht = "NeueEmail";
  /// <summary>
  /// Extra entropy passed to ProtectedData.Protect for drafts. A saved draft can only be decrypted
  /// by the same Windows user with exactly these bytes, so changing them makes existing draft files
  /// unreadable.
  /// </summary>
  private static readonly byte[] EntwurfEntropie = Encoding.UTF8.GetBytes("IK-Email-Tool|Entwurf|v1");
  /// <summary>
  /// htmlModus is true while the raw HTML text box replaces the rich text editor. htmlBearbeitet
  /// becomes true once that text is edited, and only then does switching back to Design overwrite
  /// the rich text with the converted HTML.
  /// </summary>
  private bool htmlModus, htmlBearbeitet;
  private Programmeinstellungen einstellungen = new();
    /// <summary>
    /// Maps German UI text to English with ordinal comparison, so every key must match the XAML or
    /// code text exactly, including spaces and symbols. UebersetzeText also searches the values,
    /// which is how English text is turned back into German.
    /// </summary>
    private static readonly Dictionary<string, string> Uebersetzungen = new(StringComparer.Ordinal)
    {
        ["HAUPTMENÜ"] = "MAIN MENU",
        ["Dashboard"] = "Dashboard",
        ["✎   Neue E-Mail"] = "✎   New email",
        ["▤   Posteingang"] = "▤   Inbox",
        ["➤   Gesendet"] = "➤   Sent",
        ["♲   Papierkorb"] = "♲   Trash",
        ["♙   Kontakte"] = "♙   Contacts",
        ["▥   Gruppen"] = "▥   Groups",
        ["✉   Newsletter"] = "✉   Newsletter",
        ["▧   Vorlagen"] = "▧   Templates",
        ["◷   Verlauf"] = "◷   Activity",
        ["E-MAIL-KONTEN"] = "EMAIL ACCOUNTS",
        ["Sicherheit aktiv"] = "Security active",
        ["Keine Klartext-Kennwörter"] = "No plain-text passwords",
        ["Übersicht über deine eingerichteten Konten und den aktuellen Nachrichtenstatus."] = "Overview of your configured accounts and current message status.",
        ["E-Mail-Konten"] = "Email accounts",
        ["Ungelesen"] = "Unread",
        ["Verbunden"] = "Connected",
        ["Automatischer Nachrichtenabruf"] = "Automatic email retrieval",
        ["Lege fest, wie oft neue E-Mails geprüft werden."] = "Choose how often new emails are checked.",
        ["Automatisch alle"] = "Automatically every",
        ["Minuten"] = "minutes",
        ["An"] = "On",
        ["Ton bei neuen E-Mails"] = "Sound for new emails",
        ["Sprache"] = "Language",
        ["Programmsprache und Benachrichtigungston auswählen."] = "Select application language and notification sound.",
        ["?  Anleitung"] = "?  Guide",
        ["Kontoverwaltung"] = "Account management",
        ["Das aktuell ausgewählte E-Mail-Konto bearbeiten oder sicher entfernen."] = "Edit or securely remove the currently selected email account.",
        ["⚙  Konto bearbeiten"] = "⚙  Edit account",
        ["×  Konto sicher entfernen"] = "×  Securely remove account",
        ["1.  Empfänger"] = "1.  Recipients",
        ["Mehrere Adressen mit Komma oder Semikolon trennen"] = "Separate multiple addresses with commas or semicolons",
        ["2.  Absender"] = "2.  Sender",
        ["Absenderkonto"] = "Sender account",
        ["3.  Nachricht"] = "3.  Message",
        ["Betreff"] = "Subject",
        ["Design"] = "Design",
        ["HTML"] = "HTML",
        ["Anhänge"] = "Attachments",
        ["＋ Datei hinzufügen"] = "＋ Add file",
        ["4.  Optionen"] = "4.  Options",
        ["TLS-Verbindung erzwingen"] = "Enforce TLS connection",
        ["Empfänger vor Versand prüfen"] = "Check recipients before sending",
        ["Keine externen Tracking-Pixel"] = "No external tracking pixels",
        ["▣  Entwurf sicher speichern"] = "▣  Save draft securely",
        ["◉  Vorschau"] = "◉  Preview",
        ["➤  Testmail an mich"] = "➤  Send test email to me",
        ["➤  Jetzt sicher senden"] = "➤  Send securely now",
        ["Kontostatus"] = "Account status",
        ["Ungelesene Nachrichten"] = "Unread messages",
        ["Jetzt abrufen"] = "Check now",
        ["Konten"] = "Accounts",
        ["Meine Nachrichten"] = "My messages",
        ["Alle Nachrichten des ausgewählten Kontos"] = "All messages in the selected account",
        ["Aktivitätsprotokoll"] = "Activity log",
        ["Willkommen,"] = "Welcome,",
        ["Administrator"] = "Administrator",
        ["Anleitung"] = "Guide",
        ["Info"] = "Info",
        ["Verlauf"] = "Activity",
        ["Lokales Aktivitätsprotokoll dieser Programmsitzung."] = "Local activity log for this application session.",
        ["Zurück"] = "Back",
        ["↩ Antworten"] = "↩ Reply",
        ["🗑 Löschen"] = "🗑 Delete",
        ["Schließen"] = "Close",
        ["Alle auswählen"] = "Select all",
        ["✓ Auswahl gelesen"] = "✓ Mark selection read",
        ["🗑 Auswahl löschen"] = "🗑 Delete selection",
        ["✓ Alle als gelesen"] = "✓ Mark all read",
        ["✓ Gelesen"] = "✓ Read",
        ["✓ Als gelesen"] = "✓ Mark as read",
        ["Gesendet"] = "Sent",
        ["Gesendete Nachrichten"] = "Sent messages",
        ["↻ Aktualisieren"] = "↻ Refresh",
        ["Gesendete E-Mail öffnen"] = "Open sent email",
        ["← Zurück zu Gesendet"] = "← Back to Sent",
        ["Papierkorb"] = "Trash",
        ["↶ Wiederherstellen"] = "↶ Restore",
        ["↶ Alle wiederherstellen"] = "↶ Restore all",
        ["Gelöscht am"] = "Deleted on",
        ["Löschverhalten"] = "Deletion behavior",
        ["Auch vom Server löschen"] = "Also delete from server",
        ["Standardmäßig bleiben gelöschte E-Mails beim Anbieter gespeichert und werden nur in den lokalen Papierkorb verschoben."] = "By default, deleted emails remain stored by the provider and are only moved to the local trash.",
        ["Bei aktivierter Server-Löschung werden Nachrichten dauerhaft beim Anbieter entfernt und können nicht wiederhergestellt werden."] = "When server deletion is enabled, messages are permanently removed from the provider and cannot be restored.",
        ["Bilder in empfangenen E-Mails"] = "Images in received emails",
        ["Externe Bilder laden"] = "Load external images",
        ["Aus schützt deine Privatsphäre und blockiert externe Bilder sowie Tracking-Pixel. An lädt Bilder aus dem Internet, damit HTML-E-Mails vollständig dargestellt werden."] = "Off protects your privacy and blocks external images and tracking pixels. On loads images from the internet so HTML emails are displayed completely.",
        ["Skripte, Formulare, Pop-ups und automatische Weiterleitungen bleiben immer blockiert."] = "Scripts, forms, pop-ups and automatic redirects always remain blocked.",
        ["Nachricht auswählen"] = "Select message",
        ["Ausgewählte Nachrichten löschen"] = "Delete selected messages",
        ["Sicherheit, Einrichtung und Bedienung des IK E-Mail Tools auf einen Blick."] = "Security, setup and operation of the DalmeMex at a glance.",
        ["Hoher Schutz für deine lokalen Kontodaten"] = "Strong protection for your local account data",
        ["Das IK E-Mail Tool schützt Zugangsdaten mit Windows-Sicherheitsfunktionen, erzwingt verschlüsselte Verbindungen und blockiert externe Inhalte in geöffneten Nachrichten."] = "DalmeMex protects credentials with Windows security features, enforces encrypted connections and blocks external content in opened messages.",
        ["🔐 Kennwörter"] = "🔐 Passwords",
        ["Passwörter liegen nicht in den Programmdateien. Sie werden benutzergebunden im Windows-Anmeldedatenspeicher gesichert."] = "Passwords are not stored in the application files. They are protected for the current user in Windows Credential Manager.",
        ["🛡 Verschlüsselte Verbindung"] = "🛡 Encrypted connection",
        ["IMAP und SMTP verwenden TLS. Zertifikatsfehler werden nicht übergangen, damit manipulierte Verbindungen abgewiesen werden."] = "IMAP and SMTP use TLS. Certificate errors are never ignored, so manipulated connections are rejected.",
        ["🚫 Schutz vor Tracking"] = "🚫 Tracking protection",
        ["Externe Bilder, Tracking-Pixel, Skripte, Pop-ups und automatische Internetaufrufe aus E-Mails werden in der Leseansicht blockiert."] = "External images, tracking pixels, scripts, pop-ups and automatic internet requests from emails are blocked in the reading view.",
        ["💻 Lokale Speicherung"] = "💻 Local storage",
        ["Konten, Kontakte, Gruppen und Entwürfe bleiben auf diesem Windows-PC. Sensible Inhalte werden an den angemeldeten Benutzer gebunden."] = "Accounts, contacts, groups and drafts remain on this Windows PC. Sensitive content is bound to the signed-in user.",
        ["Kurzanleitung"] = "Quick guide",
        ["1. E-Mail-Konto einrichten"] = "1. Set up an email account",
        ["Links bei E-MAIL-KONTEN auf ＋ klicken. IMAP- und SMTP-Daten deines Anbieters eintragen, Verbindung prüfen und speichern."] = "Click ＋ next to EMAIL ACCOUNTS on the left. Enter your provider's IMAP and SMTP details, test the connection and save.",
        ["2. Nachrichten abrufen und lesen"] = "2. Retrieve and read messages",
        ["Auf ‚Abrufen‘ oder ‚Posteingang‘ klicken. Ungelesene Nachrichten sind blau hervorgehoben. Beim Öffnen werden sie als gelesen markiert."] = "Click ‘Check now’ or ‘Inbox’. Unread messages are highlighted in blue. They are marked as read when opened.",
        ["3. Automatischen Abruf einstellen"] = "3. Configure automatic retrieval",
        ["Im Dashboard die gewünschten Minuten zwischen 01 und 60 eintragen und ‚An‘ aktivieren. Mit 00 oder ausgeschaltetem Schalter erfolgt kein automatischer Abruf."] = "In the dashboard, enter the desired interval from 01 to 60 minutes and enable ‘On’. With 00 or the switch turned off, automatic retrieval is disabled.",
        ["4. E-Mail schreiben"] = "4. Write an email",
        ["Unter ‚Neue E-Mail‘ Empfänger, Absender, Betreff und Nachricht eintragen. Kontakte können über die kleinen Adressbuch-Schaltflächen ausgewählt werden."] = "Under ‘New email’, enter recipients, sender, subject and message. Contacts can be selected using the small address book buttons.",
        ["5. Kontakte, Gruppen und Newsletter"] = "5. Contacts, groups and newsletters",
        ["Empfänger im Adressbuch verwalten, Gruppen zuordnen und Newsletter-Kontakte in der Gruppe ‚Newsletter‘ sammeln. Beim Newsletter werden alle Adressen geschützt in BCC übernommen."] = "Manage recipients in the address book, assign groups and collect newsletter contacts in the ‘Newsletter’ group. Newsletter addresses are protected by placing them in BCC.",
        ["6. Gesendete Nachrichten ansehen"] = "6. View sent messages",
        ["Unter ‚Gesendet‘ werden die verschickten Nachrichten des ausgewählten Kontos aus dem IMAP-Ordner geladen. Mit dem Tool versendete E-Mails werden dort nach Möglichkeit automatisch gespeichert."] = "Under ‘Sent’, messages sent from the selected account are loaded from the IMAP folder. Emails sent with the tool are stored there automatically whenever the provider supports it.",
        ["7. Papierkorb und Server-Löschung"] = "7. Trash and server deletion",
        ["Standardmäßig wird eine gelöschte E-Mail nur im Tool in den verschlüsselten lokalen Papierkorb verschoben und bleibt beim Anbieter gespeichert. Dort kann sie wiederhergestellt werden. Nur wenn im Dashboard ‚Auch vom Server löschen‘ aktiviert ist, wird sie dauerhaft beim Anbieter entfernt und kann nicht wiederhergestellt werden."] = "By default, a deleted email is moved only to the encrypted local trash in the tool and remains stored by the provider. It can be restored there. Only when ‘Also delete from server’ is enabled in the dashboard is it permanently removed from the provider and cannot be restored.",
        ["8. Externe Bilder anzeigen"] = "8. Display external images",
        ["Im Dashboard kann ‚Externe Bilder laden‘ ein- oder ausgeschaltet werden. Standardmäßig ist die Funktion zum Schutz vor Tracking deaktiviert. Skripte und andere aktive Inhalte bleiben unabhängig davon blockiert."] = "In the dashboard, ‘Load external images’ can be switched on or off. It is disabled by default to protect against tracking. Scripts and other active content remain blocked regardless of this setting.",
        ["Hinweis: Kein Programm kann vollständige Sicherheit garantieren. Halte Windows aktuell, nutze starke App-Passwörter und öffne unbekannte Anhänge nur nach Prüfung."] = "Note: No application can guarantee complete security. Keep Windows updated, use strong app passwords and only open unknown attachments after checking them."
    };

    /// <summary>
    /// Loads all persisted state, binds the collections to the controls and selects the first
    /// account. The first fetch is left to the Loaded event so the window is already visible while
    /// the network calls run.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Settings are loaded before the controls are filled in. The change handlers that these
        // assignments may fire then compare against values that already match, so no confirmation
        // dialog for server deletion or external images appears at startup.
        einstellungen = einstellungenSpeicher.Laden();
        AutomatikMinutenText.Text = einstellungen.AbrufMinuten.ToString("00");
        AutomatikAktivCheck.IsChecked = einstellungen.AutomatischAbrufen;
        BenachrichtigungstonCheck.IsChecked = einstellungen.Benachrichtigungston;
        ServerLoeschenCheck.IsChecked = einstellungen.BeimLoeschenVomServerEntfernen;
        ExterneBilderCheck.IsChecked = einstellungen.ExterneBilderLaden;
        // The async lambda is fire-and-forget. Errors per account are handled inside
        // KontenAbrufenAsync, and its finally block always clears the busy state.
        abrufTimer.Tick += async (_, _) => await KontenAbrufenAsync();
        // Called after the Tick handler is attached, so a timer started from the loaded settings
        // always has work to do.
        AktualisiereAbrufTimer();
        KontenListe.ItemsSource = konten;
        VonCombo.ItemsSource = konten;
        AnhangListe.ItemsSource = anhaenge;
        GruppenListe.ItemsSource = gruppen;
        NewsletterKontaktListe.ItemsSource = newsletterKontakte;
        foreach (var gespeichertesKonto in kontoSpeicher.Laden())
            konten.Add(gespeichertesKonto);
        papierkorb.AddRange(papierkorbSpeicher.Laden());
        // Rebuilds and saves the group list and fills the newsletter contacts before any page
        // needs them.
        AktualisiereKontaktUndGruppendaten();
        if (konten.Count > 0)
        {
            ausgewaehltesKonto = konten[0];
            // Setting SelectedItem fires VonCombo_SelectionChanged, which calls ZeigeNachrichten.
            // Since nothing has been fetched yet, that shows the empty-list text.
            VonCombo.SelectedItem = ausgewaehltesKonto;
        }
        AktualisiereKennzahlen();
        // Applies the saved language to the UI. SetzeAktiveNavigation queues the same translation
        // again at Background priority after later page changes.
        AktualisiereSprache();
        Protokoll("Sicherer lokaler Kontospeicher wurde geladen.");
        if (konten.Count == 0) Protokoll("Noch kein Konto eingerichtet – links auf ＋ klicken.");
        // Fetches only when accounts exist, because KontenAbrufenAsync would return immediately
        // anyway.
        Loaded += async (_, _) => { if (konten.Count > 0) await KontenAbrufenAsync(); };
    }

  /// <summary>
  /// Recomputes the three dashboard figures each time the page opens. The connected count comes
  /// from the last fetch and is not refreshed here.
  /// </summary>
  private void Dashboard_Click(object sender, RoutedEventArgs e)
  {
    aktiveSeite = "Dashboard";
    SetzeAktiveNavigation(DashboardNav);
    ZeigeMenueGrundansicht("Dashboard", "Übersicht über deine eingerichteten Konten und den aktuellen Nachrichtenstatus.");
    DashboardKontenText.Text = konten.Count.ToString();
    DashboardUngelesenText.Text = konten.Sum(x => x.Ungelesen).ToString();
    DashboardVerbundenText.Text = verbundeneKonten.ToString();
    DashboardKarten.Visibility = Visibility.Visible;
  }
  /// <summary>
  /// Only switches to the editor. Recipients, subject, body and attachments stay as they were.
  /// </summary>
  private void NeueEmail_Click(object sender, RoutedEventArgs e)
  {
    aktiveSeite = "NeueEmail";
    SetzeAktiveNavigation(NeueMailNav);
    ZeigeEditor();
    EditorBereich.ScrollToTop();
  }
  /// <summary>
  /// Fetches automatically only when the selected account has no cached inbox yet. That fetch
  /// covers every account, not just the selected one. Other methods also call this async void
  /// handler directly to return to the inbox, without waiting for it.
  /// </summary>
  private async void Posteingang_Click(object sender, RoutedEventArgs e)
  {
    aktiveSeite = "Posteingang";
    SetzeAktiveNavigation(PosteingangNav);
        if (ausgewaehltesKonto != null && !nachrichtenProKonto.ContainsKey(ausgewaehltesKonto.Id))
            await KontenAbrufenAsync();

        // Evaluated after the possible fetch. The count is 0 when no account exists or when the
        // account's fetch failed, because failed accounts never get a cache entry.
        var anzahl = ausgewaehltesKonto != null && nachrichtenProKonto.TryGetValue(ausgewaehltesKonto.Id, out var nachrichten) ? nachrichten.Count : 0;
        ZeigeMenueGrundansicht("Meine Nachrichten", ausgewaehltesKonto == null ? "Bitte zuerst ein E-Mail-Konto einrichten." : $"{anzahl} Nachrichten aus {ausgewaehltesKonto.EmailAdresse} – zum Öffnen anklicken.");
        // The list panel is shown only for a non-empty inbox. An empty or missing cache falls
        // through to the hint text below.
        if (ausgewaehltesKonto != null && nachrichtenProKonto.TryGetValue(ausgewaehltesKonto.Id, out var anzuzeigen) && anzuzeigen.Count > 0)
        {
            // The ItemsSource is the cached list itself, so later in-place edits show after
            // Items.Refresh without rebinding.
            MenueNachrichtenListe.ItemsSource = anzuzeigen;
            PosteingangBereich.Visibility = Visibility.Visible;
            AktualisiereAuswahlAnzeige();
            return;
        }
        MenueHinweisText.Text = "In diesem Posteingang wurden keine Nachrichten gefunden.";
        MenueHinweis.Visibility = Visibility.Visible;
  }

  /// <summary>
  /// Sets the page title first, then loads the sent folder. The cached list is used unless it was
  /// dropped after a send.
  /// </summary>
  private async void Gesendet_Click(object sender, RoutedEventArgs e)
  {
    aktiveSeite = "Gesendet";
    SetzeAktiveNavigation(GesendetNav);
    ZeigeMenueGrundansicht("Gesendet", ausgewaehltesKonto == null ? "Bitte zuerst ein E-Mail-Konto einrichten." : $"Verschickte Nachrichten aus {ausgewaehltesKonto.EmailAdresse}.");
    await ZeigeGesendeteNachrichtenAsync(false);
  }
  /// <summary>
  /// Forces a reload from the server even when a cached list exists.
  /// </summary>
  private async void GesendetAktualisieren_Click(object sender, RoutedEventArgs e) => await ZeigeGesendeteNachrichtenAsync(true);
  /// <summary>
  /// Shows the selected account's sent folder, loading it when neuLaden is true or no cache exists.
  /// The account is copied to a local variable, so a selection change during the await cannot
  /// switch the cache key.
  /// </summary>
  private async Task ZeigeGesendeteNachrichtenAsync(bool neuLaden)
  {
    if (ausgewaehltesKonto == null)
    {
      MenueHinweisText.Text = "Bitte zuerst ein E-Mail-Konto einrichten.";
      MenueHinweis.Visibility = Visibility.Visible;
      return;
    }
    var konto = ausgewaehltesKonto;
    // While another operation runs, a cached list is still shown but nothing is loaded, and the
    // busy state is left to that operation.
    var warBeschaeftigt = beschaeftigt;
    // The password comes from the Windows credential store by account id. Without one, nothing is
    // fetched and a hint is shown.
    var passwort = WindowsAnmeldedaten.Laden(konto.Id);
    if (string.IsNullOrEmpty(passwort))
    {
      MenueHinweisText.Text = "Für dieses Konto wurde kein Kennwort gefunden.";
      MenueHinweis.Visibility = Visibility.Visible;
      return;
    }
    try
    {
      // After this block gesendeteNachrichten is always assigned: either TryGetValue found the
      // cache, or the loaded list was just stored under the account id.
      if (neuLaden || !gesendeteNachrichtenProKonto.TryGetValue(konto.Id, out var gesendeteNachrichten))
      {
        if (warBeschaeftigt) return;
        SetzeBeschaeftigt(true, "Gesendete Nachrichten werden geladen …");
        gesendeteNachrichtenProKonto[konto.Id] = gesendeteNachrichten = await emailDienst.GesendeteNachrichtenPruefenAsync(konto, passwort);
      }
      GesendetListe.ItemsSource = gesendeteNachrichten;
      // Builds the count text directly in the current language, in the same pattern that
      // UebersetzeText recognises when the language changes later.
      GesendetAnzahlText.Text = einstellungen.Sprache == "en" ? $"{gesendeteNachrichten.Count} sent messages" : $"{gesendeteNachrichten.Count} gesendete Nachrichten";
      GesendetBereich.Visibility = Visibility.Visible;
      // The empty list panel and the hint are both visible in this case.
      if (gesendeteNachrichten.Count == 0)
      {
        MenueHinweisText.Text = "Im Ordner ‚Gesendet‘ wurden keine Nachrichten gefunden.";
        MenueHinweis.Visibility = Visibility.Visible;
      }
      Protokoll($"{gesendeteNachrichten.Count} gesendete Nachricht(en) für {konto.EmailAdresse} geladen.");
    }
    catch (Exception ex)
    {
      // On failure the list is hidden and any earlier cache entry stays unchanged, so the next
      // visit without neuLaden shows the old list again.
      GesendetBereich.Visibility = Visibility.Collapsed;
      MenueHinweisText.Text = "Der Ordner ‚Gesendet‘ konnte nicht geladen werden.\n\n" + ex.Message;
      MenueHinweis.Visibility = Visibility.Visible;
      Protokoll("Gesendete Nachrichten konnten nicht geladen werden: " + KurzeMeldung(ex.Message));
    }
    finally { if (!warBeschaeftigt) SetzeBeschaeftigt(false, "Bereit"); }
  }

  /// <summary>
  /// Shows only the selected account's trash entries. The subtitle states that the originals stay
  /// with the provider.
  /// </summary>
  private void Papierkorb_Click(object sender, RoutedEventArgs e)
  {
      aktiveSeite = "Papierkorb";
      SetzeAktiveNavigation(PapierkorbNav);
      ZeigeMenueGrundansicht("Papierkorb", ausgewaehltesKonto == null ? "Bitte zuerst ein E-Mail-Konto einrichten." : $"Lokal ausgeblendete Nachrichten aus {ausgewaehltesKonto.EmailAdresse}. Die Originale bleiben beim Anbieter gespeichert.");
      ZeigePapierkorb();
  }

  /// <summary>
  /// Builds a snapshot list of the selected account's entries, latest deletion first. The
  /// collection expression gives an empty list when no account exists. Because it is a copy, every
  /// change to papierkorb must be followed by another call to this method.
  /// </summary>
  private void ZeigePapierkorb()
  {
      var daten = ausgewaehltesKonto == null ? [] : papierkorb.Where(x => x.KontoId == ausgewaehltesKonto.Id).OrderByDescending(x => x.GeloeschtAm).ToList();
      PapierkorbListe.ItemsSource = daten;
      // The count text follows the pattern UebersetzeText translates; AktualisiereSprache also
      // calls this method so the text is rebuilt.
      PapierkorbAnzahlText.Text = einstellungen.Sprache == "en" ? $"{daten.Count} messages in local trash" : $"{daten.Count} Nachrichten im lokalen Papierkorb";
      PapierkorbBereich.Visibility = Visibility.Visible;
      if (daten.Count == 0)
      {
          MenueHinweisText.Text = "Der lokale Papierkorb dieses Kontos ist leer.";
          MenueHinweis.Visibility = Visibility.Visible;
      }
  }

  /// <summary>
  /// The Wiederherstellen button's Tag is bound to the whole trash entry through {Binding}.
  /// </summary>
  private void PapierkorbWiederherstellen_Click(object sender, RoutedEventArgs e)
  {
      if (sender is not Button { Tag: PapierkorbEintrag eintrag }) return;
      StellePapierkorbEintraegeWiederHer([eintrag]);
  }

  /// <summary>
  /// Restores every trash entry of the selected account, not only the visible ones, although both
  /// sets are the same.
  /// </summary>
  private void PapierkorbAlleWiederherstellen_Click(object sender, RoutedEventArgs e)
  {
      if (ausgewaehltesKonto == null) return;
      var eintraege = papierkorb.Where(x => x.KontoId == ausgewaehltesKonto.Id).ToList();
      if (eintraege.Count == 0) return;
      StellePapierkorbEintraegeWiederHer(eintraege);
  }

  /// <summary>
  /// Moves entries back into the selected account's inbox cache. An account that was never fetched
  /// gets no cache entry, so the inbox still fetches it. Nothing is sent to the server, since the
  /// original never left it, and the next fetch keeps the message because it is no longer filtered
  /// by the trash.
  /// </summary>
  private void StellePapierkorbEintraegeWiederHer(List<PapierkorbEintrag> eintraege)
  {
      if (ausgewaehltesKonto == null || eintraege.Count == 0) return;
      var konto = ausgewaehltesKonto;
      if (!nachrichtenProKonto.TryGetValue(konto.Id, out var nachrichten)) nachrichten = [];

      foreach (var eintrag in eintraege)
      {
          // Removing the entry here is what stops the next fetch from filtering this message out.
          papierkorb.Remove(eintrag);
          // Skips messages that are already in the cache, for example after a restore, so ids
          // never appear twice in the list.
          if (nachrichten.All(x => x.NachrichtenId != eintrag.NachrichtenId))
              nachrichten.Add(new EmailVorschau(eintrag.NachrichtenId, eintrag.Absender, eintrag.Betreff, eintrag.Zeitpunkt, eintrag.WarUngelesen));
      }
      // Sorts by comparing the Zeitpunkt strings in reverse, in current-culture text order,
      // because restored messages are appended at the end.
      nachrichten.Sort((a, b) => string.Compare(b.Zeitpunkt, a.Zeitpunkt, StringComparison.CurrentCulture));
      // Saves once after the whole batch instead of once per entry.
      papierkorbSpeicher.Speichern(papierkorb);
      AktualisiereNachrichtenStatus(konto);
      ZeigePapierkorb();
      Protokoll($"{eintraege.Count} Nachricht(en) aus dem lokalen Papierkorb wiederhergestellt.");
  }

  /// <summary>
  /// Adds a trash entry for each message and stores only the preview fields. A restore rebuilds an
  /// EmailVorschau from exactly these values. A message already in this account's trash is skipped,
  /// so deleting it again creates no duplicate. The caller removes the messages from the inbox
  /// cache.
  /// </summary>
  private void VerschiebeInLokalenPapierkorb(EmailKonto konto, IEnumerable<EmailVorschau> nachrichten)
  {
      foreach (var nachricht in nachrichten)
      {
          // The duplicate check uses both the account id and the message id, because message ids
          // are only unique within one account.
          if (papierkorb.Any(x => x.KontoId == konto.Id && x.NachrichtenId == nachricht.NachrichtenId)) continue;
          papierkorb.Add(new PapierkorbEintrag
          {
              KontoId = konto.Id,
              NachrichtenId = nachricht.NachrichtenId,
              Absender = nachricht.Absender,
              Betreff = nachricht.Betreff,
              Zeitpunkt = nachricht.Zeitpunkt,
              WarUngelesen = nachricht.Ungelesen,
              GeloeschtAm = DateTime.Now
          });
      }
      papierkorbSpeicher.Speichern(papierkorb);
  }

  /// <summary>
  /// Reloads groups and contacts first, so groups added in the address book appear. It then selects
  /// the first list entry, which puts that name into the text box.
  /// </summary>
  private void Gruppen_Click(object sender, RoutedEventArgs e)
  {
    aktiveSeite = "Gruppen";
    SetzeAktiveNavigation(GruppenNav);
    AktualisiereKontaktUndGruppendaten();
    ZeigeMenueGrundansicht("Gruppen", "Lege Gruppen an und ordne Kontakte anschließend im Adressbuch einer Gruppe zu.");
    GruppenBereich.Visibility = Visibility.Visible;
    GruppenListe.SelectedIndex = 0;
  }
  /// <summary>
  /// The newsletter list holds every contact whose group is ‚Newsletter‘, case-insensitive, and is
  /// rebuilt before the page is shown.
  /// </summary>
  private void Newsletter_Click(object sender, RoutedEventArgs e)
  {
    aktiveSeite = "Newsletter";
    SetzeAktiveNavigation(NewsletterNav);
    AktualisiereKontaktUndGruppendaten();
    ZeigeMenueGrundansicht("Newsletter", "Alle Kontakte der Gruppe ‚Newsletter‘. Beim Schreiben werden die Adressen geschützt in BCC übernommen.");
    NewsletterAnzahlText.Text = $"{newsletterKontakte.Count} Newsletter-Empfänger";
    NewsletterBereich.Visibility = Visibility.Visible;
  }

  /// <summary>
  /// The duplicate check ignores case. When a group with another spelling exists, nothing is added
  /// and the existing one is selected instead. For example, typing "kunden" while "Kunden" exists
  /// selects "Kunden".
  /// </summary>
  private void GruppeHinzufuegen_Click(object sender, RoutedEventArgs e)
  {
    var name = NeueGruppeText.Text.Trim();
    if (string.IsNullOrWhiteSpace(name)) return;
    if (!gruppen.Contains(name, StringComparer.OrdinalIgnoreCase)) gruppen.Add(name);
    SortiereGruppen();
    gruppenSpeicher.Speichern(gruppen);
    NeueGruppeText.Clear();
    GruppenListe.SelectedItem = gruppen.FirstOrDefault(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
    Protokoll("Gruppe angelegt: " + name);
  }
  /// <summary>
  /// System groups cannot be removed. The contacts are moved to ‚Keine Gruppe‘ and saved before the
  /// group is removed, because AktualisiereKontaktUndGruppendaten rebuilds the list from contact
  /// groups too and would otherwise bring the removed group back.
  /// </summary>
  private void GruppeEntfernen_Click(object sender, RoutedEventArgs e)
  {
    if (GruppenListe.SelectedItem is not string name) return;
    if (IstSystemgruppe(name))
    {
      MessageBox.Show("Die Gruppen ‚Keine Gruppe‘, ‚Allgemein‘ und ‚Newsletter‘ sind fest eingerichtet.", "Gruppen", MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }
    if (MessageBox.Show("Gruppe ‚" + name + "‘ wirklich entfernen? Zugeordnete Kontakte werden in ‚Keine Gruppe‘ verschoben.", "Gruppe entfernen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
    var kontakte = kontaktSpeicher.Laden();
    foreach (var kontakt in kontakte.Where(x => x.Gruppe.Equals(name, StringComparison.OrdinalIgnoreCase))) kontakt.Gruppe = "Keine Gruppe";
    kontaktSpeicher.Speichern(kontakte);
    gruppen.Remove(name);
    gruppenSpeicher.Speichern(gruppen);
    Protokoll("Gruppe entfernt: " + name);
  }

  /// <summary>
  /// Copies the selected name into the text box, which serves as input for both new groups and
  /// renaming.
  /// </summary>
  private void GruppenListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    if (GruppenListe.SelectedItem is string name) NeueGruppeText.Text = name;
  }

  /// <summary>
  /// Renames a group in the contacts first and then in the list, in the same order as removal and
  /// for the same reason. A name that differs only in case returns silently, so "kunden" cannot
  /// become "Kunden" this way.
  /// </summary>
  private void GruppeUmbenennen_Click(object sender, RoutedEventArgs e)
  {
    if (GruppenListe.SelectedItem is not string alterName) return;
    var neuerName = NeueGruppeText.Text.Trim();
    if (string.IsNullOrWhiteSpace(neuerName) || alterName.Equals(neuerName, StringComparison.OrdinalIgnoreCase)) return;
    if (IstSystemgruppe(alterName))
    {
      MessageBox.Show("Fest eingerichtete Gruppen können nicht umbenannt werden.", "Gruppen", MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }
    if (gruppen.Contains(neuerName, StringComparer.OrdinalIgnoreCase))
    {
      MessageBox.Show("Eine Gruppe mit diesem Namen ist bereits vorhanden.", "Gruppen", MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }
    var kontakte = kontaktSpeicher.Laden();
    foreach (var kontakt in kontakte.Where(x => x.Gruppe.Equals(alterName, StringComparison.OrdinalIgnoreCase))) kontakt.Gruppe = neuerName;
    kontaktSpeicher.Speichern(kontakte);
    // IndexOf finds the entry because alterName is the list item itself, not user input.
    var index = gruppen.IndexOf(alterName);
    gruppen[index] = neuerName;
    SortiereGruppen();
    gruppenSpeicher.Speichern(gruppen);
    // First cannot fail, because the new name was just added and the sorting only changes the
    // order.
    GruppenListe.SelectedItem = gruppen.First(x => x.Equals(neuerName, StringComparison.OrdinalIgnoreCase));
    Protokoll("Gruppe umbenannt: " + alterName + " → " + neuerName);
  }

  /// <summary>
  /// The three fixed groups are compared case-insensitive, so "allgemein" is protected as well.
  /// </summary>
  private static bool IstSystemgruppe(string name) => name.Equals("Keine Gruppe", StringComparison.OrdinalIgnoreCase) || name.Equals("Allgemein", StringComparison.OrdinalIgnoreCase) || name.Equals("Newsletter", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Prepares a newsletter in the editor. Every newsletter address goes into BCC, To and CC are
  /// emptied, and addresses that differ only in case are merged. The current subject and body are
  /// replaced without asking.
  /// </summary>
  private void NewsletterSchreiben_Click(object sender, RoutedEventArgs e)
  {
    AktualisiereKontaktUndGruppendaten();
    if (newsletterKontakte.Count == 0)
    {
      MessageBox.Show("Der Gruppe ‚Newsletter‘ sind noch keine Kontakte zugeordnet.", "Newsletter", MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }
    NeueEmail_Click(NeueMailNav, new RoutedEventArgs());
    AnText.Clear(); CcText.Clear();
    BccText.Text = string.Join("; ", newsletterKontakte.Select(x => x.EmailAdresse).Distinct(StringComparer.OrdinalIgnoreCase));
    BetreffText.Text = $"Newsletter vom {DateTime.Now:dd.MM.yyyy HH:mm}";
    NachrichtText.Document = new FlowDocument(new Paragraph(new Run("Hallo,\n\nhier kannst du deinen Newsletter verfassen.\n\nViele Grüße")));
    // Switches back to design mode after replacing the document. Otherwise an active HTML mode
    // would send the old HTML text instead of the new body.
    ZeigeDesignModus();
    KopfStatusText.Text = $"Newsletter für {newsletterKontakte.Count} Empfänger vorbereitet";
    Protokoll($"Newsletter mit {newsletterKontakte.Count} geschützten BCC-Empfängern vorbereitet.");
  }

  /// <summary>
  /// Merges the stored group names with every group name used by a contact. Blank names are
  /// dropped, and when names differ only in case, the stored spelling wins because it comes first.
  /// ‚Keine Gruppe‘ comes first, the rest are sorted alphabetically, and the result is saved, so
  /// groups introduced through contacts become permanent.
  /// </summary>
  private void AktualisiereKontaktUndGruppendaten()
  {
    var kontakte = kontaktSpeicher.Laden();
    var alleGruppen = gruppenSpeicher.Laden().Concat(kontakte.Select(x => x.Gruppe)).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x.Equals("Keine Gruppe", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
    gruppen.Clear();
    foreach (var gruppe in alleGruppen) gruppen.Add(gruppe);
    gruppenSpeicher.Speichern(gruppen);

    newsletterKontakte.Clear();
    // Newsletter contacts are sorted by name and then by address for the newsletter page and for
    // NewsletterSchreiben_Click.
    foreach (var kontakt in kontakte.Where(k => k.Gruppe.Equals("Newsletter", StringComparison.OrdinalIgnoreCase)).OrderBy(k => k.Name).ThenBy(k => k.EmailAdresse)) newsletterKontakte.Add(kontakt);
  }

  /// <summary>
  /// Rebuilds the collection in the same order as AktualisiereKontaktUndGruppendaten, because
  /// ObservableCollection has no sort of its own.
  /// </summary>
  private void SortiereGruppen()
  {
    var sortiert = gruppen.OrderBy(x => x.Equals("Keine Gruppe", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToArray();
    gruppen.Clear();
    foreach (var gruppe in sortiert) gruppen.Add(gruppe);
  }
  private void Vorlagen_Click(object sender, RoutedEventArgs e) { aktiveSeite = "Vorlagen"; SetzeAktiveNavigation(VorlagenNav); ZeigeMenueGrundansicht("Vorlagen", "Vorbereitete Inhalte für wiederkehrende E-Mails."); MenueHinweisText.Text = "Aktuell sind noch keine Vorlagen gespeichert. Entwürfe kannst du bereits über ‚Entwurf sicher speichern‘ sichern."; MenueHinweis.Visibility = Visibility.Visible; }
  /// <summary>
  /// Copies the log entries present at this moment. Entries logged while the page is open only show
  /// after it is opened again.
  /// </summary>
  private void Verlauf_Click(object sender, RoutedEventArgs e) { aktiveSeite = "Verlauf"; SetzeAktiveNavigation(VerlaufNav); ZeigeMenueGrundansicht("Verlauf", "Lokales Aktivitätsprotokoll dieser Programmsitzung."); MenueTextListe.ItemsSource = ProtokollListe.Items.Cast<object>().ToList(); MenueTextListe.Visibility = Visibility.Visible; }
  /// <summary>
  /// The guide opens from the dashboard, so the Dashboard button stays highlighted.
  /// </summary>
  private void Anleitung_Click(object sender, RoutedEventArgs e)
  {
    aktiveSeite = "Anleitung";
    SetzeAktiveNavigation(DashboardNav);
    ZeigeMenueGrundansicht("Anleitung", "Sicherheit, Einrichtung und Bedienung des IK E-Mail Tools auf einen Blick.");
    AnleitungBereich.Visibility = Visibility.Visible;
  }
  private void Info_Click(object sender, RoutedEventArgs e) { aktiveSeite = "Info"; SetzeAktiveNavigation(DashboardNav); ZeigeMenueGrundansicht("Info", ""); InfoBereich.Visibility = Visibility.Visible; }
  /// <summary>
  /// Creates a new array on every access and is used only to reset all sidebar buttons to the
  /// normal style.
  /// </summary>
  private Button[] Navigationsknoepfe => [DashboardNav, NeueMailNav, PosteingangNav, GesendetNav, PapierkorbNav, EmpfaengerNav, GruppenNav, NewsletterNav, VorlagenNav, VerlaufNav];

  /// <summary>
  /// Hides the editor, the reading view and every menu panel, then sets the title texts. Each page
  /// handler then only has to make its own panel visible.
  /// </summary>
  private void ZeigeMenueGrundansicht(string titel, string untertitel)
  {
    EditorBereich.Visibility = Visibility.Collapsed; LeseBereich.Visibility = Visibility.Collapsed;
    EditorAktionsleiste.Visibility = Visibility.Collapsed; LeseAktionsleiste.Visibility = Visibility.Collapsed;
    MenueBereich.Visibility = Visibility.Visible;
    MenueTitelText.Text = titel; MenueUntertitelText.Text = untertitel;
    DashboardKarten.Visibility = Visibility.Collapsed; PosteingangBereich.Visibility = Visibility.Collapsed; GesendetBereich.Visibility = Visibility.Collapsed; PapierkorbBereich.Visibility = Visibility.Collapsed; MenueTextListe.Visibility = Visibility.Collapsed; MenueHinweis.Visibility = Visibility.Collapsed;
    GruppenBereich.Visibility = Visibility.Collapsed; NewsletterBereich.Visibility = Visibility.Collapsed; AnleitungBereich.Visibility = Visibility.Collapsed; InfoBereich.Visibility = Visibility.Collapsed;
  }

  private void ZeigeEditor()
  {
    MenueBereich.Visibility = Visibility.Collapsed; LeseBereich.Visibility = Visibility.Collapsed; LeseAktionsleiste.Visibility = Visibility.Collapsed;
    EditorBereich.Visibility = Visibility.Visible; EditorAktionsleiste.Visibility = Visibility.Visible;
  }

  /// <summary>
  /// Resets every navigation button and highlights the given one. The translation is queued at
  /// Background priority, so it runs after the caller has switched panels and WPF has laid them
  /// out, and reaches list items and templates created in that layout pass.
  /// </summary>
  private void SetzeAktiveNavigation(Button aktiv)
  {
    foreach (var knopf in Navigationsknoepfe) knopf.Style = (Style)FindResource("NavigationKnopf");
    aktiv.Style = (Style)FindResource("NavigationAktiv");
        Dispatcher.BeginInvoke(new Action(AktualisiereSprache), System.Windows.Threading.DispatcherPriority.Background);
  }

    /// <summary>
    /// Adds the account returned by the dialog, saves the whole list and selects the new account.
    /// No fetch starts, so its messages appear after the next manual or timed fetch.
    /// </summary>
    private void KontoHinzufuegen_Click(object sender, RoutedEventArgs e)
    {
        var fenster = new KontoFenster(null) { Owner = this };
        if (fenster.ShowDialog() != true || fenster.Ergebnis == null) return;
        konten.Add(fenster.Ergebnis);
        kontoSpeicher.Speichern(konten);
        ausgewaehltesKonto = fenster.Ergebnis;
        VonCombo.SelectedItem = ausgewaehltesKonto;
        AktualisiereKennzahlen();
        Protokoll("Konto " + ausgewaehltesKonto.EmailAdresse + " verschlüsselt gespeichert.");
    }

    /// <summary>
    /// Edits the selected account. The index is taken before the dialog, so the result replaces the
    /// same slot and the order stays the same. The caches are keyed by Id rather than by object, so
    /// they stay attached as long as the result keeps the same Id.
    /// </summary>
    private void KontoBearbeiten_Click(object sender, RoutedEventArgs e)
    {
        if (ausgewaehltesKonto == null)
        {
            MessageBox.Show("Bitte zuerst ein Konto auswählen.", "IK E-Mail Tool");
            return;
        }
        var index = konten.IndexOf(ausgewaehltesKonto);
        var fenster = new KontoFenster(ausgewaehltesKonto) { Owner = this };
        if (fenster.ShowDialog() != true || fenster.Ergebnis == null) return;
        konten[index] = fenster.Ergebnis;
        ausgewaehltesKonto = fenster.Ergebnis;
        // Setting the combo box selection also runs VonCombo_SelectionChanged, which redraws the
        // message list for this account.
        VonCombo.SelectedItem = ausgewaehltesKonto;
        kontoSpeicher.Speichern(konten);
        Protokoll("Konto " + ausgewaehltesKonto.EmailAdresse + " aktualisiert.");
    }

    /// <summary>
    /// Removes the account after confirmation. It first deletes the stored password, the inbox and
    /// sent caches and the account's trash entries, then removes the account itself. The selection
    /// moves to the first remaining account, or to null when none remain.
    /// </summary>
    private void KontoEntfernen_Click(object sender, RoutedEventArgs e)
    {
        if (ausgewaehltesKonto == null)
        {
            MessageBox.Show("Bitte zuerst ein Konto auswählen.", "IK E-Mail Tool");
            return;
        }
        var ergebnis = MessageBox.Show(
            "Konto " + ausgewaehltesKonto.EmailAdresse + " wirklich aus dem Tool entfernen?\n\nDas gespeicherte Kennwort wird ebenfalls aus dem Windows-Anmeldedatenspeicher gelöscht.",
            "Konto entfernen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (ergebnis != MessageBoxResult.Yes) return;

      var entferntesKonto = ausgewaehltesKonto;
      WindowsAnmeldedaten.Loeschen(entferntesKonto.Id);
      nachrichtenProKonto.Remove(entferntesKonto.Id);
      gesendeteNachrichtenProKonto.Remove(entferntesKonto.Id);
      papierkorb.RemoveAll(x => x.KontoId == entferntesKonto.Id);
      // Saves the trash straight away, so entries of the removed account do not come back from
      // disk at the next start.
      papierkorbSpeicher.Speichern(papierkorb);
      konten.Remove(entferntesKonto);
        ausgewaehltesKonto = konten.FirstOrDefault();
        VonCombo.SelectedItem = ausgewaehltesKonto;
        kontoSpeicher.Speichern(konten);
        AktualisiereKennzahlen();
        Protokoll("Konto " + entferntesKonto.EmailAdresse + " und Zugangsdaten entfernt.");
    }

    /// <summary>
    /// Selects an account from the sidebar. The message list is redrawn at once. On the Sent and
    /// Trash pages that page is rebuilt for the new account. On the inbox page ZeigeNachrichten
    /// already rebinds the inbox list.
    /// </summary>
    private void KontoAuswaehlen_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: EmailKonto konto }) return;
        ausgewaehltesKonto = konto;
        VonCombo.SelectedItem = konto;
        ZeigeNachrichten(konto);
        AktualisiereAuswahlAnzeige();
        if (aktiveSeite == "Gesendet") Gesendet_Click(GesendetNav, new RoutedEventArgs());
        if (aktiveSeite == "Papierkorb") Papierkorb_Click(PapierkorbNav, new RoutedEventArgs());
        Protokoll("Konto ausgewählt: " + konto.EmailAdresse);
    }

    /// <summary>
    /// Opens the address book as a modal dialog and reloads contacts and groups afterwards, since
    /// the dialog may have changed both. aktiveSeite is not changed.
    /// </summary>
    private void AdressbuchVerwalten_Click(object sender, RoutedEventArgs e)
    {
        SetzeAktiveNavigation(EmpfaengerNav);
        new AdressbuchFenster(false) { Owner = this }.ShowDialog();
        AktualisiereKontaktUndGruppendaten();
        Protokoll("Adressbuch geöffnet.");
    }

    private void AdressbuchAn_Click(object sender, RoutedEventArgs e) => OeffneAdressauswahl(AnText, "An");
    private void AdressbuchCc_Click(object sender, RoutedEventArgs e) => OeffneAdressauswahl(CcText, "CC");
    private void AdressbuchBcc_Click(object sender, RoutedEventArgs e) => OeffneAdressauswahl(BccText, "BCC");

    private void OeffneAdressauswahl(TextBox ziel, string feld)
    {
        var fenster = new AdressbuchFenster(true) { Owner = this };
        if (fenster.ShowDialog() != true) return;
        var vorhandeneAdressen = Adressen(ziel.Text).ToList();
        var neueAdressen = vorhandeneAdressen
            .Concat(fenster.AusgewaehlteAdressen)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        ziel.Text = string.Join("; ", neueAdressen);
        Protokoll($"{fenster.AusgewaehlteAdressen.Count} Kontakt(e) in {feld} übernommen.");
    }

    /// <summary>
    /// Choosing a sender also changes the account whose messages are listed. A cleared selection,
    /// as after removing the last account, is ignored here.
    /// </summary>
    private void VonCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (VonCombo.SelectedItem is EmailKonto konto)
        {
            ausgewaehltesKonto = konto;
            // The open message belongs to the previous account, so delete and mark-read, which act
            // on the selected account, must no longer take its id.
            geoeffneteVorschau = null;
            ZeigeNachrichten(konto);
        }
    }

    private async void Aktualisieren_Click(object sender, RoutedEventArgs e) => await KontenAbrufenAsync();
    /// <summary>
    /// Blocks typed non-digit characters. Pasted text does not pass through here, so
    /// AutomatikMinuten_TextChanged validates the value again.
    /// </summary>
    private void AutomatikMinuten_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        e.Handled = e.Text.Any(zeichen => !char.IsDigit(zeichen));
    }

    /// <summary>
    /// The IsInitialized check is needed because TextChanged can fire while InitializeComponent
    /// applies Text="15", before the other named fields exist. Values from 0 to 60 are saved, and 0
    /// keeps the timer stopped. Empty text or "75" only marks the field red and stops the timer,
    /// and the setting on disk is not changed.
    /// </summary>
    private void AutomatikMinuten_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsInitialized || AutomatikMinutenText == null) return;
        var istGueltig = int.TryParse(AutomatikMinutenText.Text, out var minuten) && minuten is >= 0 and <= 60;
        if (!istGueltig)
        {
            AutomatikMinutenText.BorderBrush = (Brush)FindResource("Rot");
            abrufTimer.Stop();
            KopfStatusText.Text = "Abrufzeit: 00 bis 60 Minuten";
            return;
        }

        AutomatikMinutenText.BorderBrush = (Brush)FindResource("Linie");
        einstellungen.AbrufMinuten = minuten;
        einstellungenSpeicher.Speichern(einstellungen);
        AktualisiereAbrufTimer();
    }

    /// <summary>
    /// Saves the on/off switch and restarts or stops the timer. The minute value saved earlier
    /// stays in effect.
    /// </summary>
    private void AutomatikAktiv_Geaendert(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized || AutomatikAktivCheck == null) return;
        einstellungen.AutomatischAbrufen = AutomatikAktivCheck.IsChecked == true;
        einstellungenSpeicher.Speichern(einstellungen);
        AktualisiereAbrufTimer();
    }

    private void Benachrichtigungston_Geaendert(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized || BenachrichtigungstonCheck == null) return;
        einstellungen.Benachrichtigungston = BenachrichtigungstonCheck.IsChecked == true;
        einstellungenSpeicher.Speichern(einstellungen);
    }

    /// <summary>
    /// Asks for confirmation only when server deletion changes from off to on. If the user
    /// declines, the box is unchecked, which runs this handler again with aktiv false; that saves
    /// false and logs the deactivation. Turning the option off never asks.
    /// </summary>
    private void ServerLoeschen_Geaendert(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized || ServerLoeschenCheck == null) return;
        var aktiv = ServerLoeschenCheck.IsChecked == true;
        if (aktiv && !einstellungen.BeimLoeschenVomServerEntfernen)
        {
            var warnung = MessageBox.Show(
                "Server-Löschung wirklich aktivieren?\n\nGelöschte Nachrichten werden dann dauerhaft beim E-Mail-Anbieter entfernt und können über den lokalen Papierkorb nicht wiederhergestellt werden.",
                "Server-Löschung aktivieren", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (warnung != MessageBoxResult.Yes)
            {
                ServerLoeschenCheck.IsChecked = false;
                return;
            }
        }
        einstellungen.BeimLoeschenVomServerEntfernen = aktiv;
        einstellungenSpeicher.Speichern(einstellungen);
        Protokoll(aktiv ? "Server-Löschung aktiviert." : "Server-Löschung deaktiviert – lokale Papierkorbablage aktiv.");
    }

    /// <summary>
    /// Asks for confirmation only when switching on, and No is the default button. After a change
    /// the open HTML message is shown again, so the new setting takes effect at once, because the
    /// request filter reads einstellungen each time a resource is requested.
    /// </summary>
    private void ExterneBilder_Geaendert(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized || ExterneBilderCheck == null) return;
        var aktiv = ExterneBilderCheck.IsChecked == true;
        if (aktiv && !einstellungen.ExterneBilderLaden)
        {
            var bestaetigung = MessageBox.Show(
                this,
                "Externe Bilder wirklich laden?\n\nBeim Laden können Absender erkennen, dass du eine E-Mail geöffnet hast. Dabei können unter anderem deine IP-Adresse und der Abrufzeitpunkt übertragen werden.\n\nSkripte, Formulare und automatische Weiterleitungen bleiben weiterhin blockiert.",
                "Externe Bilder aktivieren", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (bestaetigung != MessageBoxResult.Yes)
            {
                ExterneBilderCheck.IsChecked = false;
                return;
            }
        }
        einstellungen.ExterneBilderLaden = aktiv;
        einstellungenSpeicher.Speichern(einstellungen);
        if (geoeffneteNachricht?.IstHtml == true && HtmlAnsicht.CoreWebView2 != null)
            HtmlAnsicht.NavigateToString(geoeffneteNachricht.Inhalt);
        Protokoll(aktiv ? "Externe Bilder in E-Mails aktiviert." : "Externe Bilder und Tracking-Pixel blockiert.");
    }

    private void Deutsch_Click(object sender, RoutedEventArgs e) => SpracheSetzen("de");
    private void Englisch_Click(object sender, RoutedEventArgs e) => SpracheSetzen("en");

    /// <summary>
    /// Saves the language before refreshing the UI, so text built later from einstellungen.Sprache
    /// matches.
    /// </summary>
    private void SpracheSetzen(string sprache)
    {
        einstellungen.Sprache = sprache;
        einstellungenSpeicher.Speichern(einstellungen);
        AktualisiereSprache();
        Protokoll(sprache == "en" ? "Language changed to English." : "Sprache auf Deutsch umgestellt.");
    }

    /// <summary>
    /// Translates the whole visual tree and highlights the active language button. Account status
    /// lines of the form "Verbunden · 3 ungelesen" are rewritten as "Connected · 3 unread" and
    /// back. Error or connecting statuses do not match the pattern and stay as they are.
    /// </summary>
    private void AktualisiereSprache()
    {
        var englisch = einstellungen.Sprache == "en";
        UebersetzeElement(this, englisch);
        DeutschKnopf.Style = (Style)FindResource(englisch ? "SekundaerKnopf" : "PrimaerKnopf");
        EnglischKnopf.Style = (Style)FindResource(englisch ? "PrimaerKnopf" : "SekundaerKnopf");
        foreach (var konto in konten)
        {
            var statusmuster = Regex.Match(konto.Status, @"^(Verbunden|Connected) · (\d+) (ungelesen|unread)$");
            if (statusmuster.Success)
                konto.Status = englisch ? $"Connected · {statusmuster.Groups[2].Value} unread" : $"Verbunden · {statusmuster.Groups[2].Value} ungelesen";
        }
        AktualisiereAuswahlAnzeige();
        // The trash count text is rebuilt in the new language; the other dynamic texts are handled
        // by the patterns in UebersetzeText.
        if (aktiveSeite == "Papierkorb") ZeigePapierkorb();
    }

    /// <summary>
    /// Walks the visual tree recursively and translates TextBlock text, string Content and string
    /// tooltips. Only elements that currently exist in the visual tree are reached, which is why
    /// SetzeAktiveNavigation runs the translation again after layout.
    /// </summary>
    private void UebersetzeElement(DependencyObject element, bool englisch)
    {
        if (element is TextBlock text)
            text.Text = UebersetzeText(text.Text, englisch);
        if (element is ContentControl content && content.Content is string contentText)
            content.Content = UebersetzeText(contentText, englisch);
        if (element is FrameworkElement framework && framework.ToolTip is string tooltip)
            framework.ToolTip = UebersetzeText(tooltip, englisch);
        var kinder = VisualTreeHelper.GetChildrenCount(element);
        for (var index = 0; index < kinder; index++)
            UebersetzeElement(VisualTreeHelper.GetChild(element, index), englisch);
    }

    /// <summary>
    /// Tries the German key first, then an English value, so the same text can be translated in
    /// either direction. It then rewrites the known dynamic count texts by pattern. For example,
    /// "12 Nachrichten im ausgewählten Konto" becomes "12 messages in the selected account" in
    /// English. Text that matches nothing is returned unchanged.
    /// </summary>
    private static string UebersetzeText(string text, bool englisch)
    {
        if (Uebersetzungen.TryGetValue(text, out var uebersetzung)) return englisch ? uebersetzung : text;
        // A linear search over all entries, run only when the text is not a German key.
        if (Uebersetzungen.Any(paar => paar.Value == text)) return englisch ? Uebersetzungen.First(paar => paar.Value == text).Value : Uebersetzungen.First(paar => paar.Value == text).Key;

        var nachrichtenMuster = Regex.Match(text, @"^(\d+) (Nachrichten|messages) (im ausgewählten Konto|in the selected account)$");
        if (nachrichtenMuster.Success)
            return englisch ? $"{nachrichtenMuster.Groups[1].Value} messages in the selected account" : $"{nachrichtenMuster.Groups[1].Value} Nachrichten im ausgewählten Konto";
        var gesendetMuster = Regex.Match(text, @"^(\d+) (gesendete Nachrichten|sent messages)$");
        if (gesendetMuster.Success)
            return englisch ? $"{gesendetMuster.Groups[1].Value} sent messages" : $"{gesendetMuster.Groups[1].Value} gesendete Nachrichten";
        var papierkorbMuster = Regex.Match(text, @"^(\d+) (Nachrichten im lokalen Papierkorb|messages in local trash)$");
        if (papierkorbMuster.Success)
            return englisch ? $"{papierkorbMuster.Groups[1].Value} messages in local trash" : $"{papierkorbMuster.Groups[1].Value} Nachrichten im lokalen Papierkorb";
        // The part after the colon, the date and time, is kept as it is; only the label is
        // swapped.
        var pruefungMuster = Regex.Match(text, @"^(Letzte Prüfung|Last check): (.+)$");
        if (pruefungMuster.Success)
            return englisch ? $"Last check: {pruefungMuster.Groups[2].Value}" : $"Letzte Prüfung: {pruefungMuster.Groups[2].Value}";

        return text;
    }

    /// <summary>
    /// Always stops the timer first, so a new interval starts counting from now. The timer is
    /// started only when automatic fetching is on and the value is between 1 and 60. For example,
    /// 15 means a fetch 15 minutes from now and then every 15 minutes.
    /// </summary>
    private void AktualisiereAbrufTimer()
    {
        abrufTimer.Stop();
        if (!einstellungen.AutomatischAbrufen || einstellungen.AbrufMinuten is < 1 or > 60) return;
        abrufTimer.Interval = TimeSpan.FromMinutes(einstellungen.AbrufMinuten);
        abrufTimer.Start();
    }

    /// <summary>
    /// Applies the chosen font to the current selection. With no selection, WPF applies it to the
    /// text typed next at the caret. Focus goes back to the editor so typing can continue.
    /// </summary>
    private void Schriftart_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized || NachrichtText == null || SchriftartCombo.SelectedItem is not ComboBoxItem item) return;
        NachrichtText.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily(item.Content.ToString()!));
        NachrichtText.Focus();
    }

    /// <summary>
    /// The size is parsed from the chosen item's text; "24" gives 24 device-independent units.
    /// NachrichtAlsHtml later rounds this value and writes it as a px size.
    /// </summary>
    private void Schriftgroesse_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized || NachrichtText == null || SchriftgroesseCombo.SelectedItem is not ComboBoxItem item || !double.TryParse(item.Content.ToString(), out var groesse)) return;
        NachrichtText.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, groesse);
        NachrichtText.Focus();
    }

    /// <summary>
    /// Converts the rich text to HTML once, when HTML mode starts. htmlBearbeitet is reset and the
    /// text is set while htmlModus is still false, so the TextChanged event fired by that
    /// assignment does not count the generated HTML as an edit.
    /// </summary>
    private void HtmlModus_Click(object sender, RoutedEventArgs e)
    {
        if (htmlModus) return;
        htmlBearbeitet = false;
        HtmlNachrichtText.Text = NachrichtAlsHtml();
        htmlModus = true;
        NachrichtText.Visibility = Visibility.Collapsed; HtmlNachrichtText.Visibility = Visibility.Visible;
        FormatLeiste.Visibility = Visibility.Collapsed; HtmlLeiste.Visibility = Visibility.Visible;
        DesignModusKnopf.Style = (Style)FindResource("SekundaerKnopf"); HtmlModusKnopf.Style = (Style)FindResource("PrimaerKnopf");
        HtmlNachrichtText.Focus();
        // Passing null as the event argument is fine, because Vorschau_Aktualisieren does not use
        // it. In HTML mode the statistics are now taken from the stripped HTML text.
        Vorschau_Aktualisieren(sender, null!);
    }

    /// <summary>
    /// Leaves HTML mode. Only when the HTML was edited is the rich text replaced, by plain text
    /// from EmailDienst.HtmlAlsText in a single paragraph, which drops all formatting. Unedited
    /// HTML leaves the original formatted document untouched.
    /// </summary>
    private void DesignModus_Click(object sender, RoutedEventArgs e)
    {
        if (!htmlModus) return;
        if (htmlBearbeitet)
        {
            var text = EmailDienst.HtmlAlsText(HtmlNachrichtText.Text);
            NachrichtText.Document = new FlowDocument(new Paragraph(new Run(text)));
        }
        ZeigeDesignModus();
        NachrichtText.Focus();
        Vorschau_Aktualisieren(sender, null!);
    }

    /// <summary>
    /// Resets both flags together, so the next switch to HTML mode regenerates the HTML from the
    /// current rich text.
    /// </summary>
    private void ZeigeDesignModus()
    {
        htmlModus = false; htmlBearbeitet = false;
        HtmlNachrichtText.Visibility = Visibility.Collapsed; NachrichtText.Visibility = Visibility.Visible;
        FormatLeiste.Visibility = Visibility.Visible; HtmlLeiste.Visibility = Visibility.Collapsed;
        DesignModusKnopf.Style = (Style)FindResource("PrimaerKnopf"); HtmlModusKnopf.Style = (Style)FindResource("SekundaerKnopf");
    }

    /// <summary>
    /// Counts as an edit only in HTML mode, so assignments made while entering the mode do not set
    /// the flag.
    /// </summary>
    private void HtmlNachrichtText_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (htmlModus) htmlBearbeitet = true;
        Vorschau_Aktualisieren(sender, e);
    }
    /// <summary>
    /// Opens a message in the reading view. The fields are filled from the preview first and
    /// replaced once the full message has loaded. IstGesendet tells the service which folder to
    /// load from. Only inbox messages are then marked read in the local cache; sent messages are
    /// left as they are.
    /// </summary>
    private async void NachrichtOeffnen_Click(object sender, RoutedEventArgs e)
    {
        if (beschaeftigt || sender is not Button { Tag: EmailVorschau vorschau } || ausgewaehltesKonto == null) return;
        var konto = ausgewaehltesKonto;
        var passwort = WindowsAnmeldedaten.Laden(konto.Id);
        if (string.IsNullOrEmpty(passwort))
        {
            MessageBox.Show("Für dieses Konto wurde kein Kennwort gefunden.", "E-Mail öffnen", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Must be stored before ZeigeLeseansicht, which reads it to label the back buttons and to
        // hide the reply, read and delete buttons for sent mail.
        seiteVorLeseansicht = aktiveSeite;
        ZeigeLeseansicht();
        LeseKontoText.Text = konto.EmailAdresse;
        LeseBetreffText.Text = vorschau.Betreff;
        LeseAbsenderText.Text = vorschau.Absender;
        LeseEmpfaengerText.Text = konto.EmailAdresse;
        LeseDatumText.Text = vorschau.Zeitpunkt;
        // The text box stays visible as a placeholder until the content arrives, and it stays as
        // the fallback when the HTML view cannot be created.
        LeseInhaltText.Text = "Nachricht wird sicher geladen …";
        LeseInhaltText.Visibility = Visibility.Visible;
        HtmlAnsicht.Visibility = Visibility.Collapsed;
        // Cleared first, so reply, mark-read and delete never act on the previous message while
        // this one loads or after its load fails.
        geoeffneteNachricht = null;
        geoeffneteVorschau = null;
        SetzeBeschaeftigt(true, "Nachricht wird geladen …");
        try
        {
            var mail = await emailDienst.NachrichtLadenAsync(konto, passwort, vorschau.NachrichtenId, vorschau.IstGesendet);
            LeseBetreffText.Text = mail.Betreff;
            LeseAbsenderText.Text = mail.Absender;
            LeseEmpfaengerText.Text = mail.Empfaenger;
            LeseDatumText.Text = mail.Zeitpunkt;
            LeseInhaltText.Text = mail.TextAlternative;
            geoeffneteNachricht = mail;
            geoeffneteVorschau = vorschau;
            // For HTML mail the text alternative already sits in the hidden text box, so a
            // WebView2 failure still leaves readable content.
            if (mail.IstHtml) await HtmlNachrichtAnzeigenAsync(mail.Inhalt);
            if (!vorschau.IstGesendet)
                MarkiereNachrichtGelesen(konto, vorschau);
            Protokoll("E-Mail geöffnet: " + mail.Betreff);
        }
        catch (Exception ex)
        {
            LeseInhaltText.Text = "Die Nachricht konnte nicht geladen werden.\n\n" + ex.Message;
            Protokoll("E-Mail konnte nicht geöffnet werden: " + KurzeMeldung(ex.Message));
        }
        finally { SetzeBeschaeftigt(false, "E-Mail geöffnet"); }
    }

    /// <summary>
    /// Changes only the local cache. Since EmailVorschau is a record, the with-expression makes a
    /// copy that replaces the entry at the same index. The status refresh then updates the counters
    /// and redraws the lists.
    /// </summary>
    private void MarkiereNachrichtGelesen(EmailKonto konto, EmailVorschau vorschau)
    {
        if (!nachrichtenProKonto.TryGetValue(konto.Id, out var nachrichten)) return;
        var index = nachrichten.FindIndex(x => x.NachrichtenId == vorschau.NachrichtenId);
        if (index < 0) return;
        var eintrag = nachrichten[index];
        if (eintrag.Ungelesen) nachrichten[index] = eintrag with { Ungelesen = false };
        AktualisiereNachrichtenStatus(konto);
    }

    private void NachrichtenAuswahl_Click(object sender, RoutedEventArgs e) => AktualisiereAuswahlAnzeige();
    /// <summary>
    /// Both "select all" checkboxes share this handler. It sets Ausgewaehlt on every cached message
    /// of the selected account, then redraws both lists, since the item templates bind to that
    /// property.
    /// </summary>
    private void AlleNachrichtenAuswaehlen_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox auswahlKasten || ausgewaehltesKonto == null || !nachrichtenProKonto.TryGetValue(ausgewaehltesKonto.Id, out var nachrichten)) return;
        var ausgewaehlt = auswahlKasten.IsChecked == true;
        foreach (var nachricht in nachrichten) nachricht.Ausgewaehlt = ausgewaehlt;
        NachrichtenListe.Items.Refresh();
        MenueNachrichtenListe.Items.Refresh();
        AktualisiereAuswahlAnzeige();
    }

    /// <summary>
    /// Marks only the checked messages, read or unread, and clears their checkboxes afterwards.
    /// </summary>
    private async void AusgewaehlteAlsGelesen_Click(object sender, RoutedEventArgs e)
    {
        if (ausgewaehltesKonto == null || !nachrichtenProKonto.TryGetValue(ausgewaehltesKonto.Id, out var nachrichten)) return;
        var auswahl = nachrichten.Where(x => x.Ausgewaehlt).ToList();
        if (auswahl.Count == 0)
        {
            MessageBox.Show("Bitte zuerst mindestens eine Nachricht anhaken.", "Als gelesen markieren", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await MarkiereNachrichtenAlsGelesenAsync(auswahl, $"{auswahl.Count} ausgewählte Nachricht(en)");
    }

    /// <summary>
    /// Sends only the unread messages to the server; when there are none, it just says so in the
    /// status line.
    /// </summary>
    private async void AlleAlsGelesen_Click(object sender, RoutedEventArgs e)
    {
        if (ausgewaehltesKonto == null || !nachrichtenProKonto.TryGetValue(ausgewaehltesKonto.Id, out var nachrichten)) return;
        var ungelesen = nachrichten.Where(x => x.Ungelesen).ToList();
        if (ungelesen.Count == 0)
        {
            KopfStatusText.Text = "Alle Nachrichten sind bereits gelesen";
            return;
        }
        await MarkiereNachrichtenAlsGelesenAsync(ungelesen, $"Alle {ungelesen.Count} ungelesenen Nachricht(en)");
    }

    private async void GeoeffneteAlsGelesen_Click(object sender, RoutedEventArgs e)
    {
        if (geoeffneteVorschau == null) return;
        await MarkiereNachrichtenAlsGelesenAsync([geoeffneteVorschau], "Geöffnete Nachricht");
    }

    /// <summary>
    /// Marks the messages on the server first and changes the local cache only after that succeeds,
    /// so a failure leaves both sides unchanged. All given ids are sent, including ones already
    /// read. For example, three checked messages of which one is unread all end up read and
    /// unchecked.
    /// </summary>
    private async Task MarkiereNachrichtenAlsGelesenAsync(List<EmailVorschau> nachrichten, string beschreibung)
    {
        if (beschaeftigt || ausgewaehltesKonto == null || nachrichten.Count == 0) return;
        var konto = ausgewaehltesKonto;
        var passwort = WindowsAnmeldedaten.Laden(konto.Id);
        if (string.IsNullOrEmpty(passwort))
        {
            MessageBox.Show("Für dieses Konto wurde kein Kennwort gefunden.", "Als gelesen markieren", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SetzeBeschaeftigt(true, "Nachrichten werden als gelesen markiert …");
        try
        {
            // The ids are collected into a set, so the loop below can check each cached message
            // quickly.
            var ids = nachrichten.Select(x => x.NachrichtenId).ToHashSet();
            await emailDienst.NachrichtenAlsGelesenMarkierenAsync(konto, passwort, ids);
            if (nachrichtenProKonto.TryGetValue(konto.Id, out var aktuelle))
            {
                for (var i = 0; i < aktuelle.Count; i++)
                    if (ids.Contains(aktuelle[i].NachrichtenId))
                        aktuelle[i] = aktuelle[i] with { Ungelesen = false, Ausgewaehlt = false };
            }
            AktualisiereNachrichtenStatus(konto);
            Protokoll(beschreibung + " als gelesen markiert.");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Die Nachrichten konnten nicht als gelesen markiert werden.\n\n" + ex.Message, "Als gelesen markieren", MessageBoxButton.OK, MessageBoxImage.Error);
            Protokoll("Markierung als gelesen fehlgeschlagen: " + KurzeMeldung(ex.Message));
        }
        finally { SetzeBeschaeftigt(false, "Bereit"); }
    }

  /// <summary>
  /// Deletes the checked messages. The server-deletion setting is read once, so the dialog text and
  /// the action taken always match even if the setting changes meanwhile. A password is needed only
  /// for server deletion, while the trash path works offline.
  /// </summary>
  private async void AusgewaehlteLoeschen_Click(object sender, RoutedEventArgs e)
  {
    if (beschaeftigt || ausgewaehltesKonto == null || !nachrichtenProKonto.TryGetValue(ausgewaehltesKonto.Id, out var liste)) return;
    var auswahl = liste.Where(x => x.Ausgewaehlt).ToList();
    if (auswahl.Count == 0)
    {
      MessageBox.Show("Bitte zuerst mindestens eine Nachricht anhaken.", "Nachrichten löschen", MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }
    var vomServerLoeschen = einstellungen.BeimLoeschenVomServerEntfernen;
    var nachricht = vomServerLoeschen
      ? $"{auswahl.Count} ausgewählte E-Mail(s) wirklich dauerhaft löschen?\n\nDie Nachrichten werden auch beim E-Mail-Anbieter entfernt und können nicht wiederhergestellt werden."
      : $"{auswahl.Count} ausgewählte E-Mail(s) in den lokalen Papierkorb verschieben?\n\nDie Nachrichten bleiben beim E-Mail-Anbieter vollständig gespeichert.";
    var ergebnis = MessageBox.Show(nachricht, "Nachrichten löschen", MessageBoxButton.YesNo, vomServerLoeschen ? MessageBoxImage.Warning : MessageBoxImage.Question);
    if (ergebnis != MessageBoxResult.Yes) return;
    var konto = ausgewaehltesKonto;
    var passwort = vomServerLoeschen ? WindowsAnmeldedaten.Laden(konto.Id) : null;
    if (vomServerLoeschen && string.IsNullOrEmpty(passwort))
    {
      MessageBox.Show("Für dieses Konto wurde kein Kennwort gefunden.", "Nachrichten löschen", MessageBoxButton.OK, MessageBoxImage.Warning);
      return;
    }
    SetzeBeschaeftigt(true, vomServerLoeschen ? $"{auswahl.Count} Nachricht(en) werden dauerhaft gelöscht …" : $"{auswahl.Count} Nachricht(en) werden in den Papierkorb verschoben …");
    try
    {
      // Collected before the branch, so the same ids drive the server call, the cache cleanup and
      // the check for the open message.
      var ids = auswahl.Select(x => x.NachrichtenId).ToHashSet();
      if (vomServerLoeschen)
        await emailDienst.NachrichtenLoeschenAsync(konto, passwort!, ids);
      else
        VerschiebeInLokalenPapierkorb(konto, auswahl);
      // The cache entries are removed only after the server call or the trash save succeeded. If
      // an exception is thrown, the list still shows everything.
      liste.RemoveAll(x => ids.Contains(x.NachrichtenId));
      var angezeigteNachrichtGeloescht = geoeffneteVorschau != null && ids.Contains(geoeffneteVorschau.NachrichtenId);
      if (angezeigteNachrichtGeloescht)
      {
        geoeffneteNachricht = null;
        geoeffneteVorschau = null;
      }
      AktualisiereNachrichtenStatus(konto);
      Protokoll(vomServerLoeschen ? $"{auswahl.Count} E-Mail(s) dauerhaft beim Anbieter gelöscht." : $"{auswahl.Count} E-Mail(s) in den lokalen Papierkorb verschoben; Server unverändert.");
      // If the open message was among those deleted, the reading view would show a message that no
      // longer exists, so the inbox is shown instead.
      if (angezeigteNachrichtGeloescht) Posteingang_Click(PosteingangNav, new RoutedEventArgs());
    }
    catch (Exception ex)
    {
      MessageBox.Show("Die ausgewählten E-Mails konnten nicht verarbeitet werden.\n\n" + ex.Message, "Nachrichten löschen", MessageBoxButton.OK, MessageBoxImage.Error);
      Protokoll("Mehrfachlöschen fehlgeschlagen: " + KurzeMeldung(ex.Message));
    }
    finally { SetzeBeschaeftigt(false, "Bereit"); }
  }

    /// <summary>
    /// Recounts the unread messages from the cache and rewrites the status text. This replaces any
    /// earlier error status for the account. It then redraws the account list, both message lists,
    /// the counters and the selection display.
    /// </summary>
    private void AktualisiereNachrichtenStatus(EmailKonto konto)
    {
        if (nachrichtenProKonto.TryGetValue(konto.Id, out var nachrichten)) konto.Ungelesen = nachrichten.Count(x => x.Ungelesen);
        konto.Status = einstellungen.Sprache == "en" ? $"Connected · {konto.Ungelesen} unread" : $"Verbunden · {konto.Ungelesen} ungelesen";
        KontenListe.Items.Refresh(); NachrichtenListe.Items.Refresh(); MenueNachrichtenListe.Items.Refresh(); AktualisiereKennzahlen(); AktualisiereAuswahlAnzeige();
    }

    /// <summary>
    /// The "select all" boxes are checked only when at least one message exists and all are
    /// checked. For example, 5 of 5 checked gives a checked box, and an empty list gives an
    /// unchecked one. The right-hand panel shows only the number.
    /// </summary>
    private void AktualisiereAuswahlAnzeige()
    {
        var anzahl = 0;
        var ausgewaehlt = 0;
        if (ausgewaehltesKonto != null && nachrichtenProKonto.TryGetValue(ausgewaehltesKonto.Id, out var nachrichten))
        {
            anzahl = nachrichten.Count;
            ausgewaehlt = nachrichten.Count(x => x.Ausgewaehlt);
        }
        var alleAusgewaehlt = anzahl > 0 && ausgewaehlt == anzahl;
        PosteingangAlleAuswaehlenCheck.IsChecked = alleAusgewaehlt;
        RechtsAlleAuswaehlenCheck.IsChecked = alleAusgewaehlt;
        PosteingangAuswahlText.Text = einstellungen.Sprache == "en" ? $"{ausgewaehlt} selected" : $"{ausgewaehlt} ausgewählt";
        RechtsAuswahlText.Text = ausgewaehlt.ToString();
    }

    private void Antworten_Click(object sender, RoutedEventArgs e)
    {
        if (geoeffneteNachricht == null) return;
        var nachricht = geoeffneteNachricht;
        var empfaenger = nachricht.Absender;
        try { empfaenger = new MailAddress(nachricht.Absender).Address; } catch { }
        NeueEmail_Click(NeueMailNav, new RoutedEventArgs());
        AnText.Text = empfaenger;
        CcText.Clear();
        BccText.Clear();
        BetreffText.Text = nachricht.Betreff.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? nachricht.Betreff : "Re: " + nachricht.Betreff;
        var zitiert = string.Join("\n", nachricht.TextAlternative.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(x => "> " + x));
        NachrichtText.Document = new FlowDocument(new Paragraph(new Run($"Hallo,\n\n\n\nAm {nachricht.Zeitpunkt} schrieb {nachricht.Absender}:\n{zitiert}")));
        // Switches to design mode, so the new rich text body is what gets sent, not an older HTML
        // text.
        ZeigeDesignModus();
        KopfStatusText.Text = "Antwort vorbereitet";
        Protokoll("Antwort an " + empfaenger + " vorbereitet.");
    }

    /// <summary>
    /// Deletes the open message in the same two ways as the bulk delete. The delete button is
    /// hidden for sent mail, so the preview always comes from the inbox. On success the inbox page
    /// is shown, whichever page the message was opened from.
    /// </summary>
    private async void NachrichtLoeschen_Click(object sender, RoutedEventArgs e)
    {
        if (beschaeftigt || geoeffneteVorschau == null || ausgewaehltesKonto == null) return;
        var konto = ausgewaehltesKonto;
        var vorschau = geoeffneteVorschau;
        var vomServerLoeschen = einstellungen.BeimLoeschenVomServerEntfernen;
        var ergebnis = MessageBox.Show(
            vomServerLoeschen
                ? "E-Mail ‚" + vorschau.Betreff + "‘ wirklich dauerhaft löschen?\n\nDie Nachricht wird beim E-Mail-Anbieter entfernt und kann nicht wiederhergestellt werden."
                : "E-Mail ‚" + vorschau.Betreff + "‘ in den lokalen Papierkorb verschieben?\n\nDie Nachricht bleibt beim E-Mail-Anbieter vollständig gespeichert.",
            "E-Mail löschen", MessageBoxButton.YesNo, vomServerLoeschen ? MessageBoxImage.Warning : MessageBoxImage.Question);
        if (ergebnis != MessageBoxResult.Yes) return;
        var passwort = vomServerLoeschen ? WindowsAnmeldedaten.Laden(konto.Id) : null;
        if (vomServerLoeschen && string.IsNullOrEmpty(passwort))
        {
            MessageBox.Show("Für dieses Konto wurde kein Kennwort gefunden.", "E-Mail löschen", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SetzeBeschaeftigt(true, vomServerLoeschen ? "E-Mail wird dauerhaft gelöscht …" : "E-Mail wird in den Papierkorb verschoben …");
        try
        {
            if (vomServerLoeschen)
                await emailDienst.NachrichtLoeschenAsync(konto, passwort!, vorschau.NachrichtenId);
            else
                VerschiebeInLokalenPapierkorb(konto, [vorschau]);
            if (nachrichtenProKonto.TryGetValue(konto.Id, out var nachrichten))
            {
                nachrichten.RemoveAll(x => x.NachrichtenId == vorschau.NachrichtenId);
                konto.Ungelesen = nachrichten.Count(x => x.Ungelesen);
            }
            geoeffneteNachricht = null;
            geoeffneteVorschau = null;
            // ZeigeNachrichten assigns the same list object again. Clearing ItemsSource first
            // makes WPF rebuild the items instead of keeping the old containers.
            NachrichtenListe.ItemsSource = null; MenueNachrichtenListe.ItemsSource = null;
            ZeigeNachrichten(konto);
            NachrichtenListe.Items.Refresh(); MenueNachrichtenListe.Items.Refresh();
            AktualisiereKennzahlen();
            Protokoll(vomServerLoeschen ? "E-Mail dauerhaft beim Anbieter gelöscht: " + vorschau.Betreff : "E-Mail lokal in den Papierkorb verschoben; Server unverändert: " + vorschau.Betreff);
            Posteingang_Click(PosteingangNav, new RoutedEventArgs());
        }
        catch (Exception ex)
        {
            MessageBox.Show("Die E-Mail konnte nicht gelöscht werden.\n\n" + ex.Message, "E-Mail löschen", MessageBoxButton.OK, MessageBoxImage.Error);
            Protokoll("E-Mail konnte nicht gelöscht werden: " + KurzeMeldung(ex.Message));
        }
        finally { SetzeBeschaeftigt(false, "Bereit"); }
    }

    /// <summary>
    /// Both scroll buttons act only on the right-hand list and do nothing when it is empty.
    /// </summary>
    private void NachrichtenGanzNachOben_Click(object sender, RoutedEventArgs e) { if (NachrichtenListe.Items.Count > 0) NachrichtenListe.ScrollIntoView(NachrichtenListe.Items[0]); }
    private void NachrichtenGanzNachUnten_Click(object sender, RoutedEventArgs e) { if (NachrichtenListe.Items.Count > 0) NachrichtenListe.ScrollIntoView(NachrichtenListe.Items[NachrichtenListe.Items.Count - 1]); }
    /// <summary>
    /// Returns to the inbox or sent page the message was opened from. Any other starting page,
    /// including a message opened from the right-hand list while the editor was shown, returns to
    /// the editor.
    /// </summary>
    private void LeseansichtSchliessen_Click(object sender, RoutedEventArgs e)
    {
      if (seiteVorLeseansicht == "Posteingang") Posteingang_Click(PosteingangNav, new RoutedEventArgs());
      else if (seiteVorLeseansicht == "Gesendet") Gesendet_Click(GesendetNav, new RoutedEventArgs());
      else NeueEmail_Click(NeueMailNav, new RoutedEventArgs());
      KopfStatusText.Text = "Bereit";
    }
    /// <summary>
    /// The texts set here are German. AlsGelesen, reply and delete are hidden for sent mail,
    /// because those actions work on the inbox cache.
    /// </summary>
    private void ZeigeLeseansicht()
    {
      EditorBereich.Visibility = Visibility.Collapsed; EditorAktionsleiste.Visibility = Visibility.Collapsed; MenueBereich.Visibility = Visibility.Collapsed;
      LeseBereich.Visibility = Visibility.Visible; LeseAktionsleiste.Visibility = Visibility.Visible;
      var kommtAusPosteingang = seiteVorLeseansicht == "Posteingang";
      var kommtAusGesendet = seiteVorLeseansicht == "Gesendet";
      LeseZurueckOben.Content = kommtAusPosteingang ? "← Zurück zum Posteingang" : kommtAusGesendet ? "← Zurück zu Gesendet" : "← Zurück zum Schreiben";
      LeseZurueckUnten.Content = kommtAusPosteingang ? "← Zurück zu meinen Nachrichten" : kommtAusGesendet ? "← Zurück zu Gesendet" : "← Zurück zur neuen E-Mail";
      AntwortenKnopf.Visibility = kommtAusGesendet ? Visibility.Collapsed : Visibility.Visible;
      AlsGelesenKnopf.Visibility = kommtAusGesendet ? Visibility.Collapsed : Visibility.Visible;
      NachrichtLoeschenKnopf.Visibility = kommtAusGesendet ? Visibility.Collapsed : Visibility.Visible;
      LeseBereich.ScrollToTop();
    }
    /// <summary>
    /// Shows HTML in WebView2 with scripts, dev tools, host objects, web messages, script dialogs,
    /// the status bar and browser shortcut keys all turned off. The settings and handlers are
    /// attached only on the first call. Any failure falls back to the plain text box.
    /// </summary>
    private async Task HtmlNachrichtAnzeigenAsync(string html)
    {
        try
        {
            await HtmlAnsicht.EnsureCoreWebView2Async();
            if (!htmlAnsichtInitialisiert)
            {
                var web = HtmlAnsicht.CoreWebView2;
                web.Settings.IsScriptEnabled = false;
                web.Settings.AreDevToolsEnabled = false;
                web.Settings.AreHostObjectsAllowed = false;
                web.Settings.IsWebMessageEnabled = false;
                web.Settings.AreDefaultScriptDialogsEnabled = false;
                web.Settings.IsStatusBarEnabled = false;
                web.Settings.AreBrowserAcceleratorKeysEnabled = false;
                // The filter "*" with context All sends every resource request to the handler
                // below.
                web.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                web.WebResourceRequested += (_, args) =>
                {
                    // Requests that are not http or https, such as data: URIs, pass unchanged.
                    // Remote images pass only while external images are allowed. Every other http
                    // or https request gets an empty 403 response, so remote CSS, fonts and frames
                    // never load.
                    if (!args.Request.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                        !args.Request.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
                    if (einstellungen.ExterneBilderLaden && args.ResourceContext == CoreWebView2WebResourceContext.Image) return;
                    args.Response = web.Environment.CreateWebResourceResponse(Stream.Null, 403, "Blockiert", "Content-Type: text/plain");
                };
                // NavigateToString does not use an http or https address, so the message itself
                // loads, while every web navigation is cancelled. Only clicks by the user reach
                // the confirmation dialog; automatic redirects are just dropped.
                web.NavigationStarting += (_, args) =>
                {
                    if (args.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                        args.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        args.Cancel = true;
                        if (args.IsUserInitiated) ExternenLinkOeffnen(args.Uri);
                    }
                };
                // Always marked as handled, so no new window opens; a link the user opened is
                // passed to the same confirmation as normal links.
                web.NewWindowRequested += (_, args) =>
                {
                    args.Handled = true;
                    if (args.IsUserInitiated) ExternenLinkOeffnen(args.Uri);
                };
                htmlAnsichtInitialisiert = true;
            }
            HtmlAnsicht.Visibility = Visibility.Visible;
            LeseInhaltText.Visibility = Visibility.Collapsed;
            HtmlAnsicht.NavigateToString(html);
        }
        catch (Exception ex)
        {
            // The text box keeps the text alternative that was set earlier, so the message stays
            // readable.
            HtmlAnsicht.Visibility = Visibility.Collapsed;
            LeseInhaltText.Visibility = Visibility.Visible;
            Protokoll("HTML-Ansicht nicht verfügbar, Textansicht verwendet: "
                + KurzeMeldung(ex.Message));
        }
    }

    /// <summary>
    /// Opens only absolute http or https addresses, after a dialog that shows the host, the full
    /// address and whether HTTPS is used; No is the default button. UseShellExecute hands the
    /// address to the default browser.
    /// </summary>
    private void ExternenLinkOeffnen(string adresse)
    {
        if (!Uri.TryCreate(adresse, UriKind.Absolute, out var link) ||
            (link.Scheme != Uri.UriSchemeHttps && link.Scheme != Uri.UriSchemeHttp))
        {
            MessageBox.Show(this, "Dieser Linktyp wird aus Sicherheitsgründen nicht geöffnet.",
                "Link blockiert", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var sicherheitshinweis = link.Scheme == Uri.UriSchemeHttps
            ? "Die Verbindung verwendet HTTPS."
            : "Achtung: Dieser Link verwendet keine verschlüsselte HTTPS-Verbindung.";
        var bestaetigung = MessageBox.Show(this,
            $"Möchtest du diesen Link im Standardbrowser öffnen?\n\nWebseite: {link.Host}\n" +
            $"Adresse: {link.AbsoluteUri}\n\n{sicherheitshinweis}\n\n" +
            "Öffne Links nur, wenn du Absender und Zielseite vertraust.",
            "Externen Link öffnen", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (bestaetigung != MessageBoxResult.Yes) return;
        try
        {
            Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
            Protokoll("Externer Link im Standardbrowser geöffnet: " + link.Host);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Der Link konnte nicht geöffnet werden:\n" + KurzeMeldung(ex.Message),
                "Link öffnen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Fetches all accounts one after another. Each account has its own try block, so one failure
    /// marks only that account as faulty and leaves its old cache in place. Messages in the local
    /// trash are filtered out before caching. A sound plays when some account returns an id it did
    /// not return at its previous fetch: {1,2,3} followed by {2,3,4} counts as new.
    /// </summary>
    private async Task KontenAbrufenAsync()
    {
        if (beschaeftigt || konten.Count == 0) return;
        SetzeBeschaeftigt(true, "Konten werden sicher abgerufen …");
        var verbunden = 0;
        var neueNachrichtErkannt = false;
        try
        {
            // A snapshot, since accounts may be added or removed while a fetch awaits the server.
            foreach (var konto in konten.ToList())
            {
                try
                {
                konto.Status = "Verbindung wird hergestellt …";
                var passwort = WindowsAnmeldedaten.Laden(konto.Id);
                if (string.IsNullOrEmpty(passwort))
                    throw new InvalidOperationException("Kein Kennwort im Windows-Anmeldedatenspeicher.");
                var pruefung = await emailDienst.PosteingangPruefenAsync(konto, passwort);
                    // The ids are taken before the trash filter, so a trashed message does not
                    // count as new at the next fetch.
                    var aktuelleIds = pruefung.Vorschau.Select(x => x.NachrichtenId).ToHashSet();
                    if (bekannteNachrichten.TryGetValue(konto.Id, out var vorhandeneIds) &&
                        aktuelleIds.Except(vorhandeneIds).Any())
                        neueNachrichtErkannt = true;
                    // Replaces the previous set, so a message counts as new only once.
                    bekannteNachrichten[konto.Id] = aktuelleIds;
                    var lokalImPapierkorb = papierkorb.Where(x => x.KontoId == konto.Id)
                        .Select(x => x.NachrichtenId).ToHashSet();
                    var anzuzeigen = pruefung.Vorschau.Where(x => !lokalImPapierkorb.Contains(x.NachrichtenId)).ToList();
                    konto.Ungelesen = anzuzeigen.Count(x => x.Ungelesen);
                    // The status is written in German here; AktualisiereSprache below converts it
                    // when English is active.
                    konto.Status = $"Verbunden · {konto.Ungelesen} ungelesen";
                    nachrichtenProKonto[konto.Id] = anzuzeigen;
                    verbunden++;
                    Protokoll($"{konto.EmailAdresse}: {konto.Ungelesen} ungelesen");
                }
                catch (Exception ex) { konto.Status = "Fehler · " + KurzeMeldung(ex.Message); Protokoll($"{konto.EmailAdresse}: Verbindung fehlgeschlagen"); }
            }
            // Only the selected account is shown again; the caches of the others are ready for
            // when they are selected.
            if (ausgewaehltesKonto != null) ZeigeNachrichten(ausgewaehltesKonto);
            verbundeneKonten = verbunden;
            VerbundenText.Text = verbunden.ToString();
            // The date format is fixed, and the pattern in UebersetzeText only swaps the label.
            LetztePruefungText.Text = $"Letzte Prüfung: {DateTime.Now:dd.MM.yyyy HH:mm}";
            AktualisiereKennzahlen();
            AktualisiereSprache();
            // Plays at most once per fetch, however many accounts or messages are new.
            if (neueNachrichtErkannt && einstellungen.Benachrichtigungston)
                SpieleBenachrichtigungston();
        }
    finally { SetzeBeschaeftigt(false, "Abruf abgeschlossen"); }
    }

  /// <summary>
  /// Plays the notification file for the current language from the Assets folder next to the
  /// program. A missing file is skipped silently. Stop before Open makes a sound that is still
  /// playing start over.
  /// </summary>
  private void SpieleBenachrichtigungston()
  {
    var dateiname = einstellungen.Sprache == "en" ? "englisch.mp3" : "deutsch.mp3";
    var audiodatei = Path.Combine(AppContext.BaseDirectory, "Assets", dateiname);
    if (!File.Exists(audiodatei)) return;
    try
    {
      benachrichtigungsPlayer.Stop();
      benachrichtigungsPlayer.Open(new Uri(audiodatei, UriKind.Absolute));
      benachrichtigungsPlayer.Volume = 1.0;
      benachrichtigungsPlayer.Play();
      Protokoll(einstellungen.Sprache == "en" ? "New email notification played." : "Hinweiston für neue E-Mail abgespielt.");
    }
    catch (Exception ex)
    {
      Protokoll("Hinweiston konnte nicht abgespielt werden: " + KurzeMeldung(ex.Message));
    }
  }

  private async void Senden_Click(object sender, RoutedEventArgs e) => await SendenAsync(false);
  private async void Testmail_Click(object sender, RoutedEventArgs e) => await SendenAsync(true);

    /// <summary>
    /// Sends the composed mail. The sender is the account in the combo box, otherwise the selected
    /// account. A test mail goes only to the sender's own address, without CC or BCC, with "[Test]
    /// " before the subject and without a confirmation dialog. Both a text and an HTML body are
    /// built; in HTML mode the HTML is the raw text from the HTML box.
    /// </summary>
    private async Task SendenAsync(bool testmail)
    {
        if (beschaeftigt) return;
        var konto = VonCombo.SelectedItem as EmailKonto ?? ausgewaehltesKonto;
        if (konto == null)
        {
            MessageBox.Show("Bitte zuerst ein Absenderkonto einrichten.", "IK E-Mail Tool", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var passwort = WindowsAnmeldedaten.Laden(konto.Id);
        if (string.IsNullOrEmpty(passwort))
        {
            MessageBox.Show("Für dieses Konto wurde kein Kennwort gefunden.", "IK E-Mail Tool", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Adressen only splits and trims; the addresses are not checked for valid syntax here.
        var empfaenger = testmail ? [konto.EmailAdresse] : Adressen(AnText.Text);
        var cc = testmail ? Array.Empty<string>() : Adressen(CcText.Text);
        var bcc = testmail ? Array.Empty<string>() : Adressen(BccText.Text);
        var betreff = testmail ? "[Test] " + BetreffText.Text : BetreffText.Text;
        var textinhalt = NachrichtAlsText();
        var htmlinhalt = htmlModus ? HtmlNachrichtText.Text : NachrichtAlsHtml();

        // For a test mail the subject always contains "[Test]", so this check only stops normal
        // mails with a blank subject.
        if (string.IsNullOrWhiteSpace(betreff))
        {
            MessageBox.Show("Bitte einen Betreff eintragen.", "IK E-Mail Tool");
            return;
        }

        if (!testmail && MessageBox.Show("E-Mail jetzt über " + konto.EmailAdresse + " sicher versenden?", "Versand bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        SetzeBeschaeftigt(true, testmail ? "Testmail wird gesendet …" : "E-Mail wird sicher gesendet …");
        try
        {
            // Returns whether a copy was stored in the IMAP sent folder. The send itself succeeded
            // either way, which is why that case only adds a warning.
            var imGesendetOrdnerGespeichert = await emailDienst.SendenAsync(konto, passwort, empfaenger, cc, bcc,
                betreff, textinhalt, htmlinhalt, anhaenge);
            // Drops the sent cache, so the next visit to Sent reloads and shows the new message.
            gesendeteNachrichtenProKonto.Remove(konto.Id);
            erfolgreichGesendet++;
            // The count adds up the three lists without removing duplicates; 2 To, 1 CC and 3 BCC
            // are logged as 6 recipients.
            Protokoll(testmail ? "Testmail erfolgreich versendet." : $"E-Mail erfolgreich an {empfaenger.Length + cc.Length + bcc.Length} Empfänger versendet.");
            if (!imGesendetOrdnerGespeichert)
                Protokoll("Hinweis: Der Anbieter hat keine Kopie im IMAP-Ordner ‚Gesendet‘ bestätigt.");
            KopfStatusText.Text = "✓ Erfolgreich versendet";
            var meldung = testmail ? "Die Testmail wurde erfolgreich an dich gesendet." : "Die E-Mail wurde erfolgreich versendet.";
            if (!imGesendetOrdnerGespeichert)
                meldung += "\n\nDer Versand war erfolgreich, aber der Anbieter hat keine zusätzliche Kopie im Ordner ‚Gesendet‘ zugelassen.";
            MessageBox.Show(
                meldung,
                "IK E-Mail Tool", MessageBoxButton.OK,
                imGesendetOrdnerGespeichert ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            fehlgeschlagen++;
            Protokoll("Versand fehlgeschlagen: " + KurzeMeldung(ex.Message));
            MessageBox.Show("Der Versand ist fehlgeschlagen.\n\n" + ex.Message, "IK E-Mail Tool", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    finally { SetzeBeschaeftigt(false, "Bereit"); }

    }

    /// <summary>
    /// Adds the chosen file paths, skipping paths that are already listed. The log reports the
    /// number chosen in the dialog, duplicates included.
    /// </summary>
    private void AnhangHinzufuegen_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Anhänge auswählen", Multiselect = true };
        if (dialog.ShowDialog() != true) return;
        foreach (var datei in dialog.FileNames)
            if (!anhaenge.Contains(datei)) anhaenge.Add(datei);
        Protokoll($"{dialog.FileNames.Length} Anhang/Anhänge hinzugefügt.");
    }

    /// <summary>
    /// Saves the current draft into a single file under LocalApplicationData, overwriting the
    /// previous draft each time. The fields are serialised to JSON and encrypted with DPAPI for the
    /// current user together with EntwurfEntropie. Attachments are stored as paths, not file
    /// contents.
    /// </summary>
    private void EntwurfSpeichern_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var ordner = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DorviVel", "DalmeMex");
            Directory.CreateDirectory(ordner);
            // The anonymous object defines the JSON field names, so reading a draft back needs the
            // same names: Konto, An, Cc, Bcc, Betreff, Nachricht, Html, Anhaenge and Zeitpunkt.
            var klartext = JsonSerializer.SerializeToUtf8Bytes(new
            {
                Konto = ausgewaehltesKonto?.Id,
                An = AnText.Text,
                Cc = CcText.Text,
                Bcc = BccText.Text,
                Betreff = BetreffText.Text,
                Nachricht = NachrichtAlsText(),
                Html = htmlModus ? HtmlNachrichtText.Text : NachrichtAlsHtml(),
                Anhaenge = anhaenge.ToArray(),
                Zeitpunkt = DateTime.Now
            });
            // With CurrentUser scope, only the same Windows user can decrypt the file, and only
            // with the same entropy bytes.
            var geschuetzt = ProtectedData.Protect(klartext, EntwurfEntropie, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(System.IO.Path.Combine(ordner, "letzter-entwurf.dat"), geschuetzt);
            Protokoll("Entwurf benutzergebunden verschlüsselt gespeichert.");
            KopfStatusText.Text = "Entwurf sicher gespeichert";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Entwurf speichern", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the preview window with the HTML that would be sent. The recipient text joins To, CC
    /// and BCC in one line. The sender is shown through the account's ToString, or as a hint when
    /// no account exists.
    /// </summary>
    private void Vorschau_Click(object sender, RoutedEventArgs e)
    {
        var html = htmlModus ? HtmlNachrichtText.Text : NachrichtAlsHtml();
        var absender = (VonCombo.SelectedItem as EmailKonto ?? ausgewaehltesKonto)?.ToString() ?? "Kein Absenderkonto ausgewählt";
        var empfaenger = string.Join("; ", Adressen(AnText.Text).Concat(Adressen(CcText.Text)).Concat(Adressen(BccText.Text)));
        new VorschauFenster(BetreffText.Text.Trim(), absender, empfaenger, html, NachrichtAlsText()) { Owner = this }.ShowDialog();
        Protokoll("E-Mail-Vorschau geöffnet.");
    }

    /// <summary>
    /// Also runs when the subject changes, but it counts only the body. Words are split on spaces,
    /// tabs and line breaks; "Hallo  Welt\n" gives 2 words and 11 characters after trimming.
    /// </summary>
    private void Vorschau_Aktualisieren(object sender, TextChangedEventArgs e)
    {
        if (!IsInitialized || TextStatistik == null) return;
        var text = NachrichtAlsText().Trim();
        var woerter = text.Split([' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries).Length;
        TextStatistik.Text = $"Wörter: {woerter}   Zeichen: {text.Length}";
    }

    /// <summary>
    /// Binds the right-hand list to the cached list of the account, and the inbox page list as well
    /// while that page is shown. Without a cache entry the list is cleared and the empty text
    /// appears.
    /// </summary>
    private void ZeigeNachrichten(EmailKonto konto)
    {
        if (nachrichtenProKonto.TryGetValue(konto.Id, out var nachrichten))
        {
            NachrichtenListe.ItemsSource = nachrichten;
            NachrichtenAnzahlText.Text = $"{nachrichten.Count} Nachrichten im ausgewählten Konto";
            if (aktiveSeite == "Posteingang") MenueNachrichtenListe.ItemsSource = nachrichten;
            KeineNachrichtenText.Visibility = nachrichten.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            NachrichtenListe.ItemsSource = null;
            if (aktiveSeite == "Posteingang") MenueNachrichtenListe.ItemsSource = null;
            NachrichtenAnzahlText.Text = "0 Nachrichten im ausgewählten Konto";
            KeineNachrichtenText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Updates the account and unread figures in the side panel and on the dashboard, then redraws
    /// the account list so changed Status and Ungelesen values appear.
    /// </summary>
    private void AktualisiereKennzahlen()
    {
        KontenAnzahlText.Text = konten.Count.ToString();
        GesamtUngelesenText.Text = konten.Sum(x => x.Ungelesen).ToString();
        DashboardKontenText.Text = konten.Count.ToString();
        DashboardUngelesenText.Text = konten.Sum(x => x.Ungelesen).ToString();
        DashboardVerbundenText.Text = verbundeneKonten.ToString();
        KontenListe.Items.Refresh();
    }

    /// <summary>
    /// Only the send button is disabled; the other actions check beschaeftigt themselves.
    /// OverrideCursor sets the wait cursor for the whole application until it is reset to null.
    /// </summary>
    private void SetzeBeschaeftigt(bool wert, string status)
    {
        beschaeftigt = wert;
        KopfStatusText.Text = status;
        SendenKnopf.IsEnabled = !wert;
        Mouse.OverrideCursor = wert ? Cursors.Wait : null;
    }

    /// <summary>
    /// Adds the newest entry at the top and keeps at most 30; a 31st entry removes the oldest at
    /// the bottom.
    /// </summary>
    private void Protokoll(string text)
    {
        ProtokollListe.Items.Insert(0, $"{DateTime.Now:HH:mm:ss}   {text}");
        while (ProtokollListe.Items.Count > 30) ProtokollListe.Items.RemoveAt(ProtokollListe.Items.Count - 1);
    }

    /// <summary>
    /// In HTML mode the text comes from stripping the HTML; otherwise it is the plain text of the
    /// whole document with trailing whitespace removed, which drops the final paragraph break a
    /// RichTextBox always contains.
    /// </summary>
    private string NachrichtAlsText()
    {
        if (htmlModus) return EmailDienst.HtmlAlsText(HtmlNachrichtText.Text);
        return new TextRange(NachrichtText.Document.ContentStart, NachrichtText.Document.ContentEnd).Text.TrimEnd();
    }

    /// <summary>
    /// Converts the rich text document to HTML. Only Paragraph and List blocks are written; other
    /// block types are skipped. Paragraph alignment becomes a text-align style.
    /// </summary>
    private string NachrichtAlsHtml()
    {
        var html = new StringBuilder("<html><body style=\"font-family:'Segoe UI',Arial,sans-serif;font-size:14px\">");
        foreach (var block in NachrichtText.Document.Blocks)
        {
            if (block is Paragraph paragraph)
            {
                var ausrichtung = paragraph.TextAlignment switch { TextAlignment.Center => "center", TextAlignment.Right => "right", TextAlignment.Justify => "justify", _ => "left" };
                html.Append($"<p style=\"text-align:{ausrichtung}\">");
                foreach (var inline in paragraph.Inlines) FuegeInlineHtmlHinzu(html, inline);
                html.Append("</p>");
            }
            else if (block is System.Windows.Documents.List liste)
            {
                // Numbered and lettered markers become ol; Disc and all other markers become ul.
                var tag = liste.MarkerStyle is TextMarkerStyle.Decimal or TextMarkerStyle.LowerRoman or TextMarkerStyle.UpperRoman or TextMarkerStyle.LowerLatin or TextMarkerStyle.UpperLatin ? "ol" : "ul";
                html.Append('<').Append(tag).Append('>');
                foreach (ListItem item in liste.ListItems)
                {
                    html.Append("<li>");
                    // Only paragraphs inside a list item are written, and several paragraphs in
                    // one item are joined with no separator.
                    foreach (var absatzBlock in item.Blocks)
                        if (absatzBlock is Paragraph absatz)
                            foreach (var inline in absatz.Inlines) FuegeInlineHtmlHinzu(html, inline);
                    html.Append("</li>");
                }
                html.Append("</").Append(tag).Append('>');
            }
        }
        html.Append("</body></html>");
        return html.ToString();
    }

    /// <summary>
    /// Writes one inline element as HTML. LineBreak becomes br, and Span, including Bold, Italic
    /// and Underline, is handled recursively. Since font weight and style are inherited properties,
    /// each Run already carries the formatting of its parent Span. Other inline types, such as
    /// embedded controls, are dropped.
    /// </summary>
    private static void FuegeInlineHtmlHinzu(StringBuilder html, Inline element)
    {
        if (element is LineBreak)
        {
            html.Append("<br>");
            return;
        }
        if (element is Span span)
        {
            foreach (var kind in span.Inlines) FuegeInlineHtmlHinzu(html, kind);
            return;
        }
        if (element is not Run run) return;
        // The text is encoded before the newline replacement, so the inserted br tags are not
        // escaped.
        var text = WebUtility.HtmlEncode(run.Text).Replace("\r\n", "<br>").Replace("\n", "<br>");
        var schrift = WebUtility.HtmlEncode(run.FontFamily?.Source ?? "Segoe UI");
        // The size is rounded to whole pixels; 14.6 becomes 15px.
        var stil = $"font-family:'{schrift}';font-size:{Math.Round(run.FontSize)}px;";
        // Weights of SemiBold (600) and above count as bold.
        if (run.FontWeight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight()) stil += "font-weight:bold;";
        if (run.FontStyle == FontStyles.Italic) stil += "font-style:italic;";
        // Any text decoration, including strikethrough, is written as underline.
        if (run.TextDecorations?.Count > 0) stil += "text-decoration:underline;";
        html.Append($"<span style=\"{stil}\">").Append(text).Append("</span>");
    }

    private static string[] Adressen(string text) => text.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    /// <summary>
    /// Texts of up to 60 characters stay unchanged; longer ones are cut to 57 characters plus an
    /// ellipsis, 58 in total.
    /// </summary>
    private static string KurzeMeldung(string text) => text.Length <= 60 ? text : text[..57] + "…";
}
