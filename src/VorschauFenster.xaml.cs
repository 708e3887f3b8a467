/*
 * Shows one message: the constructor fills the header and keeps the bodies, and the Loaded handler
 * starts the embedded browser, locks it down and renders the body. Inside the browser, http and
 * https loads are stopped, and user-initiated links go to ExternenLinkOeffnen, which asks before
 * opening them externally. If setup fails, the plain text appears in a read-only box instead.
 */
using System;
using System.Windows;
using System.IO;
using System.Net;
using Microsoft.Web.WebView2.Core;

namespace DalmeMex;

public partial class VorschauFenster : Window
{
    private readonly string html;
    private readonly string klartext;

    /// <summary>
    /// Rendering waits for Loaded because the browser core starts asynchronously, so html and
    /// klartext are only stored here.
    /// </summary>
    public VorschauFenster(string betreff, string absender, string empfaenger, string html, string klartext)
    {
        InitializeComponent();
        Title = string.IsNullOrWhiteSpace(betreff) ? "E-Mail-Vorschau" : $"Vorschau · {betreff}";
        KopfText.Text = $"Von: {absender}\nAn: {empfaenger}\nBetreff: {betreff}";
        this.html = html;
        this.klartext = klartext;
        Loaded += VorschauFenster_Loaded;
    }

    private async void VorschauFenster_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await VorschauBrowser.EnsureCoreWebView2Async();
            var web = VorschauBrowser.CoreWebView2;
            web.Settings.IsScriptEnabled = false;
            web.Settings.AreDevToolsEnabled = false;
            web.Settings.AreHostObjectsAllowed = false;
            web.Settings.IsWebMessageEnabled = false;
            web.Settings.AreDefaultScriptDialogsEnabled = false;
            web.Settings.IsStatusBarEnabled = false;
            // The "*" filter sends every resource request of every kind to the handler below.
            web.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            web.WebResourceRequested += (_, args) =>
            {
                // Other schemes pass untouched, while http and https get an empty 403, so a remote
                // image in the mail never loads.
                if (!args.Request.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    && !args.Request.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                args.Response = web.Environment.CreateWebResourceResponse(Stream.Null, 403, "Blockiert", "Content-Type: text/plain");
            };
            web.NavigationStarting += (_, args) =>
            {
                // Every http(s) navigation is cancelled so the preview stays on the message, and
                // only user-initiated ones are offered for opening.
                if (args.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || args.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    args.Cancel = true;
                    if (args.IsUserInitiated)
                    {
                        ExternenLinkOeffnen(args.Uri);
                    }
                }
            };
            web.NewWindowRequested += (_, args) =>
            {
                // Marking it handled stops the new window, and the address takes the same
                // confirmation path as a clicked link.
                args.Handled = true;
                if (args.IsUserInitiated)
                {
                    ExternenLinkOeffnen(args.Uri);
                }
            };
            // Blank HTML falls back to the plain text, encoded so that a "<" shows literally, in a
            // pre-wrap body that keeps its line breaks.
            web.NavigateToString(string.IsNullOrWhiteSpace(html)
                ? "<html><body style='font-family:Segoe UI,Arial,sans-serif;padding:24px;white-space:pre-wrap'>" + WebUtility.HtmlEncode(klartext) + "</body></html>"
                : html);
        }
        catch
        {
            // Any exception from initialization or navigation lands here.
            VorschauBrowser.Visibility = Visibility.Collapsed;
            FehlerText.Visibility = Visibility.Visible;
            FehlerText.Text = klartext;
        }
    }

    private void ExternenLinkOeffnen(string adresse)
    {
        // The raw browser string is parsed again, and anything not an absolute http or https
        // address is refused.
        if (!Uri.TryCreate(adresse, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            MessageBox.Show(this, "Dieser Linktyp wird aus Sicherheitsgründen nicht geöffnet.", "Link blockiert", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The default is No, so pressing Enter declines.
        var ergebnis = MessageBox.Show(this,
            $"Möchtest du diesen Link im Standardbrowser öffnen?\n\nWebseite: {uri.Host}\nAdresse: {uri.AbsoluteUri}\n\nÖffne Links nur, wenn du Absender und Zielseite vertraust.",
            "Externen Link öffnen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        if (ergebnis != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // UseShellExecute hands the address to the system's default handler; a failure is
            // shown, not thrown.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Der Link konnte nicht geöffnet werden:\n" + ex.Message, "Link öffnen", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Schliessen_Click(object sender, RoutedEventArgs e) => Close();
}
