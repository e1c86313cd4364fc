/*
 * Tests the main window: its title bar, switching sections with Ctrl keys, bringing an open window
 * to the front on a second launch, saving and restoring bounds, asking before close while a code
 * task runs, saving Tercihler and its recent folders, and passing the theme from the chat page to
 * the window and the code page. Most steps run on the shared window through o.UI. Some tests build
 * extra AnaPencere instances on the UI thread and reach private members with reflection.
 * Preferences are written to the real file, so tests put back the state they change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TelroDex.Testler
{
    [Collection("TelroDex")]
    public sealed class PencereTestleri
    {
        private readonly Ortam o;

        public PencereTestleri(Ortam ortam)
        {
            o = ortam;
        }

        private void Tus(Keys tus)
        {
            // ProcessCmdKey is not public, so reflection calls it with an empty Message; this runs
            // the same shortcut handling as a real key press without needing focus.
            var yontem = typeof(AnaPencere).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic);
            o.UI(() => yontem.Invoke(o.Pencere, new object[] { new Message(), tus }));
        }

        [Fact]
        public void PencereBaslikCubuguVeIkiBolumleAcilir_CtrlIleBolumDegisirVeSaklanir()
        {
            Assert.True(o.UI(() => o.Pencere.Visible && o.Pencere.Sohbet != null && o.Pencere.Kod != null));
            // Single requires exactly one title bar, and it must hold the section picker, logo,
            // version label and exactly three window buttons.
            var cubuk = o.UI(() => o.Pencere.Controls.OfType<BaslikCubugu>().Single());
            Assert.True(o.UI(() => cubuk.Controls.OfType<BolumSecici>().Any() && cubuk.Controls.OfType<LogoEtiketi>().Any()
                && cubuk.Controls.OfType<SurumEtiketi>().Any() && cubuk.Controls.OfType<PencereDugmesi>().Count() == 3));

            // Ctrl+2 shows the code section, hides chat and saves "kod" as SonBolum right away, as
            // reading the file back shows; Ctrl+1 reverses all of this.
            Tus(Keys.Control | Keys.D2);
            Assert.True(o.UI(() => o.Pencere.Kod.Visible && !o.Pencere.Sohbet.Visible));
            Assert.Equal("kod", Tercihler.Oku().SonBolum);
            Tus(Keys.Control | Keys.D1);
            Assert.True(o.UI(() => o.Pencere.Sohbet.Visible && !o.Pencere.Kod.Visible));
            Assert.Equal("sohbet", Tercihler.Oku().SonBolum);

            // Açılış görünümleri kurmadan menüden son ortam, Sohbet hazırlanırken Kod seçilirse yok sayılır.
            string klasor = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "erken-proje")).FullName;
            // The folder is added to the recent list so that the menu built below has an entry for
            // it.
            Tercihler.SonKlasorEkle(klasor);
            o.UI(() =>
            {
                // A fresh window whose start-up views are not built yet: its private menu is
                // filled through reflection, the recent entry is clicked, and only a chat view is
                // assigned.
                var erken = new AnaPencere();
                var menu = (ContextMenuStrip)typeof(AnaPencere).GetField("menu", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(erken);
                var son = menu.Items.OfType<ToolStripMenuItem>().Single(m => m.Text == "Son çalışma ortamları");
                typeof(AnaPencere).GetMethod("SonKlasorleriDoldur", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(erken, new object[] { son });
                son.DropDownItems.Cast<ToolStripItem>().Single(m => m.Text == klasor).PerformClick();
                typeof(AnaPencere).GetProperty("Sohbet").SetValue(erken, new SohbetGorunumu(erken, null));
                erken.BolumSec("kod");
                // Choosing "kod" at this point is ignored, so Kod stays null, chat stays visible
                // and SonBolum is still "sohbet" afterwards.
                Assert.True(erken.Sohbet.Visible && erken.Kod == null);
                erken.Dispose();
            });
            Tercihler.OrtamKaldir(klasor);
            Assert.Equal("sohbet", Tercihler.Oku().SonBolum);
        }

        [Fact]
        public void IkinciAcilisAcikPencereyiOneGetirir()
        {
            // With Dinle listening for the shared window, AcikPencereyeHaberVer must report
            // success and bring the minimised window back to Normal.
            Program.Dinle(o.Pencere);
            o.UI(() => o.Pencere.WindowState = FormWindowState.Minimized);
            Assert.True(Program.AcikPencereyeHaberVer());
            o.Bekle(() => o.Pencere.WindowState == FormWindowState.Normal);
        }

        [Fact]
        public void PencereninYeriBoyutuVeBuyuklukKapanistaSaklanirSonrakindeGeriGelir()
        {
            o.UI(() =>
            {
                var ilk = new AnaPencere();
                // Reading Handle forces the native window to be created, so Bounds and Close act
                // as they do for a shown window.
                _ = ilk.Handle;
                // The bounds are set before maximising, so the saved normal bounds are 40, 30,
                // 900, 640 and PencereBuyuk is saved as true.
                ilk.Bounds = new System.Drawing.Rectangle(40, 30, 900, 640);
                ilk.WindowState = FormWindowState.Maximized;
                ilk.Close();
                Assert.Equal(new[] { 40, 30, 900, 640 }, Tercihler.Oku().Pencere);
                Assert.True(Tercihler.Oku().PencereBuyuk);
                // A new window applies the saved preferences in its constructor: it starts
                // maximised, and going back to Normal restores the saved rectangle.
                var sonraki = new AnaPencere();
                Assert.Equal(FormWindowState.Maximized, sonraki.WindowState);
                sonraki.WindowState = FormWindowState.Normal;
                Assert.Equal(new System.Drawing.Rectangle(40, 30, 900, 640), sonraki.Bounds);
                _ = sonraki.Handle;
                sonraki.Close();
                // Closing while Normal saves PencereBuyuk as false.
                Assert.False(Tercihler.Oku().PencereBuyuk);
            });
        }

        [Fact]
        public void KodGoreviSurerkenKapatmaSorar_VazgecilirsePencereKalir()
        {
            o.KodAc();
            // While the working flag is true, closing asks for confirmation; BeginInvoke is used
            // because that question is modal and would block Invoke.
            o.KodIste("calisiyor", new Dictionary<string, object> { ["deger"] = true });
            try
            {
                o.Pencere.BeginInvoke(new Action(o.Pencere.Close));
                Form soru = null;
                // The question is any visible form other than the main window; closing it counts
                // as cancelling, so after it leaves OpenForms the main window must still be open.
                o.Bekle(() => (soru = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is AnaPencere) && f.Visible)) != null, arayuzde: false);
                o.UI(() => soru.Close());
                o.Bekle(() => !Application.OpenForms.Cast<Form>().Contains(soru));
                Assert.True(o.UI(() => o.Pencere.Visible && !o.Pencere.IsDisposed));
            }
            finally
            {
                // The flag is cleared so that closing the shared window later does not ask.
                o.KodIste("calisiyor", new Dictionary<string, object> { ["deger"] = false });
            }
        }

        [Fact]
        public void TercihlerDosyadanYenidenOkununcaKalir_BozukDosyaVarsayilanVerir()
        {
            // Values set on Tercihler.Deger reach the file through the save done by SonKlasorEkle,
            // since Oku reads them back from disk.
            Tercihler.Deger.GithubSetleri = new List<string> { "repos" };
            Tercihler.Deger.Pencere = new[] { 1, 2, 800, 600 };
            Tercihler.SonKlasorEkle("/tmp/ornek-proje");
            var okunan = Tercihler.Oku();
            Assert.Equal(new[] { "repos" }, okunan.GithubSetleri);
            Assert.Equal(new[] { 1, 2, 800, 600 }, okunan.Pencere);
            // The recent-folder date must be stored as UTC and be within one minute of now.
            Assert.Equal(DateTimeKind.Utc, okunan.SonKlasorler[0].Tarih.Kind);
            Assert.True(Math.Abs((okunan.SonKlasorler[0].Tarih - DateTime.UtcNow).TotalMinutes) < 1);

            string dosya = Path.Combine(Yapilandirma.AyarKlasoru, "tercihler.json");
            string yedek = File.ReadAllText(dosya);
            // A file that cannot be parsed must make Oku return the defaults, for example
            // automatic updates on and the first model as default, instead of throwing.
            File.WriteAllText(dosya, "{bozuk");
            Assert.True(Tercihler.Oku().OtomatikGuncelle);
            Assert.Equal(Yapilandirma.Modeller[0].Kimlik, Tercihler.Oku().VarsayilanModel);
            File.WriteAllText(dosya, yedek);
        }

        [Fact]
        public void SonOrtamEklenirGorunumAlirKaldirilir_HarfBuyuklugunuAyirmaz()
        {
            // Paths are compared without case: "/tmp/a-PROJE" updates the existing "/tmp/A-Proje"
            // entry, which keeps its first spelling and its icon, moves back to the top and is not
            // duplicated.
            Tercihler.SonKlasorEkle("/tmp/A-Proje");
            Tercihler.SonKlasorEkle("/tmp/b-proje");
            Tercihler.OrtamGorunumu("/tmp/a-proje", "code", "mavi");
            Tercihler.SonKlasorEkle("/tmp/a-PROJE");
            var okunan = Tercihler.Oku();
            Assert.Equal("/tmp/A-Proje", okunan.SonKlasorler[0].Yol);
            Assert.Equal("code", okunan.SonKlasorler[0].Ikon);
            Assert.Equal(1, okunan.SonKlasorler.Count(k => k.Yol == "/tmp/A-Proje"));
            Assert.Equal("mavi", Tercihler.OrtamBul("/TMP/A-PROJE").Renk);

            // Removing the entry with a differently cased path deletes it, so OrtamBul returns
            // null afterwards.
            Tercihler.OrtamKaldir("/tmp/a-proje");
            Assert.Null(Tercihler.OrtamBul("/tmp/A-Proje"));
            Assert.DoesNotContain(Tercihler.Oku().SonKlasorler, k => k.Yol == "/tmp/A-Proje");
        }

        [Fact]
        public void SiteninTemasiPencereyiVeKodSayfasiniBoyarVeSaklanir()
        {
            o.KodAc();
            // The number of earlier scripts is saved so that only scripts run after the theme
            // change are checked.
            int oncekiBetik = o.KodSayfasi.CalistirilanBetikler.Count;
            int duyan = 0;
            Action dinleyici = () => duyan++;
            Tema.Degisti += dinleyici;
            try
            {
                o.UI(() => o.Pencere.BolumSec("sohbet"));
                var sohbet = o.SohbetSayfasi;
                // One theme message from the chat page raises Tema.Degisti once, makes the window
                // background Tema.Zemin with brightness below 0.3, sends the code page a script
                // with 'dark' and the tone, and saves both values in preferences.
                o.UI(() => sohbet.SayfadanGonder("{\"tema\":{\"koyu\":true,\"ton\":\"kul\"}}"));
                Assert.Equal(1, duyan);
                Assert.True(Tema.Koyu);
                Assert.Equal(Tema.Zemin, o.UI(() => o.Pencere.BackColor));
                Assert.True(Tema.Zemin.GetBrightness() < 0.3f);
                Assert.Contains(o.KodSayfasi.CalistirilanBetikler.Skip(oncekiBetik), b => b.Contains("'dark'") && b.Contains("h.dataset.ton='kul'"));
                var okunan = Tercihler.Oku();
                Assert.True(okunan.Koyu);
                Assert.Equal("kul", okunan.Ton);

                // A message with only koyu false switches back to a light background with
                // brightness above 0.7.
                o.UI(() => sohbet.SayfadanGonder("{\"tema\":{\"koyu\":false}}"));
                Assert.False(Tema.Koyu);
                Assert.True(o.UI(() => o.Pencere.BackColor).GetBrightness() > 0.7f);
            }
            finally
            {
                // The static event is unsubscribed so that the counter does not outlive this test.
                Tema.Degisti -= dinleyici;
            }
        }

        [Fact]
        public void YenidenYuklenenKodSayfasiSimdikiTemayiAlir()
        {
            o.KodAc();
            var sohbet = o.SohbetSayfasi;
            o.UI(() => sohbet.SayfadanGonder("{\"tema\":{\"koyu\":true,\"ton\":\"kursun\"}}"));
            try
            {
                int once = o.KodSayfasi.CalistirilanBetikler.Count;
                // Yenile reloads the code page, and KodIste("hazir") waits until it reports ready;
                // the reloaded page must be sent the current dark theme and tone again.
                o.UI(() => o.Pencere.Kod.Yenile());
                o.KodIste("hazir");
                Assert.Contains(o.KodSayfasi.CalistirilanBetikler.Skip(once), b => b.Contains("'dark'") && b.Contains("h.dataset.ton='kursun'"));
            }
            finally
            {
                // The light theme is restored so that later tests start from the default.
                o.UI(() => sohbet.SayfadanGonder("{\"tema\":{\"koyu\":false}}"));
            }
        }
    }
}
