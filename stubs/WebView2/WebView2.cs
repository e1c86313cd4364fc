// Yerine geçen: Edge WebView2 çalışma zamanı (bir tarayıcı motoru) burada yok. Bu dosya
// Microsoft.Web.WebView2.Core ve .WinForms ad alanlarından yalnız TelroDex'in çağırdığı
// üyeleri, gerçek adları ve imzalarıyla verir. Hiçbir şey çizmez: denetim bulunduğu adresi
// yazar. Gezinme NavigationStarting'i çalıştırır ve Cancel'a uyar; eklenen ve çalıştırılan
// betikler, sayfaya gönderilen iletiler saklanır; çerezler ortamındır, iki görünüm paylaşır.
// Deneme ve testler için sayfanın yerine ileti gönderebilir (SayfadanGonder) ve programın
// sayfaya gönderdiklerini okuyabilir (Gonderilenler). Yalnız Windows dışında derlenir.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal readonly CoreWebView2CookieManager Cerezler = new CoreWebView2CookieManager();

        public string UserDataFolder { get; private set; }

        /// <summary>
        /// Empty here; in WebView2 it sets the folder that the loader DLL is taken from.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath)
        {
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // This never fails and ignores the browser folder and options, unlike WebView2, which
            // throws WebView2RuntimeNotFoundException when no runtime is found.
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2Cookie
    {
        public string Name { get; internal set; }
        public string Value { get; set; }
        public string Domain { get; internal set; }
        public string Path { get; internal set; }
    }

    public class CoreWebView2CookieManager
    {
        private readonly List<CoreWebView2Cookie> cerezler = new List<CoreWebView2Cookie>();

        public CoreWebView2Cookie CreateCookie(string name, string value, string Domain, string Path)
        {
            return new CoreWebView2Cookie { Name = name, Value = value, Domain = Domain, Path = Path };
        }

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            lock (cerezler)
            {
                cerezler.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
                cerezler.Add(cookie);
            }
        }

        /// <summary>Adresin alan adına ve yoluna uyan çerezler.</summary>
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            var u = new Uri(uri);
            lock (cerezler)
                return Task.FromResult(cerezler.Where(c =>
                    (u.Host == c.Domain.TrimStart('.') || u.Host.EndsWith("." + c.Domain.TrimStart('.')))
                    && u.AbsolutePath.StartsWith(string.IsNullOrEmpty(c.Path) ? "/" : c.Path)).ToList());
        }

        public void DeleteAllCookies()
        {
            lock (cerezler) cerezler.Clear();
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
        public bool IsNewDocument { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        private readonly List<string> eklenenBetikler = new List<string>();
        private readonly List<string> calistirilanBetikler = new List<string>();
        private readonly List<string> gonderilenler = new List<string>();
        private readonly Dictionary<string, string> sanalAlanlar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager => Environment.Cerezler;
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            // Handlers run synchronously inside Navigate, unlike WebView2, where navigation and
            // its events happen after Navigate has returned.
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            Source = uri;
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs { IsNewDocument = true });
        }

        public void NavigateToString(string htmlContent)
        {
            // The HTML is ignored and about:blank is loaded, unlike WebView2, which shows the
            // given HTML.
            Navigate("about:blank");
        }

        public void Reload()
        {
            Navigate(Source);
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            sanalAlanlar[hostName] = folderPath;
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            eklenenBetikler.Add(javaScript);
            return Task.FromResult(eklenenBetikler.Count.ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            calistirilanBetikler.Add(javaScript);
            // Nothing runs and the result is always the string "null", unlike WebView2, which runs
            // the script in the page and returns its result as JSON.
            return Task.FromResult("null");
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            gonderilenler.Add(webMessageAsJson);
        }

        // -------- deneme ve testler için: sayfanın tarafı --------

        /// <summary>Sayfa bir ileti gönderir gibi; kaynak bulunulan adrestir.</summary>
        public void SayfadanGonder(string json)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = json });
        }

        /// <summary>Sayfa yeni pencere ister gibi.</summary>
        public void YeniPencereIste(string uri)
        {
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri });
        }

        public IReadOnlyList<string> Gonderilenler => gonderilenler;
        public IReadOnlyList<string> EklenenBetikler => eklenenBetikler;
        public IReadOnlyList<string> CalistirilanBetikler => calistirilanBetikler;

        /// <summary>Sanal alan adının eşlendiği klasör; yoksa null.</summary>
        public string SanalKlasor(string hostName) => sanalAlanlar.TryGetValue(hostName, out string k) ? k : null;
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(environment ?? new CoreWebView2Environment());
                CoreWebView2.SourceChanged += delegate { Invalidate(); };
            }
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, ClientRectangle,
                DefaultBackgroundColor.GetBrightness() < 0.5f ? Color.White : Color.Black,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
