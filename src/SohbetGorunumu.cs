/*
 * Hosts the school's chat site in a WebView2 panel and bridges it to the main window. Hazirla must
 * be awaited first: it injects the shortcut script, keeps navigation on the site's origin, tracks
 * the login page and loads the site. Until then Cekirdek is null, and every member that needs it
 * does nothing. Site messages reach AnaPencere through IletiGeldi, and outgoing messages go
 * through Gonder. The API helpers send their own HTTP requests and copy the view's cookies so that
 * they act as the logged-in user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TelroDex
{
    /// <summary>
    /// Sohbet bölümü: okulun sohbet sitesi. Site kısayolları, uygulama komutlarını ve temayı
    /// köprüden gönderir; Kod bölümü hesap, kullanım ve anahtarı sitenin çerezleriyle buradan ister.
    /// </summary>
    internal sealed class SohbetGorunumu : Panel
    {
        /// <summary>
        /// Replaced by the site's authority in Hazirla, so the script returns at once on any other
        /// host.
        /// </summary>
        private const string AlanIsareti = "__TELRODEX_ALAN__";
        private const string KopruBetigi = @"
(function () {
  if (location.host !== '" + AlanIsareti + @"') return;
  // Uygulama kısayolları
  var kisayollar = { 'c+n': 'yeni-sohbet', 'cs+n': 'yeni-klasor', 'c+k': 'ara', 'c+o': 'klasor-ac', 'c+1': 'sohbet', 'c+2': 'kod', 'c+,': 'uygulama-ayarlari' };
  window.addEventListener('keydown', function (e) {
    if (!e.ctrlKey || e.altKey || e.metaKey) return;
    var ad = kisayollar[(e.shiftKey ? 'cs+' : 'c+') + e.key.toLowerCase()];
    if (!ad) return;
    e.preventDefault();
    e.stopPropagation();
    window.chrome.webview.postMessage({ kisayol: ad });
  }, true);
})();";
        private readonly AnaPencere pencere;
        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        private readonly CoreWebView2Environment ortam;
        private readonly Uri site = new Uri(Yapilandirma.Sunucu);

        public SohbetGorunumu(AnaPencere pencere, CoreWebView2Environment ortam)
        {
            this.pencere = pencere;
            this.ortam = ortam;
            // Applied at construction and again on every theme change, so the view's empty
            // background follows Tema.Zemin.
            web.DefaultBackgroundColor = Tema.Zemin;
            Controls.Add(web);
            Tema.Degisti += () => web.DefaultBackgroundColor = Tema.Zemin;
        }

        private CoreWebView2 Cekirdek
        {
            get { return web.CoreWebView2; }
        }

        /// <summary>
        /// Compares only the scheme and the authority (host and any non-default port); the path
        /// does not matter.
        /// </summary>
        private bool SitedeMi(Uri u)
        {
            return u.Scheme == site.Scheme && u.Authority == site.Authority;
        }

        public async Task Hazirla()
        {
            await web.EnsureCoreWebView2Async(ortam);
            CoreWebView2 c = Cekirdek;
            c.Settings.IsStatusBarEnabled = false;
            // Added before the first Navigate, so the very first document already gets the bridge
            // script.
            await c.AddScriptToExecuteOnDocumentCreatedAsync(KopruBetigi.Replace(AlanIsareti, site.Authority));
            c.WebMessageReceived += IletiGeldi;
            // Gezinme sitede kalır; başka https adresleri tarayıcıda açılır.
            c.NavigationStarting += (s, e) =>
            {
                Uri u;
                // Addresses that cannot be parsed are cancelled.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) { e.Cancel = true; return; }
                if (SitedeMi(u) || u.Scheme == "about") return;
                e.Cancel = true;
                // Only https addresses leave for the external browser; other schemes are cancelled
                // without opening anything.
                if (u.Scheme == "https") AnaPencere.Ac(u.AbsoluteUri);
            };
            c.NewWindowRequested += (s, e) =>
            {
                // No popup window ever opens in the view: https targets go to the external
                // browser, and everything else is dropped.
                e.Handled = true;
                Uri u;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && u.Scheme == "https") AnaPencere.Ac(u.AbsoluteUri);
            };
            // Sitenin giriş sayfasındayken giriş modu açık, başka yerde kapalı.
            c.SourceChanged += (s, e) =>
            {
                Uri u;
                // True only for the giris path on the site, resolved against the site address in
                // the same way Git does.
                pencere.GirisModu(Uri.TryCreate(c.Source, UriKind.Absolute, out u) && SitedeMi(u)
                    && u.AbsolutePath == new Uri(site, "giris").AbsolutePath);
            };
            c.Navigate(site.AbsoluteUri);
        }

        private void IletiGeldi(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Uri u;
            // Messages from any page outside the site are ignored.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out u) || !SitedeMi(u)) return;
            var ileti = Json.Nesne(e.WebMessageAsJson);
            if (ileti == null) return;
            string kisayol = Json.Metin(ileti, "kisayol");
            object alt;
            // Only one key per message is acted on, checked in the order kisayol, uygulama, tema.
            if (kisayol != null) pencere.Komut(kisayol);
            else if (ileti.TryGetValue("uygulama", out alt) && alt is Dictionary<string, object> uygulama) pencere.UygulamaKomutu(uygulama);
            else if (ileti.TryGetValue("tema", out alt) && alt is Dictionary<string, object> tema) Tema.Ayarla(Json.Mantik(tema, "koyu"), Json.Metin(tema, "ton"));
        }

        private void Gonder(Dictionary<string, object> ileti)
        {
            // Messages sent before Hazirla has finished are dropped.
            if (Cekirdek == null) return;
            Cekirdek.PostWebMessageAsJson(Json.Yaz(ileti));
        }

        public void UygulamaDurumuGonder(Dictionary<string, object> durum)
        {
            Gonder(new Dictionary<string, object> { ["tur"] = "uygulama", ["durum"] = durum });
        }

        public void BolumBildir(string bolum)
        {
            Gonder(new Dictionary<string, object> { ["tur"] = "bolum", ["bolum"] = bolum });
        }

        // -------- sitedeki komutlar --------

        /// <summary>Sitede bu kimlikli öğeye tıklar (chat-new, folder-new, settings-open…).</summary>
        public void DugmeTikla(string kimlik)
        {
            if (Cekirdek == null) return;
            // The id passes through Json.Dizgi before it enters the script; if no element has that
            // id, nothing happens.
            Cekirdek.ExecuteScriptAsync("(function(){var d=document.getElementById(" + Json.Dizgi(kimlik) + "); if(d) d.click();})();");
        }

        public void Ara()
        {
            DugmeTikla("search-open");
        }

        private void Git(string yol)
        {
            // Paths are resolved against the site address, so the empty path used by Yukle loads
            // that address itself.
            if (Cekirdek != null) Cekirdek.Navigate(new Uri(site, yol).AbsoluteUri);
        }

        public void Yukle()
        {
            Git("");
        }

        public void AyarlarBolumu(string ad)
        {
            // The name is escaped as a single path segment, so spaces or slashes in it cannot
            // change the path.
            Git("ayarlar/" + Uri.EscapeDataString(ad));
        }

        public void HesapAyarlari()
        {
            AyarlarBolumu("hesap");
        }

        public void GirisSayfasi()
        {
            Git("giris");
        }

        /// <summary>Sitedeki oturumu kapatır, görünümün çerezlerini siler ve giriş sayfasını açar.</summary>
        public async Task CikisYap()
        {
            // The logout request goes first, while the cookies still exist; if it fails, the
            // cookies are still cleared and the login page still opens.
            try { await Iste(HttpMethod.Post, "cikis", null); }
            catch (Exception e) { Gunluk.Yaz("Çıkış isteği gönderilemedi: " + e.Message); }
            if (Cekirdek == null) return;
            Cekirdek.CookieManager.DeleteAllCookies();
            GirisSayfasi();
        }

        // -------- Kod bölümü için sitenin API'si, oturumdaki kullanıcı olarak --------

        private async Task<(int Durum, string Govde)> Iste(HttpMethod yontem, string yol, string govde)
        {
            // The handler's own cookie store is off, so the Cookie header built by hand below is
            // the one that is sent.
            using (var istemci = new HttpClient(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(30) })
            using (var istek = new HttpRequestMessage(yontem, new Uri(site, yol)))
            {
                if (Cekirdek != null)
                {
                    var cerezler = await Cekirdek.CookieManager.GetCookiesAsync(site.AbsoluteUri);
                    // For example, cookies a=1 and b=2 become 'a=1; b=2'; with no cookies, no
                    // Cookie header is sent.
                    if (cerezler.Count > 0) istek.Headers.Add("Cookie", string.Join("; ", cerezler.Select(c => c.Name + "=" + c.Value)));
                }
                istek.Headers.TryAddWithoutValidation("User-Agent", "TelroDex-Windows/" + Yapilandirma.Surum);
                if (govde != null) istek.Content = new StringContent(govde, Encoding.UTF8, "application/json");
                using (var yanit = await istemci.SendAsync(istek))
                    return ((int)yanit.StatusCode, await yanit.Content.ReadAsStringAsync());
            }
        }

        /// <summary>Oturum yoksa ya da siteye ulaşılamazsa null.</summary>
        private async Task<Dictionary<string, object>> NesneIste(string yol)
        {
            try
            {
                var yanit = await Iste(HttpMethod.Get, yol, null);
                // Any status other than 200, including a missing login, gives null.
                return yanit.Durum == 200 ? Json.Nesne(yanit.Govde) : null;
            }
            catch (Exception e)
            {
                Gunluk.Yaz(yol + " okunamadı: " + e.Message);
                return null;
            }
        }

        public Task<Dictionary<string, object>> HesapBilgisi()
        {
            return NesneIste("api/hesap");
        }

        public Task<Dictionary<string, object>> KullanimBilgisi()
        {
            return NesneIste("api/kullanim");
        }

        public async Task<string> OturumKullanicisi()
        {
            return Json.Metin(await HesapBilgisi(), "kullanici");
        }

        /// <summary>Oturumdaki kullanıcıya yeni API anahtarı: {key}; oturum yoksa {hata: "giris-yok"}.</summary>
        public async Task<Dictionary<string, object>> AnahtarOlustur(string ad)
        {
            try
            {
                var yanit = await Iste(HttpMethod.Post, "api/anahtar", Json.Yaz(new Dictionary<string, object> { ["ad"] = ad }));
                // 401 is the only status mapped to the giris-yok code.
                if (yanit.Durum == 401) return new Dictionary<string, object> { ["hata"] = "giris-yok" };
                var nesne = Json.Nesne(yanit.Govde);
                if (yanit.Durum == 200 && nesne != null) return nesne;
                // The server's own hata text is preferred; otherwise, for example with status 500,
                // the message includes the status code.
                return new Dictionary<string, object> { ["hata"] = Json.Metin(nesne, "hata") ?? "Anahtar alınamadı (" + yanit.Durum + ")." };
            }
            catch (Exception e)
            {
                return new Dictionary<string, object> { ["hata"] = "Siteye ulaşılamadı: " + e.Message };
            }
        }

        /// <summary>Yeni görev fikirleri; iki değer de JSON metni olarak gelir.</summary>
        public async Task<object> FikirUret(string onceki, string basliklar)
        {
            try
            {
                // Both arguments are inserted as raw JSON without quoting, so they must already be
                // valid JSON: onceki [] and basliklar ["a"] give {"onceki":[],"basliklar":["a"]}.
                var yanit = await Iste(HttpMethod.Post, "api/fikir", "{\"onceki\":" + onceki + ",\"basliklar\":" + basliklar + "}");
                // Whatever JSON value the site sent is returned as Json.Oku parsed it.
                return yanit.Durum == 200 ? Json.Oku(yanit.Govde) : null;
            }
            catch (Exception e)
            {
                Gunluk.Yaz("Fikir üretilemedi: " + e.Message);
                return null;
            }
        }
    }
}
