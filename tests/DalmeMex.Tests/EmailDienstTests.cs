/*
 * Drives EmailDienst against the real Dovecot and Postfix servers that tests/mailserver/start.sh
 * runs on localhost, with the users alice, bob, carol and dave. Every test works on messages with
 * a subject of its own, so the tests do not depend on what the mailboxes held before. The class
 * runs its tests one after another.
 */
using DalmeMex.Models;
using DalmeMex.Services;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace DalmeMex.Tests;

public sealed class EmailDienstTests
{
    /// <summary>
    /// EmailDienst keeps no fields and every call opens its own connection, so one instance serves
    /// all tests of the class.
    /// </summary>
    private readonly EmailDienst dienst = new();

    private static EmailKonto Konto(string name, bool ssl = true) => new()
    {
        Anzeigename = name, EmailAdresse = name + "@localhost", Benutzername = name,
        ImapServer = "localhost", ImapPort = ssl ? 10993 : 10143, ImapSsl = ssl,
        SmtpServer = "localhost", SmtpPort = ssl ? 10465 : 10587, SmtpSsl = ssl
    };

    /// <summary>
    /// Every user's password is derived from the name, so bob logs in with geheim-bob. The
    /// wrong-password test relies on "falsch" differing from all of these.
    /// </summary>
    private static string Kennwort(string name) => "geheim-" + name;

    /// <summary>
    /// The N format gives 32 hex digits without dashes, so a subject reads like "Kopie " followed
    /// by those digits. Exact matches on it then find only this run's message.
    /// </summary>
    private static string NeuerBetreff(string art) => $"{art} {Guid.NewGuid():N}";

    /// <summary>
    /// Works on a user's mailbox directly, past EmailDienst, to set up and inspect messages.
    /// </summary>
    private static async Task<T> MitPostfachAsync<T>(string name, Func<ImapClient, Task<T>> aktion)
    {
        using var client = new ImapClient();
        // Always uses the implicit TLS port, whatever account settings the test under way passes
        // to EmailDienst.
        await client.ConnectAsync("localhost", 10993, SecureSocketOptions.SslOnConnect);
        await client.AuthenticateAsync(name, Kennwort(name));
        var ergebnis = await aktion(client);
        await client.DisconnectAsync(true);
        return ergebnis;
    }

    /// <summary>
    /// Puts an unread message straight into the inbox and returns its UID.
    /// </summary>
    private static Task<uint> AblegenAsync(string name, string betreff, string? html = null, DateTimeOffset? datum = null)
    {
        // An explicit datum lets a test control where the message sorts in the previews, which
        // order by date, newest first.
        var nachricht = new MimeMessage { Subject = betreff, Date = datum ?? DateTimeOffset.Now };
        nachricht.From.Add(new MailboxAddress("Erika Muster", "erika@localhost"));
        nachricht.To.Add(MailboxAddress.Parse(name + "@localhost"));
        // With html given, the message has a single text/html part and no text/plain part, so
        // EmailDienst has to derive the text version itself.
        nachricht.Body = new TextPart(html == null ? "plain" : "html") { Text = html ?? "Hallo" };
        // Appending with no flags leaves the message unread. The UID comes from the server's
        // reply, and .Value throws InvalidOperationException when the server reports none.
        return MitPostfachAsync(name, async client => (await client.Inbox.AppendAsync(nachricht, MessageFlags.None))!.Value.Id);
    }

    /// <summary>
    /// Fetches the full MimeMessage so that tests can check what the previews and EmailInhalt leave
    /// out, such as the Bcc header, attachments and raw headers.
    /// </summary>
    private static Task<MimeMessage> RohLadenAsync(string name, uint id) => MitPostfachAsync(name, async client =>
    {
        await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
        return await client.Inbox.GetMessageAsync(new UniqueId(id));
    });

    private async Task<List<EmailVorschau>> PosteingangAsync(string name, bool ssl = true)
        => (await dienst.PosteingangPruefenAsync(Konto(name, ssl), Kennwort(name))).Vorschau;

    /// <summary>
    /// Postfix delivers in the background, so this asks the inbox again until the subject shows.
    /// </summary>
    private async Task<EmailVorschau> ErwartenAsync(string name, string betreff, bool ssl = true)
    {
        // 150 tries with 200 ms pauses wait about 30 seconds plus the time each check takes, then
        // give up with a TimeoutException.
        for (var versuch = 0; versuch < 150; versuch++)
        {
            // Each try goes through EmailDienst and so opens a fresh IMAP connection, which sees
            // messages delivered since the last try.
            var treffer = (await PosteingangAsync(name, ssl)).FirstOrDefault(x => x.Betreff == betreff);
            if (treffer != null) return treffer;
            await Task.Delay(200);
        }
        throw new TimeoutException($"'{betreff}' did not reach {name}");
    }

    [Fact]
    public async Task Senden_ErreichtAnCcUndBccMitAnhangUndVerbirgtBcc()
    {
        var betreff = NeuerBetreff("Rundschreiben");
        var anhang = Path.Combine(Path.GetTempPath(), $"anhang-{Guid.NewGuid():N}.txt");
        await File.WriteAllTextAsync(anhang, "Inhalt des Anhangs");

        // True here means the mail was sent and the copy was also stored in alice's sent folder.
        var gespeichert = await dienst.SendenAsync(Konto("alice"), Kennwort("alice"), ["bob@localhost"], ["carol@localhost"], ["dave@localhost"],
            betreff, "Hallo als Text", "<p>Hallo als <b>HTML</b></p>", [anhang]);

        Assert.True(gespeichert);
        foreach (var name in new[] { "bob", "carol", "dave" })
        {
            var vorschau = await ErwartenAsync(name, betreff);
            Assert.True(vorschau.Ungelesen);
            Assert.Contains("alice@localhost", vorschau.Absender);
            var roh = await RohLadenAsync(name, vorschau.NachrichtenId);
            // Each delivered copy, including dave's, must lack the Bcc header.
            Assert.Empty(roh.Bcc);
            // Exactly one attachment must arrive, as a MimePart, under the file name of the path
            // without its folder.
            var datei = Assert.IsAssignableFrom<MimePart>(Assert.Single(roh.Attachments));
            Assert.Equal(Path.GetFileName(anhang), datei.FileName);
            using var inhalt = new StreamReader(datei.Content!.Open());
            Assert.Equal("Inhalt des Anhangs", await inhalt.ReadToEndAsync());
            // Only the To and Cc recipients are checked, as they must not learn of the blind copy
            // from any header.
            if (name != "dave") Assert.DoesNotContain("dave@localhost", roh.Headers.ToString());
        }

        // Opening a message with both alternatives shows the HTML and keeps the text part.
        var beiBob = await ErwartenAsync("bob", betreff);
        // Passing false opens bob's inbox read-write, so this also marks the message read there.
        var mail = await dienst.NachrichtLadenAsync(Konto("bob"), Kennwort("bob"), beiBob.NachrichtenId, false);
        Assert.True(mail.IstHtml);
        Assert.Contains("<b>HTML</b>", mail.Inhalt);
        // Trim removes the line ending that the text part may carry after "Hallo als Text".
        Assert.Equal("Hallo als Text", mail.TextAlternative.Trim());
        Assert.Equal(betreff, mail.Betreff);
        Assert.Contains("bob@localhost", mail.Empfaenger);
        Assert.Contains("carol@localhost", mail.Empfaenger);
        // Empfaenger joins only To and Cc, so the Bcc recipient never appears in it.
        Assert.DoesNotContain("dave@localhost", mail.Empfaenger);
    }

    [Fact]
    public async Task Senden_LegtGeleseneKopieInGesendetAb()
    {
        var betreff = NeuerBetreff("Kopie");

        Assert.True(await dienst.SendenAsync(Konto("alice"), Kennwort("alice"), ["bob@localhost"], [], [], betreff, "Text", "<p>Text</p>", []));

        var gesendet = await dienst.GesendeteNachrichtenPruefenAsync(Konto("alice"), Kennwort("alice"));
        // Single with the predicate also proves the copy was stored only once.
        var kopie = Assert.Single(gesendet, x => x.Betreff == betreff);
        Assert.True(kopie.IstGesendet);
        // The copy was appended with the Seen flag, so it must not show as unread.
        Assert.False(kopie.Ungelesen);
        Assert.All(gesendet, x => Assert.True(x.IstGesendet));
        var mail = await dienst.NachrichtLadenAsync(Konto("alice"), Kennwort("alice"), kopie.NachrichtenId, true);
        Assert.Equal(betreff, mail.Betreff);
        Assert.Contains("bob@localhost", mail.Empfaenger);
    }

    [Fact]
    public async Task Senden_OhneErreichbarenImapServer_MeldetFehlendeKopieStattFehler()
    {
        var betreff = NeuerBetreff("Ohne Kopie");
        var konto = Konto("alice");
        // SMTP still uses its working port; only the IMAP connection for the copy fails, and
        // SendenAsync catches that.
        konto.ImapPort = 10999;

        Assert.False(await dienst.SendenAsync(konto, Kennwort("alice"), ["bob@localhost"], [], [], betreff, "Text", "<p>Text</p>", []));
        // The mail must still reach bob although the copy could not be stored.
        await ErwartenAsync("bob", betreff);
    }

    [Fact]
    public async Task NachrichtLaden_ZeigtHtmlMitTextfassungUndMarkiertGelesen()
    {
        var betreff = NeuerBetreff("Nur HTML");
        // The input is traced through HtmlAlsText: </p>, <br> and </div> become line breaks, the
        // other tags become spaces, and &amp; decodes to &. Splitting on line breaks, trimming and
        // dropping empty entries then leaves the three lines checked below.
        var html = "<html><body><p>Hallo Carol &amp; Co</p><div>zweite Zeile<br>dritte Zeile</div></body></html>";
        var id = await AblegenAsync("carol", betreff, html);
        Assert.True((await PosteingangAsync("carol")).Single(x => x.NachrichtenId == id).Ungelesen);

        var mail = await dienst.NachrichtLadenAsync(Konto("carol"), Kennwort("carol"), id, false);

        Assert.True(mail.IstHtml);
        // With an HTML body present, Inhalt is that HTML itself; Trim only drops the line ending
        // the part may add.
        Assert.Equal(html, mail.Inhalt.Trim());
        Assert.Equal(["Hallo Carol & Co", "zweite Zeile", "dritte Zeile"],
            mail.TextAlternative.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        Assert.Contains("erika@localhost", mail.Absender);
        // Loading from the inbox set \Seen on the server, so a fresh preview shows it read.
        Assert.False((await PosteingangAsync("carol")).Single(x => x.NachrichtenId == id).Ungelesen);
    }

    [Fact]
    public async Task AlsGelesenMarkieren_SetztNurDieGenanntenAufGelesen()
    {
        // The later message is dated a day earlier, so it must come after the first in the list.
        var markiert = await AblegenAsync("dave", NeuerBetreff("Markiert"));
        var unberuehrt = await AblegenAsync("dave", NeuerBetreff("Unberührt"), datum: DateTimeOffset.Now.AddDays(-1));

        // Only markiert is passed, so the other message must stay unread.
        await dienst.NachrichtenAlsGelesenMarkierenAsync(Konto("dave"), Kennwort("dave"), new HashSet<uint> { markiert });

        var (ungelesen, liste) = await dienst.PosteingangPruefenAsync(Konto("dave"), Kennwort("dave"));
        Assert.False(liste.Single(x => x.NachrichtenId == markiert).Ungelesen);
        Assert.True(liste.Single(x => x.NachrichtenId == unberuehrt).Ungelesen);
        // The unread count is computed from the same previews that the list holds.
        Assert.Equal(liste.Count(x => x.Ungelesen), ungelesen);
        Assert.True(liste.FindIndex(x => x.NachrichtenId == markiert) < liste.FindIndex(x => x.NachrichtenId == unberuehrt));
    }

    [Fact]
    public async Task Loeschen_EntferntMehrereUndEinzelneDauerhaftVomServer()
    {
        var ids = new List<uint>();
        // Four messages let the test cover a batch of two, a single deletion and one message that
        // must survive.
        for (var i = 0; i < 4; i++) ids.Add(await AblegenAsync("bob", NeuerBetreff("Löschen")));

        await dienst.NachrichtenLoeschenAsync(Konto("bob"), Kennwort("bob"), new HashSet<uint> { ids[0], ids[1] });
        await dienst.NachrichtLoeschenAsync(Konto("bob"), Kennwort("bob"), ids[2]);

        // SEARCH ALL also lists messages flagged \Deleted but not yet expunged, so a missing UID
        // shows the message is really gone.
        var uebrig = await MitPostfachAsync("bob", async client =>
        {
            await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
            return (await client.Inbox.SearchAsync(MailKit.Search.SearchQuery.All)).Select(x => x.Id).ToList();
        });
        Assert.DoesNotContain(ids[0], uebrig);
        Assert.DoesNotContain(ids[1], uebrig);
        Assert.DoesNotContain(ids[2], uebrig);
        // The fourth message surviving shows the expunge touched only the UIDs it was given.
        Assert.Contains(ids[3], uebrig);
    }

    [Fact]
    public async Task StartTls_SendetUndRuftAbOhneSslVonBeginn()
    {
        var betreff = NeuerBetreff("STARTTLS");

        // With ssl false, both the SMTP send and alice's copy go over STARTTLS.
        Assert.True(await dienst.SendenAsync(Konto("alice", ssl: false), Kennwort("alice"), ["bob@localhost"], [], [], betreff, "Text", "<p>Text</p>", []));

        // Waiting with ssl false makes bob's inbox checks use STARTTLS on IMAP too.
        Assert.True((await ErwartenAsync("bob", betreff, ssl: false)).Ungelesen);
    }

    [Fact]
    public async Task FalschesKennwort_WirftBeiImapUndSmtp()
    {
        // The IMAP login fails inside MitPostfachAsync, and the exception reaches the caller
        // unchanged.
        await Assert.ThrowsAsync<AuthenticationException>(() => dienst.PosteingangPruefenAsync(Konto("bob"), "falsch"));
        // SMTP authentication comes before the try block in SendenAsync, so the failure is thrown
        // rather than turned into false, and nothing is sent.
        await Assert.ThrowsAsync<AuthenticationException>(() =>
            dienst.SendenAsync(Konto("alice"), "falsch", ["bob@localhost"], [], [], "Nie", "Text", "<p>Text</p>", []));
    }
}
