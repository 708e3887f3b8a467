/*
 * Fills the fields from an existing account when one is passed, including the stored password.
 * EingabenLesen validates the input and builds a fresh EmailKonto; both the connection test and
 * Save depend on it. The test checks the mailbox with the typed password and stores nothing. Save
 * stores the password under the account Id and returns the account through Ergebnis, which stays
 * null if the dialog is closed otherwise.
 */
using DalmeMex.Models;
using DalmeMex.Services;
using System.Windows;

namespace DalmeMex;

public partial class KontoFenster
{
    public EmailKonto? Ergebnis { get; private set; }
    private readonly EmailDienst emailDienst = new();
    /// <summary>
    /// Supplies the Id when editing, so the account and its stored password keep the same key.
    /// </summary>
    private readonly EmailKonto? bestehendesKonto;

    public KontoFenster(EmailKonto? konto = null)
    {
        InitializeComponent(); bestehendesKonto = konto;
        if (konto is null) return;
        AnzeigenameText.Text = konto.Anzeigename; EmailText.Text = konto.EmailAdresse; BenutzerText.Text = konto.Benutzername;
        ImapText.Text = konto.ImapServer; ImapPortText.Text = konto.ImapPort.ToString(); ImapSslCheck.IsChecked = konto.ImapSsl;
        SmtpText.Text = konto.SmtpServer; SmtpPortText.Text = konto.SmtpPort.ToString(); SmtpSslCheck.IsChecked = konto.SmtpSsl;
        // Without a stored password the box stays empty, and EingabenLesen then refuses to
        // continue.
        KennwortText.Password = WindowsAnmeldedaten.Laden(konto.Id) ?? "";
    }

    private EmailKonto EingabenLesen()
    {
        try { _ = new System.Net.Mail.MailAddress(EmailText.Text.Trim()); }
        catch { throw new InvalidOperationException("Bitte eine gültige E-Mail-Adresse eingeben."); }
        if (string.IsNullOrWhiteSpace(BenutzerText.Text) || string.IsNullOrWhiteSpace(KennwortText.Password)) throw new InvalidOperationException("Benutzername und Kennwort dürfen nicht leer sein.");
        if (string.IsNullOrWhiteSpace(ImapText.Text) || string.IsNullOrWhiteSpace(SmtpText.Text)) throw new InvalidOperationException("IMAP- und SMTP-Server müssen angegeben werden.");
        // Both ports must parse within 1 to 65535, so "0", "70000" and "abc" are rejected with a
        // single message.
        if (!int.TryParse(ImapPortText.Text, out var imapPort) || imapPort is < 1 or > 65535 || !int.TryParse(SmtpPortText.Text, out var smtpPort) || smtpPort is < 1 or > 65535)
            throw new InvalidOperationException("Bitte gültige Portnummern eingeben.");
        // The password is not part of the result; callers take it from KennwortText.
        return new EmailKonto { Id = bestehendesKonto?.Id ?? Guid.NewGuid(), Anzeigename = AnzeigenameText.Text.Trim(), EmailAdresse = EmailText.Text.Trim(), Benutzername = BenutzerText.Text.Trim(), ImapServer = ImapText.Text.Trim(), ImapPort = imapPort, ImapSsl = ImapSslCheck.IsChecked == true, SmtpServer = SmtpText.Text.Trim(), SmtpPort = smtpPort, SmtpSsl = SmtpSslCheck.IsChecked == true };
    }

    private async void Pruefen_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Disabling the window blocks further clicks during the await, and finally re-enables
            // it even after a validation error.
            StatusText.Text = "Sichere IMAP-Verbindung wird geprüft …"; IsEnabled = false;
            var konto = EingabenLesen();
            var (ungelesen, _) = await emailDienst.PosteingangPruefenAsync(konto, KennwortText.Password);
            StatusText.Text = $"✓ Verbindung sicher hergestellt · {ungelesen} ungelesen";
        }
        catch (Exception ex) { StatusText.Text = "Verbindung fehlgeschlagen: " + ex.Message; }
        finally { IsEnabled = true; }
    }

    private void Speichern_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Ergebnis = EingabenLesen();
            // The password is stored before DialogResult closes the dialog, so a storage failure
            // keeps the dialog open and shows its message.
            WindowsAnmeldedaten.Speichern(Ergebnis.Id, Ergebnis.Benutzername, KennwortText.Password);
            DialogResult = true;
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }
}
