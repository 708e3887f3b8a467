/*
 * Talks to the mail servers of one account at a time with MailKit: reads the inbox and the sent
 * folder over IMAP, loads, marks and deletes messages by their IMAP UID, and sends over SMTP with a
 * copy into the sent folder. Every call opens its own connection and closes it again. The SSL flag
 * of a server chooses TLS from the start, otherwise STARTTLS, so the connection is always
 * encrypted; certificates are checked as MailKit does by default. Errors reach the caller.
 */
using DalmeMex.Models;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using System.Net;
using System.Text.RegularExpressions;

namespace DalmeMex.Services;

public sealed class EmailDienst
{
    /// <summary>
    /// The number of unread inbox messages and the previews of the whole inbox.
    /// </summary>
    public Task<(int Ungelesen, List<EmailVorschau> Vorschau)> PosteingangPruefenAsync(EmailKonto konto, string passwort)
        => MitPostfachAsync(konto, passwort, async client =>
        {
            var vorschau = await VorschauLadenAsync(client.Inbox, false);
            return (vorschau.Count(x => x.Ungelesen), vorschau);
        });

    public Task<List<EmailVorschau>> GesendeteNachrichtenPruefenAsync(EmailKonto konto, string passwort)
        => MitPostfachAsync(konto, passwort, client => VorschauLadenAsync(GesendetOrdner(client), true));

    /// <summary>
    /// Loads from the sent folder when istGesendet is set, otherwise from the inbox, where the
    /// message is then marked read on the server.
    /// </summary>
    public Task<EmailInhalt> NachrichtLadenAsync(EmailKonto konto, string passwort, uint nachrichtenId, bool istGesendet)
        => MitPostfachAsync(konto, passwort, async client =>
        {
            var ordner = istGesendet ? GesendetOrdner(client) : client.Inbox;
            await ordner.OpenAsync(istGesendet ? FolderAccess.ReadOnly : FolderAccess.ReadWrite);
            var uid = new UniqueId(nachrichtenId);
            var nachricht = await ordner.GetMessageAsync(uid);
            if (!istGesendet) await ordner.AddFlagsAsync(uid, MessageFlags.Seen, true);
            var html = nachricht.HtmlBody;
            var text = nachricht.TextBody ?? (html == null ? "" : HtmlAlsText(html));
            return new EmailInhalt(
                nachricht.From.ToString(),
                string.Join(", ", nachricht.To.Concat(nachricht.Cc)),
                nachricht.Subject ?? "",
                Zeitpunkt(nachricht.Date),
                html ?? text,
                html != null,
                text);
        });

    public Task NachrichtenAlsGelesenMarkierenAsync(EmailKonto konto, string passwort, IEnumerable<uint> ids)
        => MitPostfachAsync(konto, passwort, async client =>
        {
            await client.Inbox.OpenAsync(FolderAccess.ReadWrite);
            await client.Inbox.AddFlagsAsync(Uids(ids), MessageFlags.Seen, true);
            return true;
        });

    public Task NachrichtLoeschenAsync(EmailKonto konto, string passwort, uint nachrichtenId)
        => NachrichtenLoeschenAsync(konto, passwort, [nachrichtenId]);

    /// <summary>
    /// Deletes for good: the messages get \Deleted and only these are expunged (MailKit keeps other
    /// messages marked \Deleted where the server lacks UIDPLUS).
    /// </summary>
    public Task NachrichtenLoeschenAsync(EmailKonto konto, string passwort, IEnumerable<uint> ids)
        => MitPostfachAsync(konto, passwort, async client =>
        {
            var uids = Uids(ids);
            await client.Inbox.OpenAsync(FolderAccess.ReadWrite);
            await client.Inbox.AddFlagsAsync(uids, MessageFlags.Deleted, true);
            await client.Inbox.ExpungeAsync(uids);
            return true;
        });

    /// <summary>
    /// Sends over SMTP, then stores a read copy in the sent folder. Returns false when there is no
    /// sent folder or storing the copy failed; the mail itself has been sent then. MailKit leaves the
    /// Bcc header out of what it transmits, so only the copy in the sender's own folder keeps it.
    /// </summary>
    public async Task<bool> SendenAsync(EmailKonto konto, string passwort, IEnumerable<string> empfaenger, IEnumerable<string> cc, IEnumerable<string> bcc,
        string betreff, string text, string html, IEnumerable<string> anhaenge)
    {
        var nachricht = new MimeMessage { Subject = betreff };
        nachricht.From.Add(new MailboxAddress(konto.Anzeigename, konto.EmailAdresse));
        nachricht.To.AddRange(empfaenger.Select(MailboxAddress.Parse));
        nachricht.Cc.AddRange(cc.Select(MailboxAddress.Parse));
        nachricht.Bcc.AddRange(bcc.Select(MailboxAddress.Parse));
        var inhalt = new BodyBuilder { TextBody = text, HtmlBody = html };
        foreach (var anhang in anhaenge) await inhalt.Attachments.AddAsync(anhang);
        nachricht.Body = inhalt.ToMessageBody();

        using (var smtp = new SmtpClient())
        {
            await smtp.ConnectAsync(konto.SmtpServer, konto.SmtpPort, Sicherheit(konto.SmtpSsl));
            await smtp.AuthenticateAsync(konto.Benutzername, passwort);
            await smtp.SendAsync(nachricht);
            await smtp.DisconnectAsync(true);
        }

        try
        {
            return await MitPostfachAsync(konto, passwort, async client =>
            {
                await GesendetOrdner(client).AppendAsync(nachricht, MessageFlags.Seen);
                return true;
            });
        }
        catch { return false; }
    }

    private static SecureSocketOptions Sicherheit(bool ssl)
        => ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;

    private static async Task<T> MitPostfachAsync<T>(EmailKonto konto, string passwort, Func<ImapClient, Task<T>> aktion)
    {
        using var client = new ImapClient();
        await client.ConnectAsync(konto.ImapServer, konto.ImapPort, Sicherheit(konto.ImapSsl));
        await client.AuthenticateAsync(konto.Benutzername, passwort);
        var ergebnis = await aktion(client);
        await client.DisconnectAsync(true);
        return ergebnis;
    }

    /// <summary>
    /// Finds the folder that the server marks as \Sent; a server that marks no folder, or cannot
    /// mark folders at all, gives an error that the caller shows.
    /// </summary>
    private static IMailFolder GesendetOrdner(ImapClient client)
        => client.GetFolder(SpecialFolder.Sent) ?? throw new InvalidOperationException("Der Anbieter nennt keinen Ordner ‚Gesendet‘.");

    /// <summary>
    /// Previews of the whole folder, newest first, read-only so that no flag changes.
    /// </summary>
    private static async Task<List<EmailVorschau>> VorschauLadenAsync(IMailFolder ordner, bool istGesendet)
    {
        await ordner.OpenAsync(FolderAccess.ReadOnly);
        var nachrichten = await ordner.FetchAsync(0, -1, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Flags);
        return nachrichten.OrderByDescending(x => x.Date)
            .Select(x => new EmailVorschau(
                x.UniqueId.Id,
                x.Envelope!.From.ToString(),
                x.Envelope.Subject ?? "",
                Zeitpunkt(x.Date),
                !x.Flags.GetValueOrDefault().HasFlag(MessageFlags.Seen)) { IstGesendet = istGesendet })
            .ToList();
    }

    /// <summary>
    /// Turns HTML into plain text. br and the closing tags of p, div, li and h1 to h6 become line
    /// breaks, all other tags become spaces, and entities are decoded with non-breaking spaces
    /// turned into normal ones. For example, "&lt;p&gt;A&amp;amp;B&lt;/p&gt;&lt;p&gt;C&lt;/p&gt;"
    /// gives "A&amp;B\n C".
    /// </summary>
    public static string HtmlAlsText(string html)
    {
        var ohneBlockUmbrueche = Regex.Replace(html, @"<(br\s*/?|/p|/div|/li|/h[1-6])[^>]*>", "\n", RegexOptions.IgnoreCase);
        var ohneTags = Regex.Replace(ohneBlockUmbrueche, @"<[^>]+>", " ");
        return WebUtility.HtmlDecode(ohneTags).Replace("\u00A0", " ").Trim();
    }

    private static List<UniqueId> Uids(IEnumerable<uint> ids) => ids.Select(x => new UniqueId(x)).ToList();

    /// <summary>
    /// Local time as year-month-day and 24-hour time, so that sorting the texts, as the main window
    /// does after a restore from the trash, sorts by time.
    /// </summary>
    private static string Zeitpunkt(DateTimeOffset datum) => datum.LocalDateTime.ToString("yyyy-MM-dd HH:mm");
}
