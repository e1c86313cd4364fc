/*
 * Tests how the code section works with its OpenCode server through the shared Ortam fixture. Each
 * test sends an islem to the code page with KodIste, then checks the reply envelope, the status
 * messages pushed to the page, or the OpenCodeSunucusu object itself. Every test instance gets a
 * fresh temporary project folder: the constructor creates it, and Dispose first makes the server
 * close it and then deletes it. AnahtarlaAc is the common setup: log in so an API key is stored,
 * open the code section, open the folder, and wait until the server is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TelroDex.Testler
{
    [Collection("TelroDex")]
    public sealed class OpenCodeTestleri : IDisposable
    {
        private readonly Ortam o;
        /// <summary>
        /// A Guid in the "N" format is 32 hex digits without dashes, so every instance gets its own
        /// folder name.
        /// </summary>
        private readonly string klasor = Path.Combine(Path.GetTempPath(), "telrodex-proje-" + Guid.NewGuid().ToString("N"));

        public OpenCodeTestleri(Ortam ortam)
        {
            o = ortam;
            Directory.CreateDirectory(klasor);
        }

        public void Dispose()
        {
            // Closing the folder first stops the server's use of it, so the recursive delete can
            // succeed.
            o.UI(() => o.Pencere.Kod.Sunucu.KlasoruKapat());
            Directory.Delete(klasor, true);
        }

        private OpenCodeSunucusu Sunucu => o.Pencere.Kod.Sunucu;

        /// <summary>
        /// Sends a proxied "istek" and waits up to 300 seconds for the reply. It asserts that the
        /// HTTP status is 200 and returns only the "veri" payload, so callers never see a failed
        /// response.
        /// </summary>
        private Dictionary<string, object> Istek(string yontem, string yol, object govde = null)
        {
            var yanit = (Dictionary<string, object>)o.KodIste("istek", new Dictionary<string, object>
            {
                ["yontem"] = yontem, ["yol"] = yol, ["govde"] = govde
            }, 300)["sonuc"];
            Assert.Equal(200, yanit["durum"]);
            return (Dictionary<string, object>)yanit["veri"];
        }

        /// <summary>
        /// Collects every "sunucu" state pushed to the code page in order, for example Basliyor
        /// then Calisiyor, so that callers can count states or look only at the ones after a given
        /// point.
        /// </summary>
        private List<string> SunucuDurumlari() => Ortam.Iletiler(o.KodSayfasi).Where(m => m.ContainsKey("ileti"))
            .Select(m => (Dictionary<string, object>)m["ileti"]).Where(m => Equals(m["tur"], "sunucu"))
            .Select(m => (string)((Dictionary<string, object>)m["durum"])["sunucu"]).ToList();

        /// <summary>
        /// Logging in stores the API key for the user. Waiting until the stored key's user equals
        /// kullanici shows the app has fetched the key before the folder opens, and the server then
        /// gets up to 120 seconds to reach Calisiyor. The session cookie is returned for direct
        /// calls to the site.
        /// </summary>
        private string AnahtarlaAc(string kullanici)
        {
            string cerez = o.GirisYap(kullanici);
            o.KodAc();
            o.Bekle(() => AnahtarKasasi.KullaniciOku("TelroDex:api-anahtari") == kullanici);
            o.KodIste("klasorAc", new Dictionary<string, object> { ["yol"] = klasor });
            o.Bekle(() => Sunucu.Durum == OpenCodeSunucusu.Hal.Calisiyor, 120);
            return cerez;
        }

        [Fact]
        public void KlasorAcSunucuyuBaslatir_IstekYankilanir_OlaylarGelir_KullanimSayilir_YenidenBaslarKapanir()
        {
            string cerez = AnahtarlaAc("deniz");
            Assert.Equal(Path.GetFullPath(klasor), Sunucu.Klasor);

            // An empty body creates a new session, and its "id" builds the message path.
            string oturum = (string)Istek("POST", "/session", new Dictionary<string, object>())["id"];
            var cevap = Istek("POST", "/session/" + oturum + "/message", new Dictionary<string, object>
            {
                ["parts"] = new object[] { new Dictionary<string, object> { ["type"] = "text", ["text"] = "merhaba dünya" } }
            });
            // Only the "text" parts of the reply are kept and joined with spaces, so the echoed
            // input is found wherever it appears among them.
            var metinler = ((object[])cevap["parts"]).Cast<Dictionary<string, object>>().Where(p => Equals(p["type"], "text")).Select(p => (string)p["text"]);
            Assert.Contains("merhaba dünya", string.Join(" ", metinler));
            // At least one pushed "olay" message shows that server events reach the page.
            Assert.Contains(Ortam.Iletiler(o.KodSayfasi), m => m.ContainsKey("ileti") && Equals(((Dictionary<string, object>)m["ileti"])["tur"], "olay"));
            // The usage endpoint is read with the same cookie; a count above zero shows the
            // proxied requests were counted for this user.
            var kullanim = Json.Nesne(Ortam.Sor("api/kullanim", cerez).Govde);
            Assert.True((int)kullanim["istek"] > 0);
            File.WriteAllText(Path.Combine(klasor, "ayar.json"), "{\"a\":1}");
            // No yontem is given here; the file path is relative to the opened folder, and the raw
            // file text comes back as "veri".
            var okunan = (Dictionary<string, object>)o.KodIste("istek", new Dictionary<string, object> { ["yol"] = "/api/fs/read/ayar.json" }, 300)["sonuc"];
            Assert.Equal("{\"a\":1}", okunan["veri"]);

            // States already seen are counted first, so only the restart's own states are checked:
            // after skipping to the first new "Basliyor", a later "Calisiyor" must follow.
            int once = SunucuDurumlari().Count;
            o.KodIste("yenidenBaslat");
            o.Bekle(() => SunucuDurumlari().Skip(once).SkipWhile(d => d != "Basliyor").Contains("Calisiyor"), 120);

            o.KodIste("klasorKapat");
            Assert.Equal(OpenCodeSunucusu.Hal.Kapali, Sunucu.Durum);
            Assert.Null(Sunucu.Klasor);
            // After the folder closes, a request gets durum 0 instead of an HTTP status, because
            // no server answers it.
            Assert.Equal(0, ((Dictionary<string, object>)o.KodIste("istek", new Dictionary<string, object> { ["yol"] = "/config" })["sonuc"])["durum"]);
        }

        [Fact]
        public void GithubAcikkenOpenCodeGithubAraclariniAlir()
        {
            // A GitHub token is stored first so that githubKaydet can turn the tools on; saving
            // restarts the server, which is why the test waits for Calisiyor again.
            AnahtarKasasi.Yaz("ghp_deneme", "octocat", "TelroDex:github-jetonu");
            try
            {
                AnahtarlaAc("deniz");
                o.KodIste("githubKaydet", new Dictionary<string, object> { ["setler"] = new object[] { "repos" }, ["acik"] = true });
                o.Bekle(() => Sunucu.Durum == OpenCodeSunucusu.Hal.Calisiyor, 120);
                // The server's live config must contain an mcp.github entry that points to
                // Github.McpAdresi and carries the chosen toolsets in the X-MCP-Toolsets header.
                var github = (Dictionary<string, object>)((Dictionary<string, object>)Istek("GET", "/config")["mcp"])["github"];
                Assert.Equal(Github.McpAdresi, github["url"]);
                Assert.Equal("repos", ((Dictionary<string, object>)github["headers"])["X-MCP-Toolsets"]);
            }
            finally
            {
                o.KodIste("githubSil");
            }
        }

        [Fact]
        public void AnahtarYokkenAnahtarYokDer_KonsolKomutuCiktiKodVeYeniKonumVerir()
        {
            // With the session cookie and stored key both removed, opening a folder must report
            // "anahtar-yok" on the server object and in the last pushed status.
            o.OturumuKapat();
            AnahtarKasasi.Sil("TelroDex:api-anahtari");
            o.KodAc();
            o.KodIste("klasorAc", new Dictionary<string, object> { ["yol"] = klasor });
            o.Bekle(() => Sunucu.Hata == "anahtar-yok" && Equals(o.SonDurum()["hata"], "anahtar-yok"));

            // Console commands run even without a key; Set-Location moves one level up, so "konum"
            // must be the project's parent folder after a trailing '/' is trimmed.
            var sonuc = (Dictionary<string, object>)o.KodIste("komut", new Dictionary<string, object>
            {
                ["komut"] = "Write-Output 'merhaba konsol'; Set-Location .."
            }, 120)["sonuc"];
            Assert.Equal("merhaba konsol", sonuc["cikti"]);
            Assert.Equal(0, sonuc["kod"]);
            Assert.Equal(Path.GetDirectoryName(Path.GetFullPath(klasor)), ((string)sonuc["konum"]).TrimEnd('/'));
        }

        [Fact]
        public void KonsolHatasiDuzMetinGelir_CikisKoduKomutunkidir()
        {
            o.KodAc();
            o.KodIste("klasorAc", new Dictionary<string, object> { ["yol"] = klasor });
            o.Bekle(() => Sunucu.Klasor != null);
            Dictionary<string, object> Komut(string komut) => (Dictionary<string, object>)o.KodIste("komut",
                new Dictionary<string, object> { ["komut"] = komut }, 120)["sonuc"];

            var sonuc = Komut("Get-Item yok.txt");
            Assert.Matches("^\\s*Get-Item: [^\u001b]*Cannot find path '[^']*yok.txt' because it does not exist.$", (string)sonuc["cikti"]);
            Assert.Equal(1, sonuc["kod"]);
            // A different failing command exits with 2, which shows that "kod" is the command's
            // own exit code and not a fixed error value.
            Assert.Equal(2, Komut("ls /olmayan")["kod"]);
            string ust = Path.GetDirectoryName(klasor);
            sonuc = Komut("cd ..; Get-Location");
            Assert.Contains(ust, (string)sonuc["cikti"]);
            Assert.Equal(ust, sonuc["konum"]);
        }

        [Fact]
        public void EvKlasoruCalismaOrtamiOlarakReddedilir()
        {
            o.KodAc();
            var sayfa = o.KodSayfasi;
            string ev = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The message is injected directly with id -1 and BeginInvoke, because refusing the
            // folder opens a modal warning, and KodIste would block on the UI thread while that
            // warning is up.
            o.Pencere.BeginInvoke(new Action(() => sayfa.SayfadanGonder(Json.Yaz(new Dictionary<string, object>
            {
                ["id"] = -1, ["ileti"] = new Dictionary<string, object> { ["islem"] = "klasorAc", ["yol"] = ev }
            }))));
            Form uyari = null;
            // The warning is found by its title off the UI thread; after it closes, the server's
            // folder must not be the home folder.
            o.Bekle(() => (uyari = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Bu klasör çok geniş")) != null, arayuzde: false);
            o.UI(() => uyari.Close());
            Assert.NotEqual(ev, Sunucu.Klasor);
        }

        [Fact]
        public void OpenCodeKurBuradaIndirilemediIletisiyleBiter()
        {
            o.KodAc();
            // The install request is accepted at once with true; the failure is reported later
            // through the "kurulum" part of the pushed status, which the test polls for up to 120
            // seconds.
            Assert.Equal(true, o.KodIste("opencodeKur")["sonuc"]);
            o.Bekle(() => o.SonDurum()["kurulum"] is Dictionary<string, object> k && Equals(k["durum"], "hata"), 120);
            Assert.Equal("İndirilemedi. İnternet bağlantını denetle.", ((Dictionary<string, object>)o.SonDurum()["kurulum"])["ileti"]);
            // The failed download leaves the existing install usable, and yenidenAra still reports
            // OpenCodeKurucu.Ikili as the binary found.
            Assert.True(OpenCodeKurucu.KuruluMu);
            Assert.Equal(OpenCodeKurucu.Ikili, ((Dictionary<string, object>)o.KodIste("yenidenAra")["sonuc"])["opencode"]);
        }

        [Fact]
        public void KonumGezgindeAcilir_CalisiyorIsaretiUygulamayaGecer()
        {
            o.KodAc();
            string ev = Environment.GetEnvironmentVariable("HOME");
            o.KodIste("konumAc", new Dictionary<string, object> { ["yol"] = klasor });
            // The test expects a file explorer.log under HOME whose text names the folder; it is
            // polled off the UI thread because the file is written outside the window.
            o.Bekle(() => File.Exists(Path.Combine(ev, "explorer.log")) && File.ReadAllText(Path.Combine(ev, "explorer.log")).Contains(klasor), arayuzde: false);

            // The "calisiyor" message sets Kod.Calisiyor in both directions, and the change is
            // visible as soon as KodIste returns.
            o.KodIste("calisiyor", new Dictionary<string, object> { ["deger"] = true });
            Assert.True(o.Pencere.Kod.Calisiyor);
            o.KodIste("calisiyor", new Dictionary<string, object> { ["deger"] = false });
            Assert.False(o.Pencere.Kod.Calisiyor);
        }
    }
}
