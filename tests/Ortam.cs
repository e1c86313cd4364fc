/*
 * Builds the one shared xUnit fixture. It starts the local python3 server on a free loopback port,
 * then runs a single AnaPencere on its own STA thread that every test uses. Tests reach the window
 * through UI, which calls Invoke, and wait with Bekle. They talk to the code page by injecting
 * JSON with SayfadanGonder and then searching the page's Gonderilenler list for the message whose
 * "yanit" equals the request id. GirisYap and Sor call the server over HTTP and set the cookie
 * header themselves. Order matters: the environment variable is set first, then the server starts,
 * then the window opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace TelroDex.Testler
{
    /// <summary>
    /// The empty class only ties the collection name to the fixture, so one Ortam is built for all
    /// classes marked with Collection("TelroDex") and is disposed at the end.
    /// </summary>
    [CollectionDefinition("TelroDex")]
    public sealed class TelroDexKumesi : ICollectionFixture<Ortam>
    {
    }

    /// <summary>
    /// Bütün testlerin paylaştığı ortam: okulun sunucusunun yerine geçen (stubs/sunucu) ve
    /// kendi arayüz iş parçacığında açık bir ana pencere.
    /// </summary>
    public sealed class Ortam : IDisposable
    {
        /// <summary>
        /// Static initializers run in the order they are written, so Port is already chosen when
        /// Adres is built from it.
        /// </summary>
        public static readonly int Port = BosPort();
        public static readonly string Adres = "http://127.0.0.1:" + Port + "/";
        public static readonly string Kok = KokBul();
        private Process sunucu;
        internal AnaPencere Pencere { get; private set; }

        public Ortam()
        {
            // Yapilandirma'dan önce: sunucu adresi ilk erişimde okunur. Mono bir yöntemi
            // derlerken andığı sınıfların başlatıcılarını çalıştırdığından gerisi ayrı yöntemde.
            Environment.SetEnvironmentVariable("TELRODEX_SUNUCU", Adres);
            Kur();
        }

        /// <summary>
        /// NoInlining keeps this body a separate method from the constructor, which the ordering
        /// described there relies on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Kur()
        {
            // The server is started with the app's own version, so the start-up update check can
            // end in the "guncel" state waited for below.
            SunucuBaslat("--surum", Yapilandirma.Surum);
            // An exception thrown on the window thread is captured here and rethrown on the test
            // thread; without this it would be lost and the first wait would only time out.
            Exception hata = null;
            var isParcacigi = new Thread(() =>
            {
                try
                {
                    Pencere = new AnaPencere();
                    Application.Run(Pencere);
                }
                catch (Exception e)
                {
                    hata = e;
                }
            });
            isParcacigi.SetApartmentState(ApartmentState.STA);
            isParcacigi.IsBackground = true;
            isParcacigi.Start();
            // This first wait runs off the UI thread, because UI calls Pencere.Invoke and Pencere
            // may not exist yet.
            Bekle(() => hata != null || Pencere != null && Pencere.IsHandleCreated, 30, arayuzde: false);
            if (hata != null) throw hata;
            Bekle(() => Pencere.Kod != null);
            // Açılıştaki güncelleme denetimi (4 sn sonra) bitsin; sunucu aynı sürümü verir.
            Bekle(() => "guncel".Equals(Pencere.UygulamaDurumu()["durum"]));
        }

        private static int BosPort()
        {
            // Port 0 makes the OS pick a free loopback port; the listener is stopped at once so
            // the python3 server can bind to that port.
            var dinleyici = new TcpListener(IPAddress.Loopback, 0);
            dinleyici.Start();
            int port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
            dinleyici.Stop();
            return port;
        }

        private static string KokBul()
        {
            // Walks up from the test's base directory until a folder containing "stubs" is found;
            // trimming '/' makes GetDirectoryName return the parent instead of the same path.
            string k = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(k, "stubs"))) k = Path.GetDirectoryName(k.TrimEnd('/'));
            return k;
        }

        /// <summary>Yerine geçen sunucuyu bu argümanlarla (yeniden) başlatır.</summary>
        public void SunucuBaslat(params string[] argumanlar)
        {
            SunucuDurdur();
            // Each argument is quoted, so SunucuBaslat("--surum", "x") runs python3 "…/sunucu.py"
            // --port <Port> "--surum" "x".
            var psi = new ProcessStartInfo("python3",
                "\"" + Path.Combine(Kok, "stubs", "sunucu", "sunucu.py") + "\" --port " + Port + " "
                + string.Join(" ", argumanlar.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true };
            sunucu = Process.Start(psi);
            // Reading the first output line blocks until the server prints it, so the server is
            // listening before the method returns.
            Assert.Contains("dinliyor", sunucu.StandardOutput.ReadLine());
        }

        public void SunucuDurdur()
        {
            if (sunucu == null) return;
            // Errors from Kill, such as a process that has already exited, are ignored; the field
            // is cleared in any case.
            try { sunucu.Kill(); sunucu.WaitForExit(); } catch { }
            sunucu = null;
        }

        /// <summary>
        /// Invoke runs the action synchronously on the window thread, and exceptions thrown there
        /// reach the caller.
        /// </summary>
        public void UI(Action eylem) => Pencere.Invoke(eylem);
        public T UI<T>(Func<T> islev) => (T)Pencere.Invoke(islev);

        /// <summary>Koşul (arayüz iş parçacığında) doğru olana dek bekler.</summary>
        public void Bekle(Func<bool> kosul, int saniye = 30, bool arayuzde = true)
        {
            DateTime son = DateTime.UtcNow.AddSeconds(saniye);
            // The condition is checked before the deadline, so one that is already true returns at
            // once; otherwise it is checked every 100 ms and a TimeoutException is thrown after
            // the given seconds.
            while (!(arayuzde ? UI(kosul) : kosul()))
            {
                if (DateTime.UtcNow > son) throw new TimeoutException("Koşul " + saniye + " sn içinde sağlanmadı.");
                Thread.Sleep(100);
            }
        }

        internal CoreWebView2 SohbetSayfasi => UI(() => Pencere.Sohbet.Controls.OfType<WebView2>().First().CoreWebView2);
        internal CoreWebView2 KodSayfasi => UI(() => Pencere.Kod.Controls.OfType<WebView2>().First().CoreWebView2);

        internal static List<Dictionary<string, object>> Iletiler(CoreWebView2 sayfa) => sayfa.Gonderilenler.Select(Json.Nesne).ToList();

        /// <summary>Kod bölümünü açar; sayfa yüklenip "hazir" dedikten sonra onun yanıtını verir.</summary>
        internal Dictionary<string, object> KodAc()
        {
            UI(() => Pencere.BolumSec("kod"));
            // The null-conditional is needed because CoreWebView2 is null until the web view has
            // finished initialising.
            Bekle(() => KodSayfasi?.Source == "https://kod.telrodex.yerel/index.html");
            return (Dictionary<string, object>)KodIste("hazir")["sonuc"];
        }

        private int sira;

        /// <summary>Kod sayfası bir islem gönderir gibi; yanıtın zarfını (sonuc / hata) verir.</summary>
        internal Dictionary<string, object> KodIste(string islem, Dictionary<string, object> alanlar = null, int saniye = 30)
        {
            // Interlocked gives every request a new, increasing id, so replies to earlier requests
            // still in the list are never matched by mistake.
            int id = Interlocked.Increment(ref sira);
            // The caller's dictionary is copied, and "islem" is set last, so it replaces any key
            // with the same name.
            var ileti = new Dictionary<string, object>(alanlar ?? new Dictionary<string, object>()) { ["islem"] = islem };
            CoreWebView2 sayfa = KodSayfasi;
            UI(() => sayfa.SayfadanGonder(Json.Yaz(new Dictionary<string, object> { ["id"] = id, ["ileti"] = ileti })));
            Dictionary<string, object> yanit = null;
            Bekle(() => (yanit = Iletiler(sayfa).FirstOrDefault(m => m.TryGetValue("yanit", out object y) && Equals(y, id))) != null, saniye);
            return yanit;
        }

        /// <summary>Sayfaya itilen son durum (tur: ayar ya da sunucu).</summary>
        internal Dictionary<string, object> SonDurum()
        {
            // Returns the "durum" of the newest "ayar" or "sunucu" message, or null when none has
            // been pushed yet.
            var ileti = Iletiler(KodSayfasi).Where(m => m.ContainsKey("ileti")).Select(m => (Dictionary<string, object>)m["ileti"])
                .LastOrDefault(m => Equals(m["tur"], "ayar") || Equals(m["tur"], "sunucu"));
            return ileti == null ? null : (Dictionary<string, object>)ileti["durum"];
        }

        /// <summary>Sitenin giriş sayfasının yaptığını yapar; oturum çerezini web görünümüne verir.</summary>
        internal string GirisYap(string kullanici)
        {
            // UseCookies is false so the Set-Cookie header can be read directly and, in Sor, the
            // Cookie header can be set by hand.
            using (var istemci = new HttpClient(new HttpClientHandler { UseCookies = false }))
            {
                var yanit = istemci.PostAsync(Adres + "giris", new StringContent(
                    "{\"kullanici\":\"" + kullanici + "\",\"parola\":\"gizli\"}", Encoding.UTF8, "application/json")).Result;
                // Takes the first Set-Cookie value, keeps the text before ';' and removes the name
                // prefix: "oturum=abc; Path=/" becomes "abc".
                string cerez = yanit.Headers.GetValues("Set-Cookie").First().Split(';')[0].Substring("oturum=".Length);
                CoreWebView2 sayfa = SohbetSayfasi;
                UI(() => sayfa.CookieManager.AddOrUpdateCookie(sayfa.CookieManager.CreateCookie("oturum", cerez, "127.0.0.1", "/")));
                return cerez;
            }
        }

        internal void OturumuKapat()
        {
            CoreWebView2 sayfa = SohbetSayfasi;
            UI(() => sayfa.CookieManager.DeleteAllCookies());
        }

        /// <summary>Sunucunun çerezle verdiği JSON ve durum kodu.</summary>
        internal static (int Durum, string Govde) Sor(string yol, string cerez)
        {
            using (var istemci = new HttpClient(new HttpClientHandler { UseCookies = false }))
            using (var istek = new HttpRequestMessage(HttpMethod.Get, Adres + yol))
            {
                istek.Headers.Add("Cookie", "oturum=" + cerez);
                var yanit = istemci.SendAsync(istek).Result;
                // Both calls block with Result; a non-200 status is returned as it is rather than
                // thrown.
                return ((int)yanit.StatusCode, yanit.Content.ReadAsStringAsync().Result);
            }
        }

        public void Dispose()
        {
            // Closing the window ends Application.Run on its thread; errors are ignored so that
            // the server is still stopped.
            try { UI(() => Pencere.Close()); } catch { }
            SunucuDurdur();
        }
    }
}
