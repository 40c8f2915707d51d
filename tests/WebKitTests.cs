/*
 * Runs WebKit inside the GUI loop to prove two things the app relies on: a page loaded at
 * ResourceScheme.Base can fetch bundled files and post the results back through the 'mdr' script
 * message handler, and a loaded page printed with a PrintOperation set to the file printer writes
 * a PDF. Both tests wait on load and finish signals rather than fixed delays.
 */
using System.Text.Json;
using Xunit;

namespace MarkdownReader.Tests;

public class WebKitTests
{
    [Fact]
    public void ResourcesAreServedToAPageWhoseMessagesAndScriptsComeBack()
    {
        Gui.Run(async () =>
        {
            // Registered before any page loads, so the page's fetches below go through it.
            ResourceScheme.Register();
            var window = Gtk.Window.New();
            var web = WebKit.WebView.New();
            window.SetChild(web);
            window.Present();
            var messages = new List<string>();
            var content = web.GetUserContentManager();
            content.RegisterScriptMessageHandler("mdr", null);
            content.OnScriptMessageReceived += (_, e) => messages.Add(e.Value.ToJson(0) ?? "");
            var loaded = false;
            web.OnLoadChanged += (_, e) => loaded |= e.LoadEvent == WebKit.LoadEvent.Finished;
            // Each fetch resolves to [status, '', text] and a network error to [0, '', message],
            // so all three results arrive in one message, in request order.
            web.LoadHtml("<html><body><h1>Hi</h1><script>"
                + "Promise.all(['agents.json', 'nope.js', '../../agents.json'].map(n => fetch(n).then(r => r.text().then(t => [r.status, '', t]), e => [0, '', String(e)])))"
                + ".then(all => window.webkit.messageHandlers.mdr.postMessage({all}));</script></body></html>", ResourceScheme.Base);
            await Gui.Until(() => loaded && messages.Count > 0);

            var all = JsonDocument.Parse(messages[0]).RootElement.GetProperty("all");
            Assert.Equal(200, all[0][0].GetInt32());
            // The bundled agents.json must parse into exactly the claude and codex entries, in
            // that order.
            Assert.Equal(["claude", "codex"], AgentCatalog.Parse(all[0][2].GetString()).Select(a => a.Id));
            Assert.Equal(404, all[1][0].GetInt32());
            Assert.Equal(200, all[2][0].GetInt32()); // "../../" is folded away by the URL itself

            var value = await web.EvaluateJavascriptAsync("document.querySelector('h1').textContent + (6 * 7)");
            Assert.True(value.IsString());
            Assert.Equal("Hi42", value.ToString());
            Assert.Equal("{\"a\":[1,true]}", (await web.EvaluateJavascriptAsync("({a: [1, true]})")).ToJson(0));
            // A script that throws surfaces as a GLib.GException from the awaited call.
            await Assert.ThrowsAsync<GLib.GException>(() => web.EvaluateJavascriptAsync("noSuchFunction()"));
            window.Destroy();
        });
    }

    [Fact]
    public void APagePrintedThroughPrintOperationLandsAsAPdf()
    {
        var pdf = Path.Combine(TestHome.NewFolder(), "page.pdf");
        Gui.Run(async () =>
        {
            var window = Gtk.Window.New();
            var web = WebKit.WebView.New();
            window.SetChild(web);
            window.Present();
            var loaded = false;
            web.OnLoadChanged += (_, e) => loaded |= e.LoadEvent == WebKit.LoadEvent.Finished;
            web.LoadHtml("<h1>Printed page</h1>", null);
            await Gui.Until(() => loaded);

            var settings = Gtk.PrintSettings.New();
            // The printer is named through gtk40's translations, since the file printer is known
            // by its localised label.
            settings.SetPrinter(GLib.Functions.Dgettext("gtk40", "Print to File"));
            settings.Set("output-file-format", "pdf");
            // output-uri takes a file URI, so the path is turned into one rather than passed as a
            // plain path.
            settings.Set("output-uri", new Uri(pdf).AbsoluteUri);
            var print = WebKit.PrintOperation.New(web);
            print.SetPrintSettings(settings);
            var finished = false;
            string? error = null;
            print.OnFailed += (_, e) => error = e.Error.Message;
            print.OnFinished += (_, _) => finished = true;
            print.Print();
            await Gui.Until(() => finished);
            Assert.Null(error);
            window.Destroy();
        });
        // Read after Gui.Run returns, once the print has finished and the window is gone.
        Assert.StartsWith("%PDF", File.ReadAllText(pdf));
    }
}
