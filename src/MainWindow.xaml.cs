/*
 * Hosts the web front end in a WebView2 control and links it to native code. On load it creates a
 * browser profile under DataDir, maps WebRoot to a virtual host, injects a play shim plus
 * win-api.js into every document, and navigates to app.html. Messages from that host either start
 * playback through the mpv bridge or trigger an HTTP GET, whose result is posted back tagged with
 * the request id. Closing stops the bridge and Closed disposes it.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace EvtaRo;

public partial class MainWindow : Window
{
    private const string VirtualHost = "app.local";
    /// <summary>
    /// One client shared by all native fetches; a request that takes longer than 30 seconds comes
    /// back as an error result.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly MpvBridge _mpv = new();

    public MainWindow()
    {
        InitializeComponent();
        Title = "Altavia";
        Loaded += OnLoaded;
        Closing += OnClosing;
        Closed += OnClosed;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var userData = Path.Combine(AppPaths.DataDir, "webview2");
            Directory.CreateDirectory(userData);

            // A null browser folder selects the installed WebView2 runtime, and the user-data
            // folder keeps cookies and storage between runs.
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await Browser.EnsureCoreWebView2Async(env);

            Browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            Browser.CoreWebView2.Settings.AreDevToolsEnabled = true;
            Browser.CoreWebView2.Settings.IsWebMessageEnabled = true;

            // A request to open a new window is handled by navigating this same view to the target
            // instead.
            Browser.CoreWebView2.NewWindowRequested += (_, arg) =>
            {
                arg.Handled = true;
                Browser.CoreWebView2.Navigate(arg.Uri);
            };

            if (!Directory.Exists(AppPaths.WebRoot))
                throw new DirectoryNotFoundException("Webapp-map niet gevonden: " + AppPaths.WebRoot);

            // Pages loaded from WebRoot get the VirtualHost origin, which is the only source the
            // message handler below accepts.
            Browser.CoreWebView2.SetVirtualHostNameToFolderMapping(
                VirtualHost,
                AppPaths.WebRoot,
                CoreWebView2HostResourceAccessKind.Allow);

            // AltaviaGateNative.play (win-api.js wordt hieronder via host-bestand gelezen)
            await Browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
                (function(){
                  if(window.AltaviaGateNative && window.AltaviaGateNative.play) return;
                  window.AltaviaGateNative = {
                    play:function(json){
                      try{ window.chrome.webview.postMessage({type:'play', json:json}); }catch(_){}
                    }
                  };
                })();
            ");

            // The script is wrapped in a try block so an exception it throws is swallowed, but a
            // missing file aborts startup.
            var winApiPath = Path.Combine(AppPaths.WebRoot, "win-api.js");
            if (!File.Exists(winApiPath))
                throw new FileNotFoundException("win-api.js niet gevonden: " + winApiPath);
            var winApi = await File.ReadAllTextAsync(winApiPath);
            await Browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "(function(){ try{ " + winApi + " }catch(_){} })();");

            Browser.CoreWebView2.WebMessageReceived += (s, ev) =>
            {
                try
                {
                    // Alleen berichten van de eigen webapp; een buitenpagina krijgt geen fetch of speler.
                    if (!ev.Source.StartsWith($"http://{VirtualHost}/", StringComparison.OrdinalIgnoreCase)) return;
                    // Expected shapes are {type:'play', json} and {type:'nativeFetch', id, url};
                    // any other or malformed message ends in an early return or the empty catch.
                    using var doc = JsonDocument.Parse(ev.WebMessageAsJson);
                    var root = doc.RootElement;
                    if (!root.TryGetProperty("type", out var t)) return;
                    var type = t.GetString();
                    if (type == "play")
                    {
                        // A missing json property gives an empty string and nothing plays; a
                        // non-string value throws and is swallowed.
                        var json = root.TryGetProperty("json", out var j) ? j.GetString() ?? "" : "";
                        if (!string.IsNullOrEmpty(json)) _mpv.Play(json);
                    }
                    else if (type == "nativeFetch")
                    {
                        var id = root.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
                        var url = root.TryGetProperty("url", out var urlEl) ? urlEl.GetString() ?? "" : "";
                        // NativeFetch is not awaited, so the handler returns at once and the reply
                        // arrives later, matched by id.
                        if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(url))
                            NativeFetch(id, url);
                    }
                }
                catch { }
            };

            // Navigation comes after the scripts and handler are registered, so the first document
            // already has them.
            Browser.Source = new Uri($"http://{VirtualHost}/app.html");
            _mpv.StartPolling();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Kon Altavia niet starten:\n" + ex.Message, "Altavia", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _mpv.Stop();
    }

    /// <summary>
    /// Sends a GET with a fixed mobile browser User-Agent and replies with ok, the numeric status
    /// and the body text. A network error or timeout instead gives ok=false, status 0, an empty
    /// body and the exception message.
    /// </summary>
    private async Task NativeFetch(string id, string url)
    {
        string result;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (Linux; Android 11; Pixel 5) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36");
            using var resp = await _http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            result = JsonSerializer.Serialize(new
            {
                type = "nativeFetchResult",
                id,
                ok = resp.IsSuccessStatusCode,
                status = (int)resp.StatusCode,
                body,
            });
        }
        catch (Exception ex)
        {
            result = JsonSerializer.Serialize(new
            {
                type = "nativeFetchResult",
                id,
                ok = false,
                status = 0,
                body = "",
                error = ex.Message,
            });
        }
        // Errors while posting, for example once the window has closed, are discarded.
        try
        {
            // WebView2 API is alleen op UI-thread geldig; net-thread → dispatch.
            Browser.Dispatcher.Invoke(() => Browser.CoreWebView2.PostWebMessageAsJson(result));
        }
        catch { }
    }

    private void OnClosed(object? sender, EventArgs e) => _mpv.Dispose();
}
