/*
 * Hosts the code workspace web interface in a WebView2 panel and connects it to the native side of
 * the application. Hazirla maps a local folder to a virtual host, loads its index.html, and
 * injects a bridge script that gives the page a promise-based request channel and forwards Ctrl
 * shortcuts. Page requests arrive in IletiGeldi, which dispatches on the islem field and answers
 * through Yanitla using the request's id. Unrequested updates go through Gonder, which posts only
 * after the page has sent hazir. Change events from the server, key vault, installer and
 * preferences all lead to AyarlariGonder, which pushes a fresh DurumBilgisi snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TelroDex
{
    /// <summary>
    /// A Panel holding one WebView2. The hazirlandi and sayfaHazir flags gate every call that
    /// touches the page, so calls made before IlkAcilis completes have no effect on it.
    /// </summary>
    internal sealed class KodGorunumu : Panel
    {
        /// <summary>
        /// Injected into every document, but it returns at once on any host other than the virtual
        /// host, so outside pages never receive the bridge. Each outgoing call gets an increasing
        /// id and a pending promise in bekleyen. A reply carrying yanit with that id settles the
        /// promise, and rejects it when hata is set. A message carrying ileti instead is passed to
        /// window.KOD.ileti, if the page defined it. The keydown listener runs in the capture phase
        /// and builds keys like 'cs+n' for Ctrl+Shift+N. It posts only mapped shortcuts and
        /// swallows their key events.
        /// </summary>
        private const string KopruBetigi = @"
(function () {
  if (location.hostname !== 'kod.telrodex.yerel') return;
  var bekleyen = {}, sira = 0;
  window.chrome.webview.addEventListener('message', function (e) {
    var m = e.data;
    if (!m) return;
    if (m.yanit !== undefined) {
      var b = bekleyen[m.yanit];
      if (!b) return;
      delete bekleyen[m.yanit];
      if (m.hata) b.reject(new Error(m.hata)); else b.resolve(m.sonuc);
    } else if (m.ileti && window.KOD) {
      window.KOD.ileti(m.ileti);
    }
  });
  window.webkit = { messageHandlers: { kod: { postMessage: function (ileti) {
    return new Promise(function (resolve, reject) {
      var id = ++sira;
      bekleyen[id] = { resolve: resolve, reject: reject };
      window.chrome.webview.postMessage({ id: id, ileti: ileti });
    });
  } } } };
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
        /// <summary>
        /// Prefix of the last line KomutCalistir asks PowerShell to print. The text after it is the
        /// working location when the command finished.
        /// </summary>
        private const string KonumIsareti = "__TELRODEX_KONUM__";
        private readonly AnaPencere pencere;
        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        private readonly CoreWebView2Environment ortam;
        /// <summary>
        /// Set at the end of Hazirla, just before navigation starts. The fallback notice page
        /// leaves it false.
        /// </summary>
        private bool hazirlandi;
        /// <summary>
        /// True from the page's hazir request until the next allowed navigation. This stops Gonder
        /// from posting into a page that has not yet attached its listener.
        /// </summary>
        private bool sayfaHazir;
        /// <summary>
        /// Null when the key is ready; otherwise 'hazirlaniyor', 'giris-yok' or 'hata'. It is sent
        /// to the page together with anahtarIletisi.
        /// </summary>
        private string anahtarDurumu;
        private string anahtarIletisi;
        /// <summary>
        /// The last account and usage dictionaries read from the chat section, sent unchanged in
        /// DurumBilgisi. They stay null until first read.
        /// </summary>
        private Dictionary<string, object> hesap;
        private Dictionary<string, object> kullanim;
        /// <summary>
        /// Guard for AnahtarHazirla. A second call while one is running returns immediately, even
        /// with zorla.
        /// </summary>
        private bool anahtarSuruyor;
        /// <summary>
        /// Holds the Hazirla task, so initialisation runs once and every later caller awaits the
        /// same task.
        /// </summary>
        private Task hazirlik;

        public readonly OpenCodeSunucusu Sunucu = new OpenCodeSunucusu();

        /// <summary>
        /// Set only by the page through the calisiyor request; this class just stores the value.
        /// </summary>
        public bool Calisiyor { get; private set; }

        /// <summary>
        /// Connects server and static change events to pushes to the page. Because Gonder drops
        /// pushes until the page is ready, these events can fire before loading without effect.
        /// </summary>
        public KodGorunumu(AnaPencere pencere, CoreWebView2Environment ortam)
        {
            this.pencere = pencere;
            this.ortam = ortam;
            web.DefaultBackgroundColor = Tema.Zemin;
            Controls.Add(web);
            Sunucu.DurumDegisti += () => Gonder(new Dictionary<string, object> { ["tur"] = "sunucu", ["durum"] = DurumBilgisi() });
            Sunucu.OlayGeldi += (olay) => Gonder(new Dictionary<string, object> { ["tur"] = "olay", ["veri"] = olay });
            AnahtarKasasi.Degisti += AyarlariGonder;
            // Aracı kurulunca sunucunun ikilisi de ortaya çıksın diye yeniden tara.
            OpenCodeKurucu.Degisti += () =>
            {
                // The binary is looked up again only when the installer reports no state.
                if (OpenCodeKurucu.Durum == null) Sunucu.IkiliBul();
                AyarlariGonder();
            };
            Tercihler.Degisti += AyarlariGonder;
        }

        private CoreWebView2 Cekirdek
        {
            get { return web.CoreWebView2; }
        }

        /// <summary>
        /// The first call starts Hazirla and stores its task. Any later call returns that stored
        /// task, including one that has already faulted.
        /// </summary>
        public Task IlkAcilis()
        {
            return hazirlik ?? (hazirlik = Hazirla());
        }

        /// <summary>
        /// Order matters here. The document-created script and the message handler are registered
        /// before Navigate, so the very first load already has the bridge and its replies.
        /// </summary>
        private async Task Hazirla()
        {
            await web.EnsureCoreWebView2Async(ortam);
            CoreWebView2 c = Cekirdek;
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.IsGeneralAutofillEnabled = false;
            c.Settings.IsPasswordAutosaveEnabled = false;
            // Without index.html in the bundled folder, an inline notice is shown and hazirlandi
            // stays false. Yenile and TemaUygula then do nothing.
            if (!File.Exists(Path.Combine(Gomulu.KodKlasoru, "index.html")))
            {
                c.NavigateToString("<p style='font:15px Segoe UI;padding:40px'>Kod arayüzü pakette bulunamadı. Uygulamayı derle.ps1 ile derle.</p>");
                return;
            }
            // DenyCors lets pages on the mapped host load its files while denying cross-origin
            // requests to them.
            c.SetVirtualHostNameToFolderMapping("kod.telrodex.yerel", Gomulu.KodKlasoru, CoreWebView2HostResourceAccessKind.DenyCors);
            // The theme script is appended after the bridge, so the theme is set as soon as the
            // document is created. Its value is fixed at this moment.
            await c.AddScriptToExecuteOnDocumentCreatedAsync(KopruBetigi + TemaBetigi(Tema.Koyu));
            c.WebMessageReceived += IletiGeldi;
            // Only the virtual host and about: pages may load in the view. Any other navigation is
            // cancelled, and https targets are opened externally through AnaPencere.Ac. URIs that
            // fail to parse are cancelled outright. An allowed navigation clears sayfaHazir until
            // the new page reports hazir.
            c.NavigationStarting += (s, e) =>
            {
                Uri u;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) { e.Cancel = true; return; }
                if (u.Host == "kod.telrodex.yerel" || u.Scheme == "about")
                {
                    sayfaHazir = false;
                    return;
                }
                e.Cancel = true;
                if (u.Scheme == "https") AnaPencere.Ac(u.AbsoluteUri);
            };
            // New windows are never created. Https links are handed to AnaPencere.Ac, and all
            // other schemes are dropped.
            c.NewWindowRequested += (s, e) =>
            {
                e.Handled = true;
                Uri u;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && u.Scheme == "https") AnaPencere.Ac(u.AbsoluteUri);
            };
            hazirlandi = true;
            c.Navigate("https://kod.telrodex.yerel/index.html");
        }

        /// <summary>
        /// The reload passes through NavigationStarting, which clears sayfaHazir until the reloaded
        /// page reports hazir again.
        /// </summary>
        public void Yenile()
        {
            if (hazirlandi) Cekirdek.Reload();
        }

        // Hesap ve kullanım bilgilerini sohbet bölümünden okuyup arayüze ilet.
        public async Task HesapYenile()
        {
            if (pencere.Sohbet == null) return;
            // The account is pushed before usage is fetched, so the page updates in two steps.
            hesap = await pencere.Sohbet.HesapBilgisi();
            AyarlariGonder();
            await KullanimYenile();
        }

        public async Task KullanimYenile()
        {
            if (pencere.Sohbet == null) return;
            kullanim = await pencere.Sohbet.KullanimBilgisi();
            AyarlariGonder();
        }

        // TelroDex anahtarını hazırlar: kasadaki anahtar oturumdaki kullanıcıya aitse yeterli, değilse yeni
        // anahtar oluşturulup kasaya yazılır. Anahtarın içeriği hiçbir zaman arayüze gönderilmez.
        public async Task AnahtarHazirla(bool zorla = false)
        {
            // zorla bypasses only the ownership check below. It does not bypass this guard or the
            // check for a missing chat section.
            if (anahtarSuruyor || pencere.Sohbet == null) return;
            anahtarSuruyor = true;
            hesap = await pencere.Sohbet.HesapBilgisi();
            AyarlariGonder();
            // The usage refresh is started without awaiting it and runs alongside key preparation.
            KullanimYenile();
            string kullanici = await pencere.Sohbet.OturumKullanicisi();
            // With no signed-in user, no key is created. The state becomes 'giris-yok' only when
            // the vault is empty; if a key is stored, the state is cleared and that key is kept.
            if (kullanici == null)
            {
                anahtarSuruyor = false;
                anahtarDurumu = AnahtarKasasi.KayitliMi ? null : "giris-yok";
                AyarlariGonder();
                return;
            }
            // The vault records which user the key was made for. If that user matches the current
            // one and zorla is false, the stored key is kept and only a leftover state is cleared.
            if (!zorla && AnahtarKasasi.KayitliMi && AnahtarKasasi.KullaniciOku("TelroDex:api-anahtari") == kullanici)
            {
                anahtarSuruyor = false;
                if (anahtarDurumu != null) { anahtarDurumu = null; AyarlariGonder(); }
                return;
            }
            anahtarDurumu = "hazirlaniyor";
            anahtarIletisi = null;
            AyarlariGonder();
            try
            {
                var anahtar = await pencere.Sohbet.AnahtarOlustur(@"TelroDex Windows · " + Environment.MachineName);
                string kod = Json.Metin(anahtar, "key");
                // Success needs both a key field in the response and a successful vault write.
                // Otherwise the response's hata field, or a default message, becomes the error.
                if (kod != null && AnahtarKasasi.Yaz(kod, kullanici, "TelroDex:api-anahtari"))
                {
                    anahtarDurumu = null;
                    // Sunucu anahtarsız başlatılmıştıysa anahtar artık hazır: aynı klasörle yeniden başlat.
                    if (Sunucu.Klasor != null && Sunucu.Hata == "anahtar-yok") Sunucu.Baslat(Sunucu.Klasor);
                }
                else
                {
                    string hata = Json.Metin(anahtar, "hata") ?? "Anahtar kaydedilemedi.";
                    // 'giris-yok' from the response is kept as its own state with no message, so
                    // the page can show sign-in rather than an error text.
                    anahtarDurumu = hata == "giris-yok" ? "giris-yok" : "hata";
                    anahtarIletisi = hata == "giris-yok" ? null : hata;
                }
            }
            catch (Exception ex)
            {
                anahtarDurumu = "hata";
                anahtarIletisi = ex.Message;
            }
            finally
            {
                // Runs on every path through the try, including exceptions. It releases the guard
                // and pushes the final state.
                anahtarSuruyor = false;
                AyarlariGonder();
            }
        }

        /// <summary>
        /// Builds a script that sets data-theme on the root element. For example, koyu true with
        /// Ton 'grafit' gives data-theme 'dark' and data-ton 'grafit'. Any tone outside the four
        /// listed removes data-ton. The tone check does not depend on koyu. The script exits if the
        /// document has no root element yet.
        /// </summary>
        private static string TemaBetigi(bool koyu)
        {
            string mod = koyu ? "'dark'" : "'light'";
            // Belirli koyu tonlarda ton adı data-ton olarak yazılır; diğerlerinde silinir.
            bool koyuTon = Tema.Ton == "grafit" || Tema.Ton == "kursun" || Tema.Ton == "duman" || Tema.Ton == "kul";
            return "(function(){var h=document.documentElement; if(!h) return; h.dataset.theme=" + mod + ";" +
                (koyuTon ? " h.dataset.ton='" + Tema.Ton + "';" : " delete h.dataset.ton;") + "})();";
        }

        /// <summary>
        /// Updates both the WebView's default background and the live document's attributes. Before
        /// Hazirla finishes, it does nothing.
        /// </summary>
        public void TemaUygula()
        {
            if (!hazirlandi) return;
            web.DefaultBackgroundColor = Tema.Zemin;
            Cekirdek.ExecuteScriptAsync(TemaBetigi(Tema.Koyu));
        }

        /// <summary>
        /// Unrequested pushes are wrapped as {ileti: ...}, which the bridge routes to
        /// window.KOD.ileti. They are dropped silently while the page is not ready or the core does
        /// not exist.
        /// </summary>
        private void Gonder(Dictionary<string, object> ileti)
        {
            if (!sayfaHazir || Cekirdek == null) return;
            Cekirdek.PostWebMessageAsJson(Json.Yaz(new Dictionary<string, object> { ["ileti"] = ileti }));
        }

        private void AyarlariGonder()
        {
            Gonder(new Dictionary<string, object> { ["tur"] = "ayar", ["durum"] = DurumBilgisi() });
        }

        /// <summary>
        /// Replies carry yanit with the request's id, so the bridge can settle the matching
        /// promise. Unlike Gonder, it does not wait for sayfaHazir, because the hazir request
        /// itself needs an answer.
        /// </summary>
        private void Yanitla(object id, object sonuc, string hata = null)
        {
            if (Cekirdek == null) return;
            var y = new Dictionary<string, object> { ["yanit"] = id, ["sonuc"] = sonuc };
            if (hata != null) y["hata"] = hata;
            Cekirdek.PostWebMessageAsJson(Json.Yaz(y));
        }

        // Ortam ya da çalışma klasörü yolunu arayüz için kısaltır: ev klasörü altındaysa baş kısmı '~'
        // işaretiyle değiştirilir.
        private string Kisalt(string yol)
        {
            // A case-insensitive prefix test. For example, with the profile C:\Users\ad,
            // C:\Users\ad\proje becomes ~\proje.
            string ev = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return yol.StartsWith(ev, StringComparison.OrdinalIgnoreCase) ? "~" + yol.Substring(ev.Length) : yol;
        }

        // Bir ortamın simgesi ve rengi adıyla birlikte.
        private object Ortam(string yol)
        {
            // Icon and colour are null when no stored entry exists for this path.
            var bilgi = Tercihler.OrtamBul(yol);
            return new Dictionary<string, object>
            {
                ["yol"] = yol,
                ["kisa"] = Kisalt(yol),
                ["ad"] = Path.GetFileName(yol.TrimEnd('\\')),
                ["ikon"] = bilgi == null ? null : bilgi.Ikon,
                ["renk"] = bilgi == null ? null : bilgi.Renk
            };
        }

        /// <summary>
        /// Adds a relative time label to the environment dictionary. The cast relies on Ortam
        /// building a dictionary.
        /// </summary>
        private Dictionary<string, object> SonOrtam(Tercihler.SonKlasor k)
        {
            var o = (Dictionary<string, object>)Ortam(k.Yol);
            o["zaman"] = GorecliZaman(k.Tarih);
            return o;
        }

        /// <summary>
        /// Builds the full state snapshot. It is the reply to hazir, durum and yenidenAra, and the
        /// payload of every ayar push. anahtar is null only when no state is pending and the vault
        /// holds a key; a missing key with no state reads as 'hazirlaniyor'. kurulum reports 'yok'
        /// when the installer has no state. Recent folders that no longer exist on disk are left
        /// out.
        /// </summary>
        private Dictionary<string, object> DurumBilgisi()
        {
            return new Dictionary<string, object>
            {
                ["gizlilikOnayi"] = Tercihler.Deger.GizlilikOnayi,
                ["opencode"] = Sunucu.Ikili,
                ["anahtarVar"] = AnahtarKasasi.KayitliMi,
                ["model"] = Tercihler.Deger.VarsayilanModel,
                ["modeller"] = Yapilandirma.Modeller.Select(m => new Dictionary<string, object>
                {
                    ["kimlik"] = m.Kimlik,
                    ["kisa"] = m.Kisa
                }).ToArray(),
                ["baglamSiniri"] = 16384,
                ["github"] = Github.Durum(),
                ["kurulumKomutu"] = "irm https://kurulum.example/kur/opencode.ps1 | iex",
                ["hesap"] = hesap,
                ["kullanim"] = kullanim,
                ["anahtar"] = anahtarDurumu != null || !AnahtarKasasi.KayitliMi
                    ? new Dictionary<string, object> { ["durum"] = anahtarDurumu ?? "hazirlaniyor", ["ileti"] = anahtarIletisi }
                    : null,
                ["kurulum"] = new Dictionary<string, object>
                    { ["durum"] = OpenCodeKurucu.Durum ?? "yok", ["yuzde"] = OpenCodeKurucu.Yuzde, ["ileti"] = OpenCodeKurucu.Ileti },
                ["sunucu"] = Sunucu.Durum.ToString(),
                ["hata"] = Sunucu.Hata,
                ["klasor"] = Sunucu.Klasor == null ? null : Ortam(Sunucu.Klasor),
                ["sonKlasorler"] = Tercihler.Deger.SonKlasorler
                    .Where(k => Directory.Exists(k.Yol))
                    .Select(SonOrtam)
                    .ToArray()
            };
        }

        /// <summary>
        /// Counts are truncated to whole units. For example, 59 seconds gives 'şimdi', 90 minutes
        /// gives '1 sa önce', and 45 days falls back to the local date in d.MM.yyyy form. A time in
        /// the future also gives 'şimdi', because the elapsed minutes are then below 1.
        /// </summary>
        private static string GorecliZaman(DateTime utc)
        {
            TimeSpan gecen = DateTime.UtcNow - utc;
            if (gecen.TotalMinutes < 1) return "şimdi";
            if (gecen.TotalHours < 1) return ((int)gecen.TotalMinutes) + " dk önce";
            if (gecen.TotalDays < 1) return ((int)gecen.TotalHours) + " sa önce";
            if (gecen.TotalDays < 30) return ((int)gecen.TotalDays) + " gün önce";
            return utc.ToLocalTime().ToString("d.MM.yyyy");
        }

        /// <summary>
        /// Waits for initialisation before showing the picker. A cancelled picker returns null, and
        /// nothing further happens.
        /// </summary>
        public async void KlasorSec()
        {
            await IlkAcilis();
            string secilen = KlasorSecici.Sec(pencere, "Kod'un çalışacağı klasörü seç");
            if (secilen != null) KlasorAc(secilen);
        }

        /// <summary>
        /// Missing folders only beep. The path is made absolute and stripped of trailing
        /// backslashes before comparing. For example, C:\ becomes C:, which equals its own root and
        /// is rejected.
        /// </summary>
        public async void KlasorAc(string yol)
        {
            await IlkAcilis();
            if (!Directory.Exists(yol))
            {
                SystemSounds.Beep.Play();
                return;
            }
            string tam = Path.GetFullPath(yol).TrimEnd('\\');
            string ev = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\');
            string kok = Path.GetPathRoot(tam).TrimEnd('\\');
            // Ev klasörü ya da sürücünün tamamı proje değildir: yanlışlıkla bilgisayarın taranmasını önler.
            if (string.Equals(tam, ev, StringComparison.OrdinalIgnoreCase) ||
                kok.Equals(tam, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(pencere, "Ev klasörünün ya da sürücünün tamamı yerine bir proje klasörü seç.",
                    "Bu klasör çok geniş", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The normalised path is what the server records as Klasor. Later checks such as
            // ortamKaldir compare against it without regard to case.
            Sunucu.Baslat(tam);
        }

        public void Kapat()
        {
            Sunucu.Durdur();
        }

        /// <summary>
        /// Messages whose source is not the virtual host are ignored. A message with kisayol comes
        /// from the bridge's key listener and gets no reply. Every other message must carry an id
        /// and an ileti object, and is answered through Yanitla.
        /// </summary>
        private async void IletiGeldi(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Uri u;
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out u) || u.Host != "kod.telrodex.yerel") return;
            var zarf = Json.Nesne(e.WebMessageAsJson);
            if (zarf == null) return;
            string kisayol = Json.Metin(zarf, "kisayol");
            if (kisayol != null)
            {
                pencere.Komut(kisayol);
                return;
            }
            object id;
            object ham;
            // Requests without an id or an ileti object are dropped without a reply.
            if (!zarf.TryGetValue("id", out id) || !zarf.TryGetValue("ileti", out ham) || !(ham is Dictionary<string, object>)) return;
            Dictionary<string, object> ileti = (Dictionary<string, object>)ham;
            string islem = Json.Metin(ileti, "islem");
            try
            {
                switch (islem)
                {
                    case "hazir":
                        // The page is marked ready first, so the pushes that follow can reach it:
                        // the theme, and the ayar updates from AnahtarHazirla.
                        sayfaHazir = true;
                        // Yeniden yüklenen sayfanın ilk betiği açılıştaki temayı taşır; şimdiki uygulanır.
                        TemaUygula();
                        if (Sunucu.Ikili == null) Sunucu.IkiliBul();
                        Yanitla(id, DurumBilgisi());
                        // Started without awaiting it, so its state pushes arrive after the reply
                        // above.
                        AnahtarHazirla();
                        break;
                    case "anahtarHazirla":
                        // The reply comes first because key creation can take time. Progress
                        // arrives later through ayar pushes.
                        Yanitla(id, true);
                        AnahtarHazirla(true);
                        break;
                    case "girisYap":
                        Yanitla(id, true);
                        pencere.BolumSec("sohbet");
                        pencere.Sohbet.GirisSayfasi();
                        break;
                    case "durum":
                        Yanitla(id, DurumBilgisi());
                        break;
                    case "gizlilikOnayla":
                        Tercihler.Deger.GizlilikOnayi = true;
                        Tercihler.Kaydet();
                        Yanitla(id, true);
                        break;
                    case "opencodeKur":
                        Yanitla(id, true);
                        // The reply goes out before installing. After the install finishes, the
                        // binary is located again and the new state is pushed.
                        await OpenCodeKurucu.Kur();
                        Sunucu.IkiliBul();
                        AyarlariGonder();
                        break;
                    case "yenidenAra":
                        Sunucu.IkiliBul();
                        Yanitla(id, DurumBilgisi());
                        break;
                    case "klasorSec":
                        Yanitla(id, true);
                        KlasorSec();
                        break;
                    case "klasorAc":
                        Yanitla(id, true);
                        string hedef = Json.Metin(ileti, "yol");
                        if (hedef != null) KlasorAc(hedef);
                        break;
                    case "yenidenBaslat":
                        Yanitla(id, true);
                        if (Sunucu.Klasor != null) Sunucu.Baslat(Sunucu.Klasor);
                        break;
                    // Only icons and colours from these fixed lists are stored. Other values are
                    // ignored, but the request is still acknowledged.
                    case "ortamGorunum":
                        string ikon = Json.Metin(ileti, "ikon");
                        string renk = Json.Metin(ileti, "renk");
                        string[] ikonlar = { "monitor", "folder", "book", "camera", "image", "play", "mic", "code", "chat", "users", "chart", "globe", "file" };
                        string[] renkler = { "gri", "kirmizi", "turuncu", "sari", "yesil", "mavi", "mor", "pembe" };
                        string yolOrtam = Json.Metin(ileti, "yol");
                        if (yolOrtam != null && ikonlar.Contains(ikon) && renkler.Contains(renk))
                            Tercihler.OrtamGorunumu(yolOrtam, ikon, renk);
                        Yanitla(id, true);
                        AyarlariGonder();
                        break;
                    case "ortamKaldir":
                        string kaldirilan = Json.Metin(ileti, "yol");
                        if (kaldirilan != null)
                        {
                            // If the removed environment is the one open in the server, its folder
                            // is closed before the preference entry is removed.
                            if (Sunucu.Klasor != null && string.Equals(Sunucu.Klasor, kaldirilan, StringComparison.OrdinalIgnoreCase))
                                Sunucu.KlasoruKapat();
                            Tercihler.OrtamKaldir(kaldirilan);
                        }
                        Yanitla(id, true);
                        AyarlariGonder();
                        break;
                    case "ortamKullanildi":
                        // Açık çalışma klasörü son kullanılanlara eklenir.
                        if (Sunucu.Klasor != null) Tercihler.SonKlasorEkle(Sunucu.Klasor);
                        Yanitla(id, true);
                        AyarlariGonder();
                        break;
                    case "kullanimYenile":
                        Yanitla(id, true);
                        KullanimYenile();
                        break;
                    case "kullanimAc":
                        Yanitla(id, true);
                        pencere.BolumSec("sohbet");
                        pencere.Sohbet.AyarlarBolumu("kullanim");
                        break;
                    case "siteAyarlari":
                        Yanitla(id, true);
                        pencere.Komut("ayarlar");
                        break;
                    case "hesapAyarlari":
                        Yanitla(id, true);
                        pencere.BolumSec("sohbet");
                        pencere.Sohbet.HesapAyarlari();
                        break;
                    case "cikisYap":
                        Yanitla(id, true);
                        pencere.BolumSec("sohbet");
                        pencere.Sohbet.CikisYap();
                        break;
                    case "klasorKapat":
                        Sunucu.KlasoruKapat();
                        Yanitla(id, true);
                        break;
                    case "modelSec":
                        string model = Json.Metin(ileti, "model");
                        // Unknown model ids are ignored; the reply is true either way.
                        if (Yapilandirma.Modeller.Any(m => m.Kimlik == model))
                        {
                            Tercihler.Deger.VarsayilanModel = model;
                            Tercihler.Kaydet();
                        }
                        Yanitla(id, true);
                        break;
                    case "githubKaydet":
                        // Jeton girildiyse doğrulanıp kasaya yazılır; boşsa kayıtlı jeton kalır.
                        string jeton = (Json.Metin(ileti, "jeton") ?? "").Trim();
                        string kim = null;
                        if (jeton.Length > 0)
                        {
                            var dogrulanan = await Github.Dogrula(jeton);
                            // A failed verification returns its error without touching the vault
                            // or the settings.
                            if (dogrulanan.Kullanici == null) { Yanitla(id, null, dogrulanan.Hata); break; }
                            if (!AnahtarKasasi.Yaz(jeton, dogrulanan.Kullanici, "TelroDex:github-jetonu")) { Yanitla(id, null, "Jeton kaydedilemedi."); break; }
                            kim = dogrulanan.Kullanici;
                        }
                        // Non-string set names and names failing Github.SetGecerli are dropped,
                        // and duplicates are removed. The list is then checked against the context
                        // budget in Github.SinirdaMi. Preferences are saved only if that check
                        // passes.
                        var setDizisi = ileti.ContainsKey("setler") ? ileti["setler"] as object[] : null;
                        var setler = (setDizisi == null ? Enumerable.Empty<string>() : setDizisi.OfType<string>())
                            .Where(Github.SetGecerli).Distinct().ToList();
                        bool yaziOn = Json.Mantik(ileti, "yazma");
                        if (!Github.SinirdaMi(setler, yaziOn))
                        { Yanitla(id, null, "Seçilen araçlar bağlamın çok büyük kısmını kaplar. Daha az set seç ya da salt okunur kullan."); break; }
                        Tercihler.Deger.GithubSetleri = setler;
                        Tercihler.Deger.GithubYazma = yaziOn;
                        Tercihler.Deger.GithubAcik = Json.Mantik(ileti, "acik");
                        Tercihler.Kaydet();
                        // An open workspace is restarted with the same folder after the GitHub
                        // settings change.
                        if (Sunucu.Klasor != null) Sunucu.Baslat(Sunucu.Klasor);
                        Yanitla(id, Github.Durum(kim));
                        AyarlariGonder();
                        break;
                    case "githubSil":
                        // Deletes the stored token and turns the integration off. Any open
                        // workspace is then restarted.
                        AnahtarKasasi.Sil("TelroDex:github-jetonu");
                        Tercihler.Deger.GithubAcik = false;
                        Tercihler.Kaydet();
                        if (Sunucu.Klasor != null) Sunucu.Baslat(Sunucu.Klasor);
                        Yanitla(id, Github.Durum());
                        AyarlariGonder();
                        break;
                    case "konumAc":
                        string acilacak = Json.Metin(ileti, "yol");
                        // Only existing directories are opened. The full path is quoted for
                        // explorer.exe.
                        if (acilacak != null && Directory.Exists(acilacak))
                            Process.Start("explorer.exe", "\"" + Path.GetFullPath(acilacak) + "\"");
                        Yanitla(id, true);
                        break;
                    case "kopyala":
                        string metin = Json.Metin(ileti, "metin") ?? "";
                        // An empty text clears the clipboard instead of setting it.
                        if (metin.Length > 0) Clipboard.SetText(metin);
                        else Clipboard.Clear();
                        Yanitla(id, true);
                        break;
                    case "ayarlariAc":
                        Yanitla(id, true);
                        pencere.Komut("ayarlar");
                        break;
                    case "adresAc":
                        Uri hedefAdres;
                        // Only https addresses are opened. The reply is true even when nothing was
                        // opened.
                        if (Uri.TryCreate(Json.Metin(ileti, "adres"), UriKind.Absolute, out hedefAdres) && hedefAdres.Scheme == "https")
                            AnaPencere.Ac(hedefAdres.AbsoluteUri);
                        Yanitla(id, true);
                        break;
                    case "calisiyor":
                        Calisiyor = Json.Mantik(ileti, "deger");
                        Yanitla(id, true);
                        break;
                    case "istek":
                        // Proxies an HTTP request to the server, defaulting to GET on /.
                        string yontem = (Json.Metin(ileti, "yontem") ?? "GET").ToUpperInvariant();
                        string yol = Json.Metin(ileti, "yol") ?? "/";
                        object govde;
                        ileti.TryGetValue("govde", out govde);
                        try
                        {
                            OpenCodeSunucusu.Yanit cevap = await Sunucu.Istek(yontem, yol, govde);
                            // Bodies from GET /api/fs/read/ are returned as raw text. Other bodies
                            // are parsed as JSON, with the raw text used if parsing returns null.
                            // An empty body always becomes an empty string.
                            object cozulen = yol.StartsWith("/api/fs/read/", StringComparison.Ordinal) && yontem == "GET" ? cevap.Govde : Json.Oku(cevap.Govde) ?? cevap.Govde;
                            if (cevap.Govde.Length == 0) cozulen = "";
                            Yanitla(id, new Dictionary<string, object> { ["durum"] = cevap.Durum, ["veri"] = cozulen });
                        }
                        catch (Exception ex)
                        {
                            // A failure here is reported as durum 0 with the message in veri, not
                            // as a rejected promise.
                            Yanitla(id, new Dictionary<string, object> { ["durum"] = 0, ["veri"] = ex.Message });
                        }
                        break;
                    case "dosyaGeriAl":
                        Yanitla(id, DosyaGeriAl(ileti));
                        break;
                    case "komut":
                        Yanitla(id, await KomutCalistir(ileti));
                        break;
                    case "fikirUret":
                        object onceki;
                        object basliklar;
                        ileti.TryGetValue("onceki", out onceki);
                        ileti.TryGetValue("basliklar", out basliklar);
                        // Missing onceki or basliklar default to empty arrays serialised as JSON.
                        // Without a chat section, the reply is null.
                        Yanitla(id, pencere.Sohbet == null ? null
                            : await pencere.Sohbet.FikirUret(Json.Yaz(onceki ?? new object[0]), Json.Yaz(basliklar ?? new object[0])));
                        break;
                    default:
                        Yanitla(id, null, "bilinmeyen işlem: " + islem);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping a case is logged with the operation name and returned as
                // the reply's error.
                Gunluk.Yaz("Kod iletisi işlenemedi (" + islem + "): " + ex.Message);
                Yanitla(id, null, ex.Message);
            }
        }

        /// <summary>
        /// Runs one PowerShell command in the workspace and returns its output, exit code and final
        /// location. The command is wrapped in a script that switches output to UTF-8, enters the
        /// location, runs the command, works out the exit code and prints the final location after
        /// KonumIsareti. With no open workspace, it returns code -1 without starting a process.
        /// </summary>
        private async Task<Dictionary<string, object>> KomutCalistir(Dictionary<string, object> ileti)
        {
            string klasor = Sunucu.Klasor;
            if (klasor == null) return new Dictionary<string, object> { ["cikti"] = "Çalışma ortamı açık değil.", ["kod"] = -1 };
            string komut = Json.Metin(ileti, "komut") ?? "";
            string konum = Json.Metin(ileti, "konum");
            // A missing or nonexistent konum falls back to the workspace root.
            if (string.IsNullOrEmpty(konum) || !Directory.Exists(konum)) konum = klasor;
            // Komutun sonunda geçerli konum da yazdırılır: arayüz konsolda yapılan cd'yi de yansıtır. Çıkış kodu
            // komutunkidir: son programın kodu, son deyim başarısızsa 1. exit biçimlendiricinin tuttuğu çıktıyı
            // (Get-Location'ın tablosu gibi) keserdi; kod SetShouldExit ile verilir.
            string tam = "[Console]::OutputEncoding = [Text.Encoding]::UTF8; $ProgressPreference = 'SilentlyContinue'; "
                + "Set-Location -LiteralPath '" + konum.Replace("'", "''") + "'\n" + komut
                + "\n$__kod = if ($?) { 0 } elseif ($LASTEXITCODE) { $LASTEXITCODE } else { 1 }"
                + "\nWrite-Output ('" + KonumIsareti + "' + (Get-Location).Path); $host.SetShouldExit($__kod)";
            // The script is passed as Base64 of UTF-16 text through -EncodedCommand, so the
            // command text needs no command-line quoting. Only the location is quoted, with single
            // quotes doubled: C:\a'b becomes 'C:\a''b'.
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -OutputFormat Text -EncodedCommand " +
                Convert.ToBase64String(Encoding.Unicode.GetBytes(tam)))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                CreateNoWindow = true, WorkingDirectory = konum, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            try
            {
                using (Process surec = new Process { StartInfo = psi })
                {
                    surec.Start();
                    // Input is closed right after start, so a command that reads input sees end of
                    // stream instead of waiting.
                    surec.StandardInput.Close();
                    // Both streams are read concurrently before waiting, so a full pipe buffer
                    // cannot stall the process.
                    Task<string> cikti = surec.StandardOutput.ReadToEndAsync();
                    Task<string> hata = surec.StandardError.ReadToEndAsync();
                    // WaitForExit blocks, so it runs on a pool thread. After 120000 ms, the
                    // process is killed and the exit code is reported as -1.
                    bool bitti = await Task.Run(() => surec.WaitForExit(120000));
                    if (!bitti) { try { surec.Kill(); } catch { } }
                    string metin = (await cikti).Replace("\r\n", "\n");
                    string err = (await hata).Replace("\r\n", "\n");
                    string sonKonum = konum;
                    var satirlar = metin.Split('\n').ToList();
                    // The last line with the marker is used, so an earlier line the command
                    // printed with the same prefix is not taken. The marker line is removed from
                    // the output.
                    int kon = satirlar.FindLastIndex(x => x.StartsWith(KonumIsareti));
                    if (kon >= 0)
                    {
                        sonKonum = satirlar[kon].Substring(KonumIsareti.Length).Trim();
                        satirlar.RemoveAt(kon);
                    }
                    // Standard error is appended after standard output only when it contains
                    // non-whitespace text.
                    string sonuc = string.Join("\n", satirlar).TrimEnd() + (err.Trim().Length > 0
                        ? "\n" + err.TrimEnd() : "");
                    if (!bitti) sonuc += "\n(2 dakikada bitmediği için durduruldu)";
                    // Output longer than 60000 characters keeps only its last 60000, prefixed with
                    // an ellipsis.
                    if (sonuc.Length > 60000) sonuc = "…" + sonuc.Substring(sonuc.Length - 60000);
                    return new Dictionary<string, object> { ["cikti"] = sonuc, ["kod"] = bitti ? surec.ExitCode : -1, ["konum"] = sonKonum };
                }
            }
            catch (Exception ex)
            {
                // Start failures report code -1 and the starting location.
                return new Dictionary<string, object> { ["cikti"] = "Komut çalıştırılamadı: " + ex.Message, ["kod"] = -1, ["konum"] = konum };
            }
        }

        // Aracın bir düzenlemesini geri alır: dosya düzenleme öncesi durumuna döndürülür (yeni oluşturulduysa silinir).
        private Dictionary<string, object> DosyaGeriAl(Dictionary<string, object> ileti)
        {
            string klasor = Sunucu.Klasor;
            string dosya = Json.Metin(ileti, "dosya");
            // Fails with an empty error when no workspace is open or no file is named.
            if (klasor == null || dosya == null) return Sonuc(false, "");
            // The root gets a trailing backslash, so a sibling such as C:\proje2 fails the prefix
            // test for C:\proje. Relative names with forward slashes are resolved against the
            // workspace. GetFullPath collapses '..' before the check, so the resolved path must
            // lie inside the workspace.
            string kok = Path.GetFullPath(klasor).TrimEnd('\\') + "\\";
            string hedef = Path.GetFullPath(Path.IsPathRooted(dosya) ? dosya : Path.Combine(klasor, dosya.Replace('/', '\\')));
            if (!hedef.StartsWith(kok, StringComparison.OrdinalIgnoreCase)) return Sonuc(false, "");
            try
            {
                // 'added' means the file was newly created, so undoing it deletes the file. Any
                // other state writes onceki back as UTF-8 without a byte order mark, and fails if
                // onceki is missing.
                if (Json.Metin(ileti, "durum") == "added")
                {
                    if (File.Exists(hedef)) File.Delete(hedef);
                }
                else
                {
                    string onceki = Json.Metin(ileti, "onceki");
                    if (onceki == null) return Sonuc(false, "");
                    File.WriteAllText(hedef, onceki, new UTF8Encoding(false));
                }
                return Sonuc(true);
            }
            catch (Exception ex) { return Sonuc(false, ex.Message); }
        }

        /// <summary>
        /// Builds the {tamam, hata} result dictionary used by DosyaGeriAl.
        /// </summary>
        internal static Dictionary<string, object> Sonuc(bool tamam, string hata = null)
        {
            return new Dictionary<string, object> { ["tamam"] = tamam, ["hata"] = hata };
        }
    }
}
