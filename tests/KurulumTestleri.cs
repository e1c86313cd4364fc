/*
 * Tests the installation and uninstallation flows by driving the real forms from the test thread.
 * Calistir runs a start-up call on its own STA thread, as the program does. Bul polls
 * Application.OpenForms until a matching window appears, and every click is then marshalled onto
 * that window's thread with Invoke. The install test expects a cancelled setup window to make
 * Baslangic return false. The uninstall test creates a full set of installed state, starts removal
 * from the chat page, checks what was deleted, and restores the API key, preferences and embedded
 * files afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TelroDex.Testler
{
    /// <summary>
    /// The collection attribute gives the class the single shared Ortam fixture, and xUnit runs
    /// tests in one collection one after another, never in parallel.
    /// </summary>
    [Collection("TelroDex")]
    public sealed class KurulumTestleri
    {
        private readonly Ortam o;

        public KurulumTestleri(Ortam ortam)
        {
            o = ortam;
        }

        /// <summary>Programın yaptığı gibi kendi arayüz iş parçacığında çalıştırır.</summary>
        private static Thread Calistir(Action eylem)
        {
            // A background thread cannot keep the test process alive if it stays blocked in a
            // message loop, and Windows Forms needs the STA apartment set before Start.
            var isParcacigi = new Thread(() => eylem()) { IsBackground = true };
            isParcacigi.SetApartmentState(ApartmentState.STA);
            isParcacigi.Start();
            return isParcacigi;
        }

        /// <summary>Açılan pencereyi bekler.</summary>
        private static Form Bul(Func<Form, bool> hangisi)
        {
            // The deadline is checked after every failed lookup, so a window that never opens
            // fails the test after about 30 seconds instead of hanging it.
            DateTime son = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    // OpenForms is enumerated from the test thread while UI threads add or remove
                    // forms, which is why the enumeration can throw and is retried.
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(hangisi);
                    if (form != null) return form;
                }
                catch (InvalidOperationException)
                {
                    // Liste o sırada başka iş parçacığında değişti; yeniden bakılır.
                }
                Assert.True(DateTime.UtcNow < son, "Pencere açılmadı.");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void KuruluYerDisindaKurulumPenceresiAcilir_TasinabilirAnaPencereyiIster()
        {
            // The first call with the portable flag must succeed and leave KuruluYerdenMi false,
            // because the second call is expected to treat the program as running outside its
            // install location.
            Assert.True(Kurulum.Baslangic(new[] { "--tasinabilir" }));
            Assert.False(Kurulum.KuruluYerdenMi);

            // The flag starts as true, so the final Assert.False passes only if Baslangic really
            // returned false.
            bool sonuc = true;
            // Baslangic without arguments blocks while its setup window is open, so it runs on a
            // separate thread and the test finds the window with Bul.
            Thread isParcacigi = Calistir(() => sonuc = Kurulum.Baslangic(new string[0]));
            Form pencere = Bul(f => f is KurulumPenceresi);
            Assert.Equal("TelroDex'yu kur", pencere.Text);
            // The click must run on the window's own thread; pressing "Vazgeç" has to end
            // Baslangic so that Join returns within 10 seconds.
            pencere.Invoke(new Action(() => pencere.Controls.OfType<Button>().First(b => b.Text == "Vazgeç").PerformClick()));
            Assert.True(isParcacigi.Join(10000));
            Assert.False(sonuc);
        }

        [Fact]
        public void SitedenKaldirmaKlasorleriKaydiVeApiAnahtariniSiler_OpenCodeKalir()
        {
            // Creates an older installation to remove: the install folder, a placeholder exe and
            // an uninstall registry key carrying a DisplayVersion.
            Directory.CreateDirectory(Kurulum.Klasor);
            File.WriteAllText(Kurulum.Exe, "eski");
            using (var anahtar = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TelroDex"))
                anahtar.SetValue("DisplayVersion", "0.9.0");
            // The current key and its user are saved for the finally block, because the next line
            // replaces them with a throwaway value that removal must delete.
            string apiAnahtari = AnahtarKasasi.Oku("TelroDex:api-anahtari");
            string kullanici = AnahtarKasasi.KullaniciOku("TelroDex:api-anahtari");
            AnahtarKasasi.Yaz("tdx-silinecek", "ayşe", "TelroDex:api-anahtari");
            Tercihler.Kaydet();
            string gunluk = Path.Combine(Yapilandirma.YerelVeriKlasoru, "gunluk.txt");
            Gunluk.Yaz("kaldırma denemesi");
            Directory.CreateDirectory(Gomulu.KodKlasoru);
            // Uygulama kapanırken tercihleri yazar; testin ana penceresi yine de açık kalır.
            FormClosingEventHandler kalsin = (_, e) => e.Cancel = e.CloseReason == CloseReason.ApplicationExitCall;
            o.UI(() => o.Pencere.FormClosing += kalsin);
            try
            {
                var sohbet = o.SohbetSayfasi;
                // BeginInvoke is used because the removal message opens a modal window, and a
                // synchronous Invoke would block the test thread until that window closed.
                o.Pencere.BeginInvoke(new Action(() => sohbet.SayfadanGonder("{\"uygulama\":{\"islem\":\"kaldir\"}}")));
                Form pencere = Bul(f => f is KaldirmaPenceresi);
                pencere.Invoke(new Action(() =>
                {
                    // Unchecking this box keeps the OpenCode files, which is why "opencode" is
                    // expected later as the only folder left under local data.
                    pencere.Controls.OfType<CheckBox>().First(c => c.Text == "OpenCode'u da kaldır").Checked = false;
                    pencere.Controls.OfType<Button>().First(b => b.Text == "Kaldır").PerformClick();
                }));
                // "TelroDex kaldırıldı." iletisi.
                Form bilgi = Bul(f => f != pencere && !(f is AnaPencere) && f.Visible);
                bilgi.Invoke(new Action(bilgi.Close));
                o.Bekle(() => Directory.Exists(Yapilandirma.AyarKlasoru), 10, arayuzde: false);

                // Deletion finishes only after the message is closed, so the test polls off the UI
                // thread for up to 20 seconds until the install folder and the log file are gone.
                o.Bekle(() => !Directory.Exists(Kurulum.Klasor) && !File.Exists(gunluk), 20, arayuzde: false);
                Assert.False(Directory.Exists(Yapilandirma.AyarKlasoru));
                Assert.Equal(new[] { "opencode" }, Directory.GetDirectories(Yapilandirma.YerelVeriKlasoru).Select(Path.GetFileName));
                Assert.Null(Kurulum.KuruluSurum);
                Assert.False(AnahtarKasasi.KayitliMi);
                Assert.True(OpenCodeKurucu.KuruluMu);
            }
            finally
            {
                // Cleanup detaches the handler, restores the key only if one existed before,
                // rewrites preferences, and re-extracts the embedded code so later tests see the
                // same environment.
                o.UI(() => o.Pencere.FormClosing -= kalsin);
                if (apiAnahtari != null) AnahtarKasasi.Yaz(apiAnahtari, kullanici, "TelroDex:api-anahtari");
                Tercihler.Kaydet();
                Gomulu.Cikar();
            }
        }
    }
}
