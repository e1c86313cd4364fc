/*
 * Exercises the request bridge of the Kod page. Each test opens the page through Ortam.KodAc and
 * sends named requests with KodIste, as the page would. It then checks the reply together with
 * what ended up in the preference file (read back with Tercihler.Oku), in AnahtarKasasi or on the
 * clipboard. Tests that change shared state put it back (default model, open folder, API key),
 * because the collection shares one Ortam, the real preferences and the credential store.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TelroDex.Testler
{
    [Collection("TelroDex")]
    public sealed class KodTestleri
    {
        private readonly Ortam o;

        public KodTestleri(Ortam ortam)
        {
            o = ortam;
        }

        [Fact]
        public void KodSayfasiCikarilipYuklenirVeHazirDurumuVerir()
        {
            // KodAc returns the ready state, which must list one entry per model and include
            // server and recent-folder data.
            var durum = o.KodAc();
            Assert.True(File.Exists(Path.Combine(Gomulu.KodKlasoru, "index.html")));
            // Read through the stub's SanalKlasor, this proves that the page's virtual host points
            // at the extracted folder.
            Assert.Equal(Gomulu.KodKlasoru, o.KodSayfasi.SanalKlasor("kod.telrodex.yerel"));
            Assert.Contains(o.KodSayfasi.EklenenBetikler, b => b.Contains("messageHandlers"));
            Assert.Equal(Yapilandirma.Modeller.Length, ((object[])durum["modeller"]).Length);
            Assert.True(durum.ContainsKey("sunucu") && durum.ContainsKey("sonKlasorler"));
            // An unknown operation yields an error that names it.
            Assert.Equal("bilinmeyen işlem: yok", o.KodIste("yok")["hata"]);
        }

        [Fact]
        public void ModelSecimiVeGizlilikOnayiSaklanir_BilinmeyenModelReddedilir()
        {
            o.KodAc();
            o.KodIste("modelSec", new Dictionary<string, object> { ["model"] = "gpt-oss-120b" });
            // Reading the file, not Deger, proves the choice was saved to disk.
            Assert.Equal("gpt-oss-120b", Tercihler.Oku().VarsayilanModel);
            o.KodIste("modelSec", new Dictionary<string, object> { ["model"] = "olmayan-model" });
            // An unknown model leaves the previous choice in place.
            Assert.Equal("gpt-oss-120b", Tercihler.Oku().VarsayilanModel);
            // Restores the default model for the tests that follow.
            o.KodIste("modelSec", new Dictionary<string, object> { ["model"] = Yapilandirma.Modeller[0].Kimlik });

            o.KodIste("gizlilikOnayla");
            Assert.True(Tercihler.Oku().GizlilikOnayi);
            // If sonuc is not a dictionary, the expression yields null and the assertion fails.
            Assert.Equal(true, o.KodIste("durum")["sonuc"] is Dictionary<string, object> d ? d["gizlilikOnayi"] : null);
        }

        [Fact]
        public void OrtamGorunumuListedekiSimgeVeRenkleSaklanir_AcikOrtamKaldirilincaKapanir()
        {
            // A GUID-named temporary folder keeps runs apart.
            string klasor = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telrodex-ortam-" + System.Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                o.KodAc();
                o.KodIste("ortamGorunum", new Dictionary<string, object> { ["yol"] = klasor, ["ikon"] = "book", ["renk"] = "yesil" });
                // The icon is unknown, and the test expects both book and yesil kept, so the whole
                // request, including the color mavi, must be rejected.
                o.KodIste("ortamGorunum", new Dictionary<string, object> { ["yol"] = klasor, ["ikon"] = "bilinmeyen", ["renk"] = "mavi" });
                var ortam = ((object[])o.SonDurum()["sonKlasorler"]).Cast<Dictionary<string, object>>().Single(k => Equals(k["yol"], klasor));
                Assert.Equal("book", ortam["ikon"]);
                Assert.Equal("yesil", ortam["renk"]);

                o.KodIste("klasorAc", new Dictionary<string, object> { ["yol"] = klasor });
                // Opening is asynchronous, so the test waits until the server reports the folder.
                o.Bekle(() => o.Pencere.Kod.Sunucu.Klasor == klasor);
                // The upper-cased path checks that removal ignores case and that it also closes
                // the folder that is currently open.
                o.KodIste("ortamKaldir", new Dictionary<string, object> { ["yol"] = klasor.ToUpperInvariant() });
                Assert.Null(o.Pencere.Kod.Sunucu.Klasor);
                Assert.Null(Tercihler.OrtamBul(klasor));
            }
            finally
            {
                // The folder is closed on the UI thread before it is deleted.
                o.UI(() => o.Pencere.Kod.Sunucu.KlasoruKapat());
                Directory.Delete(klasor, true);
            }
        }

        [Fact]
        public void KopyalaPanoyaYazar_BosMetinPanoyuBosaltir()
        {
            o.KodAc();
            o.KodIste("kopyala", new Dictionary<string, object> { ["metin"] = "irm https://kurulum.example | iex" });
            // Clipboard calls go through o.UI because the clipboard needs the STA user-interface
            // thread.
            Assert.Equal("irm https://kurulum.example | iex", o.UI(() => System.Windows.Forms.Clipboard.GetText()));
            // Empty text must leave no text on the clipboard instead of storing an empty string.
            o.KodIste("kopyala", new Dictionary<string, object> { ["metin"] = "" });
            Assert.False(o.UI(() => System.Windows.Forms.Clipboard.ContainsText()));
        }

        [Fact]
        public void KasaGizliyiVeKullaniciyiYazarOkurSiler_KayitliMiApiAnahtariniIzler()
        {
            // A separate target keeps the real credentials untouched.
            const string hedef = "TelroDex:deneme";
            int degisti = 0;
            System.Action dinleyici = () => degisti++;
            AnahtarKasasi.Degisti += dinleyici;
            try
            {
                Assert.True(AnahtarKasasi.Yaz("gizli-değer", "ayşe", hedef));
                Assert.Equal("gizli-değer", AnahtarKasasi.Oku(hedef));
                Assert.Equal("ayşe", AnahtarKasasi.KullaniciOku(hedef));
                AnahtarKasasi.Sil(hedef);
                Assert.Null(AnahtarKasasi.Oku(hedef));
                Assert.Null(AnahtarKasasi.KullaniciOku(hedef));
                // Two changes are counted, one for Yaz and one for Sil; reads raise nothing.
                Assert.Equal(2, degisti);
            }
            finally
            {
                AnahtarKasasi.Degisti -= dinleyici;
            }

            // The real API key and user are saved first so they can be put back, since KayitliMi
            // tracks only this target.
            string onceki = AnahtarKasasi.Oku("TelroDex:api-anahtari");
            string kullanici = AnahtarKasasi.KullaniciOku("TelroDex:api-anahtari");
            AnahtarKasasi.Sil("TelroDex:api-anahtari");
            Assert.False(AnahtarKasasi.KayitliMi);
            AnahtarKasasi.Yaz("tdx-deneme", "ayşe", "TelroDex:api-anahtari");
            Assert.True(AnahtarKasasi.KayitliMi);
            if (onceki != null) AnahtarKasasi.Yaz(onceki, kullanici, "TelroDex:api-anahtari");
            else AnahtarKasasi.Sil("TelroDex:api-anahtari");
        }

        [Fact]
        public void GithubKaydetJetonsuzKayitliJetonuKorur_SinirAsiliriniReddeder_SilKapatir()
        {
            o.KodAc();
            // A token stored in advance with an account lets a request without "jeton" reuse it.
            AnahtarKasasi.Yaz("ghp_deneme", "octocat", "TelroDex:github-jetonu");
            var yanit = o.KodIste("githubKaydet", new Dictionary<string, object>
            {
                ["setler"] = new object[] { "repos", "issues", "bilinmeyen" }, ["yazma"] = false, ["acik"] = true
            });
            var durum = (Dictionary<string, object>)yanit["sonuc"];
            Assert.Equal(true, durum["bagli"]);
            Assert.Equal("octocat", durum["hesap"]);
            // The unknown set "bilinmeyen" is dropped and the known ones keep their order.
            Assert.Equal(new object[] { "repos", "issues" }, (object[])durum["setler"]);
            var okunan = Tercihler.Oku();
            Assert.True(okunan.GithubAcik);
            Assert.False(okunan.GithubYazma);
            Assert.Equal("ghp_deneme", AnahtarKasasi.Oku("TelroDex:github-jetonu"));

            // Bütün setler yazma açıkken bağlam sınırını aşar: hiçbiri kaydedilmez.
            yanit = o.KodIste("githubKaydet", new Dictionary<string, object>
            {
                ["setler"] = new object[] { "repos", "issues", "pull_requests", "actions" }, ["yazma"] = true, ["acik"] = true
            });
            // The rejected request leaves the previously saved sets unchanged.
            Assert.StartsWith("Seçilen araçlar bağlamın", (string)yanit["hata"]);
            Assert.Equal(new[] { "repos", "issues" }, Tercihler.Oku().GithubSetleri);

            // githubSil must remove the token and turn off GithubAcik.
            durum = (Dictionary<string, object>)o.KodIste("githubSil")["sonuc"];
            Assert.Equal(false, durum["bagli"]);
            Assert.Null(AnahtarKasasi.Oku("TelroDex:github-jetonu"));
            Assert.False(Tercihler.Oku().GithubAcik);
        }

        [Fact]
        public void GithubKaydetGithubaUlasilamazsaDogrulaIletisiyleDonerHicbirSeyYazmaz()
        {
            o.KodAc();
            // With no stored token, a failed attempt must store nothing.
            AnahtarKasasi.Sil("TelroDex:github-jetonu");
            var yanit = o.KodIste("githubKaydet", new Dictionary<string, object>
            {
                ["jeton"] = "ghp_yeni", ["setler"] = new object[] { "repos" }, ["acik"] = true
            }, 60);
            Assert.Equal("GitHub'a ulaşılamadı. İnternet bağlantını denetle.", yanit["hata"]);
            Assert.Null(AnahtarKasasi.Oku("TelroDex:github-jetonu"));
        }
    }
}
