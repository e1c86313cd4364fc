/*
 * Tests the update check and download against the local server that Ortam starts with given
 * arguments. Denetle sends the "denetle" command to the main window on the UI thread. It then
 * waits until the chat page has received a new "uygulama" message whose state is no longer
 * "denetleniyor", and returns that state. Each test restarts the server with the current version
 * in finally, so later tests in the shared collection start from an up-to-date state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TelroDex.Testler
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, so they can share the single Ortam and
    /// its server without interleaving.
    /// </summary>
    [Collection("TelroDex")]
    public sealed class GuncellemeTestleri
    {
        private readonly Ortam o;

        public GuncellemeTestleri(Ortam ortam)
        {
            o = ortam;
        }

        /// <summary>Ayarlar'ın "denetle" komutu; sayfaya gönderilen son uygulama durumu.</summary>
        private Dictionary<string, object> Denetle()
        {
            var sayfa = o.SohbetSayfasi;
            // Messages sent before the command are skipped, so a state left over from an earlier
            // check cannot satisfy the wait.
            int once = sayfa.Gonderilenler.Count;
            o.UI(() => o.Pencere.UygulamaKomutu(new Dictionary<string, object> { ["islem"] = "denetle" }));
            Dictionary<string, object> durum = null;
            // Bekle polls the lambda, which stores its latest result in durum; if the new messages
            // are [denetleniyor, guncel], the last non-checking one, guncel, is returned.
            o.Bekle(() => (durum = Ortam.Iletiler(sayfa).Skip(once).Where(m => Equals(m["tur"], "uygulama"))
                .Select(m => (Dictionary<string, object>)m["durum"]).LastOrDefault(d => !Equals(d["durum"], "denetleniyor"))) != null);
            return durum;
        }

        [Fact]
        public void DenetleYeniSurumuNotlariylaGuncelSurumuVeSunucusuzHatayiBildirir()
        {
            try
            {
                // Repeated --notlar arguments must come back as an ordered array of notes.
                o.SunucuBaslat("--surum", "1.10.0", "--notlar", "Kod bölümü hızlandı", "--notlar", "Hatalar giderildi");
                var durum = Denetle();
                var yeni = (Dictionary<string, object>)durum["yeni"];
                Assert.Equal("1.10.0", yeni["surum"]);
                Assert.Equal(new object[] { "Kod bölümü hızlandı", "Hatalar giderildi" }, (object[])yeni["notlar"]);
                // When a newer version is found, the state field is null rather than "guncel" or
                // "hata".
                Assert.Null(durum["durum"]);

                o.SunucuBaslat("--surum", Yapilandirma.Surum);
                durum = Denetle();
                Assert.Equal("guncel", durum["durum"]);
                Assert.Null(durum["yeni"]);

                // With the server stopped, the check must report the fixed connection error
                // message.
                o.SunucuDurdur();
                durum = Denetle();
                Assert.Equal("hata", durum["durum"]);
                Assert.Equal("Sürüm bilgisine ulaşılamadı. İnternet bağlantını denetle.", durum["ileti"]);
            }
            finally
            {
                o.SunucuBaslat("--surum", Yapilandirma.Surum);
            }
        }

        [Fact]
        public void IndirSunulanExeyiYazarVeYuzdeYuzuBildirir()
        {
            // The bytes follow i mod 256, so a byte-for-byte comparison catches missing or
            // reordered data.
            string exe = Path.GetTempFileName();
            File.WriteAllBytes(exe, Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray());
            try
            {
                o.SunucuBaslat("--surum", "9.0.0", "--exe", exe);
                // Reading also sets Guncelleme.Bekleyen to the very same object.
                var bilgi = Guncelleme.Oku().Result;
                Assert.Same(bilgi, Guncelleme.Bekleyen);
                var yuzdeler = new List<int>();
                // The progress list is locked because the callback may run on another thread, and
                // the final report must be 100.
                string inen = Guncelleme.Indir(bilgi, y => { lock (yuzdeler) yuzdeler.Add(y); }).Result;
                Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(inen));
                Assert.Equal(100, yuzdeler.Last());

                // Cleanup must remove the file that was just downloaded.
                Guncelleme.EskiIndirmeleriSil();
                Assert.False(File.Exists(inen));
            }
            finally
            {
                o.SunucuBaslat("--surum", Yapilandirma.Surum);
                // A new read makes Bekleyen reflect the current version again instead of 9.0.0.
                Guncelleme.Oku().Wait();
                File.Delete(exe);
            }
        }
    }
}
