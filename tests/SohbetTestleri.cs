/*
 * Tests the chat window through the shared Ortam fixture. They cover API key creation in the key
 * vault, status messages sent to the code view, the auto-update preference, login-page mode,
 * shortcut scripts, usage refresh, idea generation and logout. Each test drives the window on the
 * UI thread with o.UI, sends requests to the code view with o.KodIste, and polls with o.Bekle
 * until asynchronous state settles. All tests share one window and one site, so several end with
 * Sohbet.Yukle to put the chat page back for the next test.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace TelroDex.Testler
{
    /// <summary>
    /// Membership in the "TelroDex" collection gives every test the same Ortam instance, and xUnit
    /// runs the collection's tests one after another rather than in parallel.
    /// </summary>
    [Collection("TelroDex")]
    public sealed class SohbetTestleri
    {
        private readonly Ortam o;

        public SohbetTestleri(Ortam ortam)
        {
            o = ortam;
        }

        [Fact]
        public void OturumluHazirKullaniciyaAnahtarYapar_AnahtarHazirlaYenisiniYapar()
        {
            o.GirisYap("zeynep");
            o.KodAc();
            // Opening the code view with a session already in place must create a key owned by the
            // logged-in user, here "zeynep".
            o.Bekle(() => AnahtarKasasi.KullaniciOku("TelroDex:api-anahtari") == "zeynep");
            string ilk = AnahtarKasasi.Oku("TelroDex:api-anahtari");
            Assert.StartsWith("tdx-", ilk);
            // Açılıştaki denetim sürerken gelen istek yok sayılır; önce o biter.
            var suruyor = typeof(KodGorunumu).GetField("anahtarSuruyor", BindingFlags.Instance | BindingFlags.NonPublic);
            o.Bekle(() => o.SonDurum()?["anahtar"] == null && !(bool)suruyor.GetValue(o.Pencere.Kod));

            o.KodIste("anahtarHazirla");
            o.Bekle(() => AnahtarKasasi.Oku("TelroDex:api-anahtari") != ilk);
            Assert.Equal("zeynep", AnahtarKasasi.KullaniciOku("TelroDex:api-anahtari"));
        }

        [Fact]
        public void OturumYokkenDurumGirisYokDer()
        {
            o.OturumuKapat();
            // The stored key is deleted so that no key left by an earlier test is present when the
            // code view opens.
            AnahtarKasasi.Sil("TelroDex:api-anahtari");
            o.KodAc();
            o.Bekle(() => o.SonDurum()?["anahtar"] is Dictionary<string, object> a && Equals(a["durum"], "giris-yok"));
            // With no session, the status carries no account, so "hesap" is null.
            Assert.Null(o.SonDurum()["hesap"]);
        }

        [Fact]
        public void SitedenOtomatikGuncellemeKapanirVeDurumGeriGonderilir()
        {
            var sayfa = o.SohbetSayfasi;
            // Messages already sent are counted so that Skip(once) looks only at replies caused by
            // this test.
            int once = sayfa.Gonderilenler.Count;
            o.UI(() => sayfa.SayfadanGonder("{\"uygulama\":{\"islem\":\"otomatik\",\"deger\":false}}"));
            Assert.False(Tercihler.Oku().OtomatikGuncelle);
            // The last "uygulama" message after the site's request carries a "durum" dictionary.
            // It holds both the new otomatik value and the app version.
            var durum = (Dictionary<string, object>)Ortam.Iletiler(sayfa).Skip(once).Last(m => Equals(m["tur"], "uygulama"))["durum"];
            Assert.Equal(false, durum["otomatik"]);
            Assert.Equal(Yapilandirma.Surum, durum["surum"]);
            // The preference is set back to true, leaving it on for later tests in the collection.
            o.UI(() => sayfa.SayfadanGonder("{\"uygulama\":{\"islem\":\"otomatik\",\"deger\":true}}"));
            Assert.True(Tercihler.Oku().OtomatikGuncelle);
        }

        [Fact]
        public void GirisSayfasiSeciciyiGizlerKoduReddeder_BaskaAdresGorunumdeAcilmaz()
        {
            var sayfa = o.SohbetSayfasi;
            // The try/finally reloads the chat page even if an assertion fails, so the shared
            // window never stays in login mode.
            o.UI(() => o.Pencere.Sohbet.GirisSayfasi());
            try
            {
                Assert.True(o.Pencere.GirisModundaMi);
                Assert.False(o.UI(() => o.Pencere.Controls.OfType<BaslikCubugu>().Single().Controls.OfType<BolumSecici>().Single().Visible));
                // In login mode the section switch is refused: the chat view stays visible and the
                // code view stays hidden.
                o.UI(() => o.Pencere.BolumSec("kod"));
                Assert.True(o.UI(() => o.Pencere.Sohbet.Visible && !o.Pencere.Kod.Visible));
            }
            finally
            {
                o.UI(() => o.Pencere.Sohbet.Yukle());
            }
            Assert.False(o.Pencere.GirisModundaMi);

            // Sitede kalmayan adres görünümde açılmaz; tarayıcıya bırakılır.
            o.UI(() => sayfa.Navigate("https://baska.example/"));
            // Source stays at Ortam.Adres, which shows the navigation was cancelled rather than
            // followed.
            Assert.Equal(Ortam.Adres, sayfa.Source);
        }

        [Fact]
        public void KisayollarSitedekiDugmelereTiklar_KodSayfasiSitenAyarSayfalariniAcar()
        {
            var sayfa = o.SohbetSayfasi;
            int once = sayfa.CalistirilanBetikler.Count;
            o.UI(() => o.Pencere.Komut("yeni-sohbet"));
            o.UI(() => sayfa.SayfadanGonder("{\"kisayol\":\"yeni-sohbet\"}"));
            o.UI(() => sayfa.SayfadanGonder("{\"kisayol\":\"ara\"}"));
            o.UI(() => o.Pencere.Komut("uygulama-ayarlari"));
            var betikler = sayfa.CalistirilanBetikler.Skip(once).ToList();
            // Two chat-new clicks are expected: one from the window command and one from the
            // page's shortcut message.
            Assert.Equal(2, betikler.Count(b => b.Contains("getElementById(\"chat-new\")")));
            Assert.Contains(betikler, b => b.Contains("getElementById(\"search-open\")"));
            Assert.Contains(betikler, b => b.Contains("getElementById(\"settings-open\")"));

            o.KodAc();
            o.KodIste("kullanimAc");
            // kullanimAc switches back to the chat view and navigates it to the usage settings
            // page.
            Assert.True(o.UI(() => o.Pencere.Sohbet.Visible));
            Assert.Equal(Ortam.Adres + "ayarlar/kullanim", sayfa.Source);
            o.KodIste("hesapAyarlari");
            Assert.Equal(Ortam.Adres + "ayarlar/hesap", sayfa.Source);
            o.UI(() => o.Pencere.Sohbet.Yukle());
        }

        [Fact]
        public void KodSayfasiKullanimiYeniler_SiteAyarlariniAcar_CikisYapar()
        {
            string cerez = o.GirisYap("ali");
            o.KodAc();
            o.Bekle(() => AnahtarKasasi.KullaniciOku("TelroDex:api-anahtari") == "ali" && o.SonDurum()?["anahtar"] == null);
            // Anahtarla yapılan model çağrısı kullanıma sayılır; sayfa yenileyince görür.
            using (var istemci = new HttpClient())
            {
                istemci.DefaultRequestHeaders.Add("Authorization", "Bearer " + AnahtarKasasi.Oku("TelroDex:api-anahtari"));
                Assert.True(istemci.PostAsync(Ortam.Adres + "v1/chat/completions", new StringContent(
                    "{\"model\":\"qwen3-coder-30b\",\"messages\":[{\"role\":\"user\",\"content\":\"merhaba\"}]}", Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode);
            }
            o.KodIste("kullanimYenile");
            o.Bekle(() => o.SonDurum()?["kullanim"] is Dictionary<string, object> k && Equals(k["istek"], 1));

            var sayfa = o.SohbetSayfasi;
            int once = sayfa.CalistirilanBetikler.Count;
            o.KodIste("ayarlariAc");
            Assert.True(o.UI(() => o.Pencere.Sohbet.Visible));
            Assert.Contains(sayfa.CalistirilanBetikler.Skip(once), b => b.Contains("getElementById(\"settings-open\")"));

            o.UI(() => o.Pencere.BolumSec("kod"));
            o.KodIste("cikisYap");
            // The cookie returned at login must get 401 once logout has ended the session on the
            // server.
            o.Bekle(() => Ortam.Sor("api/hesap", cerez).Durum == 401, arayuzde: false);
            Assert.True(o.UI(() => o.Pencere.Sohbet.Visible));
            o.UI(() => o.Pencere.Sohbet.Yukle());
        }

        [Fact]
        public void FikirUretKodSayfasindanSununcununFikirleriniVerir()
        {
            o.GirisYap("zeynep");
            o.KodAc();
            var yanit = o.KodIste("fikirUret", new Dictionary<string, object>
            {
                ["onceki"] = new object[] { "«Giriş sayfası» için birim testleri yaz" }, ["basliklar"] = new object[] { "Giriş sayfası" }
            });
            // The reply's sonuc.fikirler is an array of dictionaries, each holding a "baslik"
            // title.
            var fikirler = (object[])((Dictionary<string, object>)yanit["sonuc"])["fikirler"];
            var basliklar = fikirler.Cast<Dictionary<string, object>>().Select(f => (string)f["baslik"]).ToList();
            Assert.Contains("«Giriş sayfası» kodunu sadeleştir", basliklar);
            // An idea already listed in "onceki" must not be offered again.
            Assert.DoesNotContain("«Giriş sayfası» için birim testleri yaz", basliklar);
        }

        [Fact]
        public void CikisYapOturumuBitirirCerezleriSilerGirisSayfasiniAcar()
        {
            string cerez = o.GirisYap("mert");
            Assert.Equal(200, Ortam.Sor("api/hesap", cerez).Durum);
            // CikisYap returns a task that is waited on here, so the checks that follow see the
            // finished logout.
            o.UI(() => o.Pencere.Sohbet.CikisYap()).Wait();
            Assert.Equal(401, Ortam.Sor("api/hesap", cerez).Durum);
            // The web view must keep no cookies for the site after logout.
            Assert.Empty(o.SohbetSayfasi.CookieManager.GetCookiesAsync(Ortam.Adres).Result);
            Assert.Equal(Ortam.Adres + "giris", o.SohbetSayfasi.Source);
            o.UI(() => o.Pencere.Sohbet.Yukle());
        }
    }
}
