/*
 * Hosts the application's single borderless window: a custom title bar with section switcher,
 * version label, menu and window buttons sits above a content panel. One shared WebView2
 * environment, created asynchronously on Load, backs both the chat view and the code view, which
 * are only shown and hidden when switching. WndProc reshapes the non-client area so the custom bar
 * replaces the system caption while still supporting drag and top-edge resizing. An update check
 * runs after startup, reports its state to the settings page through the chat view, and can
 * download an installer, launch it and close the window. Window bounds and the last section are
 * restored from preferences and saved on close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;

namespace TelroDex
{
    /// <summary>Tek pencere, gömülü başlık çubuğu. Sohbet ve Kod bölümleri tek bir
    /// WebView2 ortamını paylaşır; bölümler arasında yeniden kurulmaz, sadece gizlenir.</summary>
    internal sealed class AnaPencere : Form
    {
        /// <summary>Güncelleme kuruluyorken süren görev için sorma.</summary>
        private bool guncellemeKapanisi;

        /// <summary>Ayarlar'da durum satırı için (denetleniyor/guncel/iniyor/hata).</summary>
        private string guncellemeDurumu;
        /// <summary>
        /// Human-readable message paired with guncellemeDurumu; both are sent together in
        /// UygulamaDurumu.
        /// </summary>
        private string guncellemeIletisi;
        /// <summary>
        /// Null until Baslat has created the WebView2 environment, so every user of Sohbet or Kod
        /// checks for null first.
        /// </summary>
        public SohbetGorunumu Sohbet { get; private set; }
        public KodGorunumu Kod { get; private set; }

        private const int WM_NCCALCSIZE = 0x0083;
        internal const int WM_NCHITTEST = 0x0084;
        private const int HTCLIENT = 1;
        private const int HTCAPTION = 2;
        private const int HTTOP = 12;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;

        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_FRAMECHANGED = 0x0020;

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hh, uint f);

        [DllImport("user32.dll", EntryPoint = "GetSystemMetricsForDpi")]
        private static extern int GetSystemMetricsForDpi(int index, uint dpi);

        private readonly BaslikCubugu ust = new BaslikCubugu { Dock = DockStyle.Top };
        private readonly LogoEtiketi logo = new LogoEtiketi();
        private readonly PencereDugmesi kucult = new PencereDugmesi(PencereDugmesi.Tur.Kucult);
        private readonly PencereDugmesi buyut = new PencereDugmesi(PencereDugmesi.Tur.Buyut);
        private readonly PencereDugmesi kapat = new PencereDugmesi(PencereDugmesi.Tur.Kapat);
        private readonly SurumEtiketi surum = new SurumEtiketi();
        private readonly GuncellemeBalonu balon = new GuncellemeBalonu();
        private CoreWebView2Environment ortam;
        private readonly Panel icerik = new Panel { Dock = DockStyle.Fill };
        private readonly BolumSecici secici = new BolumSecici();
        private readonly SimgeDugme menuDugmesi = new SimgeDugme("\uE712", "Menü");
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        /// <summary>
        /// Current section, always "sohbet" or "kod"; BolumSec normalises any other name to
        /// "sohbet".
        /// </summary>
        private string bolum = "sohbet";

        public AnaPencere()
        {
            Text = "TelroDex";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            MinimumSize = new Size(760, 520);
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BoyutuGeriYukle();

            ust.Height = 44;
            secici.Secildi += BolumSec;
            menuDugmesi.Click += delegate { MenuyuAc(); };
            // Order here does not set positions; CubuguYerlestir computes every child's bounds
            // explicitly.
            ust.Controls.AddRange(new Control[] { logo, secici, surum, menuDugmesi, kucult, buyut, kapat });
            surum.Click += delegate { if (Guncelleme.Bekleyen != null) BalonuGoster(); else HakkindaAc(); };
            balon.Guncelle += delegate { SimdiGuncelle(); };
            // Added first, so the balloon sits at the top of the z-order and draws over the title
            // bar and content.
            Controls.Add(balon);
            ust.Resize += delegate { CubuguYerlestir(); };
            Resize += delegate { buyut.Invalidate(); CubuguYerlestir(); if (balon.Visible) balon.Yerlestir(); };
            Activated += delegate { PencereDugmeleriniBoya(); };
            Deactivate += delegate { PencereDugmeleriniBoya(); };
            // icerik is added before ust so that ust, lower in the z-order, is docked first and
            // takes the top strip while icerik fills what remains.
            Controls.Add(icerik);
            Controls.Add(ust);

            MenuyuKur();
            TemaUygula();
            Tema.Degisti += TemaUygula;

            // Baslat is not awaited by the form; if the WebView2 setup fails it closes the window
            // itself.
            Load += async (s, a) => await Baslat();
            FormClosing += (_, e) => Kapaniyor(e);

            // The frame change is requested once the handle exists so Windows sends WM_NCCALCSIZE
            // immediately and the custom client area applies without waiting for a resize.
            HandleCreated += delegate
            {
                Tema.BaslikCubugu(this);
                SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                             SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_FRAMECHANGED);
            };
        }

        /// <summary>Küçült / Büyüt / Kapat sağda 46 px genişlikte; solunda menü ve sürüm,
        /// sol başta logo ve sohbet/kod anahtarı.</summary>
        private void CubuguYerlestir()
        {
            // Lays buttons out right to left, each anchored to the previous one's Left. At 144
            // DPI, s is 1.5 and tam is 69, so in a 1200 px bar kapat starts at 1131, buyut at
            // 1062, kucult at 993, and the 54 px menu button at 993 - 54 - 9 = 930.
            float s = Tema.Dpi(this) / 96f;
            // One pixel is left free at the bottom of the bar, presumably for the bar's own bottom
            // edge.
            int h = ust.Height - 1;
            int tam = (int)(46f * s);
            kapat.SetBounds(ust.Width - tam, 0, tam, h);
            buyut.SetBounds(kapat.Left - tam, 0, tam, h);
            kucult.SetBounds(buyut.Left - tam, 0, tam, h);
            int me = (int)(36f * s);
            menuDugmesi.SetBounds(kucult.Left - me - (int)(6 * s), (int)(6 * s), me, h - (int)(12 * s));
            // The version label's width comes from its own preferred width, so it shifts left
            // whenever its text or warning state changes; that is why CubuguYerlestir is called
            // again after setting surum.Uyari.
            int gs = surum.TercihEdilenGenislik;
            surum.SetBounds(menuDugmesi.Left - gs - (int)(4 * s), (int)(8 * s), gs, h - (int)(16 * s));
            logo.SetBounds((int)(14 * s), 0, logo.TercihEdilenGenislik, h);
            secici.SetBounds(logo.Right + (int)(14 * s), (int)(6 * s), (int)(194 * s), h - (int)(12 * s));
        }

        /// <summary>Gömülü başlık çubuğu yüksekliği.</summary>
        public int BaslikYuksekligi { get { return ust.Height; } }

        // -------- uygulama kendi kendini günceller -----------------

        /// <summary>Ayarlar'daki güncelleme bölümü için durum — köprü üzerinden.</summary>
        public Dictionary<string, object> UygulamaDurumu()
        {
            // Read once so the "yeni" entry reflects a single snapshot even if the pending update
            // changes meanwhile; "yeni" is null when nothing is pending.
            var bekleyen = Guncelleme.Bekleyen;
            return new Dictionary<string, object>
            {
                { "surum", Yapilandirma.Surum },
                { "otomatik", Tercihler.Deger.OtomatikGuncelle },
                { "yeni", bekleyen == null ? null : new Dictionary<string, object> { { "surum", bekleyen.Surum }, { "notlar", bekleyen.Notlar } } },
                { "durum", guncellemeDurumu },
                { "ileti", guncellemeIletisi },
                { "kurulu", Kurulum.KuruluYerdenMi }
            };
        }

        private void UygulamaDurumunuGonder()
        {
            // Before Baslat creates the chat view the state is not sent at all; the settings page
            // can ask again with the "durum" command.
            if (Sohbet != null) Sohbet.UygulamaDurumuGonder(UygulamaDurumu());
        }

        /// <summary>
        /// Every status change is pushed to the settings page immediately, so the page does not
        /// need to poll.
        /// </summary>
        private void GuncellemeDurumu(string durum, string ileti)
        {
            guncellemeDurumu = durum;
            guncellemeIletisi = ileti;
            UygulamaDurumunuGonder();
        }

        /// <summary>Ayarlar'daki Güncelleme bölümünden gelen komut: durum / denetle / güncelle /
        /// otomatik / kaldir.</summary>
        public void UygulamaKomutu(Dictionary<string, object> ileti)
        {
            // Unknown commands fall through every branch and are ignored.
            string islem = Json.Metin(ileti, "islem");
            if (islem == "durum") UygulamaDurumunuGonder();
            else if (islem == "denetle") GuncellemeleriDenetle(true, balonla: false);
            else if (islem == "guncelle") SimdiGuncelle();
            else if (islem == "kaldir")
            {
                // The application exits only when uninstall reports success; otherwise the window
                // stays open.
                if (Kurulum.Kaldir(this)) Application.Exit();
            }
            else if (islem == "otomatik")
            {
                Tercihler.Deger.OtomatikGuncelle = Json.Mantik(ileti, "deger");
                Tercihler.Kaydet();
                UygulamaDurumunuGonder();
            }
        }

        /// <summary>Sürüm bilgisini okur; açılışta 4 sn bekledikten sonra.
        /// elle: sonucu her zaman gösterir, güncelse "güncel" der.
        /// balonla: false → balon açmadan yalnız durumu günceller.</summary>
        private async Task GuncellemeleriDenetle(bool elle, bool balonla = true)
        {
            // Only the automatic startup check waits 4 seconds; manual checks start at once.
            if (!elle) await Task.Delay(TimeSpan.FromSeconds(4));
            GuncellemeDurumu("denetleniyor", null);
            Guncelleme.Bilgi bilgi = await Guncelleme.Oku();
            if (bilgi == null)
            {
                GuncellemeDurumu("hata", "Sürüm bilgisine ulaşılamadı. İnternet bağlantını denetle.");
                if (elle && balonla) { balon.Bagla(this, surum); balon.Bilgi("Denetlenemedi", "Sürüm bilgisine ulaşılamadı. İnternet bağlantını denetle."); }
                return;
            }
            // The status becomes "guncel" only when nothing is pending; with a pending update it
            // is cleared to null and the version label's warning carries the news instead.
            GuncellemeDurumu(Guncelleme.Bekleyen == null ? "guncel" : null, null);
            // Detects the first run of a newly installed version: if the last seen version differs
            // from the running one, the running version is recorded.
            string son = Tercihler.Deger.SonGorulenSurum;
            if (son != Yapilandirma.Surum)
            {
                Tercihler.Deger.SonGorulenSurum = Yapilandirma.Surum;
                Tercihler.Kaydet();
                // The "updated" balloon with release notes appears only when a previous version
                // was recorded (not on the very first launch), the published version equals the
                // running one, notes exist, and the check is automatic. Example: last seen 1.2,
                // running 1.3, published 1.3 with notes → notes are shown and the method returns
                // without looking at a pending update.
                if (son != null && bilgi.Surum == Yapilandirma.Surum && bilgi.Notlar.Length > 0 && !elle)
                {
                    balon.Bagla(this, surum);
                    balon.Guncellendi(bilgi);
                    return;
                }
            }
            surum.Uyari = Guncelleme.Bekleyen != null;
            CubuguYerlestir();
            if (Guncelleme.Bekleyen != null)
            {
                if (balonla) BalonuGoster();
                // Automatic installation happens only for the startup check with the preference
                // on; a manual check only shows the offer.
                if (!elle && Tercihler.Deger.OtomatikGuncelle) await SimdiGuncelle();
            }
            else if (elle && balonla) { balon.Bagla(this, surum); balon.Guncel(); }
        }

        private async Task SimdiGuncelle()
        {
            // Nothing happens when no update is pending, so this is safe to call from the balloon
            // or the settings command at any time.
            Guncelleme.Bilgi bilgi = Guncelleme.Bekleyen;
            if (bilgi == null) return;
            // A running code task needs explicit confirmation; the default button is No, so
            // pressing Enter keeps the task running.
            if (Kod != null && Kod.Calisiyor && MessageBox.Show(this,
                "Kod bölümünde süren bir görev var. Güncelleme için uygulama kapanınca görev durur.\n\n" +
                "Yine de güncellensin mi?", "TelroDex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            try
            {
                BalonuGoster();
                balon.Ilerleme("İndiriliyor…");
                GuncellemeDurumu("iniyor", "İndiriliyor…");
                // Tracks the last shown percentage so repeated progress reports for the same value
                // do not redraw the balloon or resend status.
                int sonYuzde = -1;
                string exe = await Guncelleme.Indir(bilgi, delegate(int yuzde)
                {
                    // The download callback may arrive on another thread, so the UI update is
                    // queued onto the window's thread; sonYuzde is only touched there.
                    BeginInvoke(new Action(delegate
                    {
                        if (yuzde == sonYuzde) return;
                        sonYuzde = yuzde;
                        balon.Ilerleme("İndiriliyor… %" + yuzde);
                        GuncellemeDurumu("iniyor", "İndiriliyor… %" + yuzde);
                    }));
                });
                balon.Ilerleme("Kuruluyor, uygulama yeniden açılacak…");
                GuncellemeDurumu("iniyor", "Kuruluyor, uygulama yeniden açılacak…");
                // The downloaded program is started with this process's ID after "--bekle" and
                // then the window closes, letting the installer wait for this process to exit
                // before replacing files.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe,
                    "--guncelle --bekle " + System.Diagnostics.Process.GetCurrentProcess().Id)
                { UseShellExecute = true });
                // Set before Close so Kapaniyor skips its running-task prompt, which was already
                // answered above.
                guncellemeKapanisi = true;
                Close();
            }
            catch (Exception e)
            {
                // Download or launch failures are logged with full detail, shown briefly in the
                // balloon and reported to the settings page as "hata".
                Gunluk.Yaz("Güncelleme başarısız: " + e);
                balon.HataGoster("Güncellenemedi: " + e.Message);
                GuncellemeDurumu("hata", "Güncellenemedi: " + e.Message);
            }
        }

        private void BalonuGoster()
        {
            // In login mode the balloon is never shown; GirisModu also hides an already open one.
            if (girisModu) return;
            balon.Bagla(this, surum);
            if (Guncelleme.Bekleyen != null) balon.YeniSurum(Guncelleme.Bekleyen);
        }

        private void HakkindaAc()
        {
            // The about window gets a callback that runs a manual check with the balloon.
            using (var p = new HakkindaPenceresi(delegate { GuncellemeleriDenetle(true, true); }))
                p.ShowDialog(this);
        }

        private void PencereDugmeleriniBoya()
        {
            // The buttons redraw on activation changes so they can reflect whether the window is
            // active.
            kucult.Invalidate();
            buyut.Invalidate();
            kapat.Invalidate();
        }

        // -------- çerçevesiz pencerede boyut tutacakları --------
        private int CerceveKalinligi
        {
            get
            {
                // Border thickness at the window's current DPI, as the sum of two system metrics;
                // if the DPI-aware call throws, the frame border height plus 4 is used instead.
                uint p = (uint)Tema.Dpi(this);
                try { return GetSystemMetricsForDpi(33, p) + GetSystemMetricsForDpi(92, p); }
                catch { return SystemInformation.FrameBorderSize.Height + 4; }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)]
        private struct NCCALCSIZE_PARAMS { public RECT R0, R1, R2; public IntPtr Konum; }

        protected override void WndProc(ref Message m)
        {
            // Only handled when WParam is non-zero, which is when the structure form of the
            // message is passed.
            if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
            {
                // Lets the default handler compute the client rectangle, then restores the
                // original top so the client area starts at the window's top edge and no system
                // caption is drawn. When maximized the window extends past the screen edge by the
                // frame thickness, so that amount is added to keep the custom bar visible.
                var p = (NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(NCCALCSIZE_PARAMS));
                int ustTaban = p.R0.Top;
                base.WndProc(ref m);
                p = (NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(NCCALCSIZE_PARAMS));
                p.R0.Top = ustTaban + (WindowState == FormWindowState.Maximized ? CerceveKalinligi : 0);
                Marshal.StructureToPtr(p, m.LParam, false);
                // Returning zero keeps the adjusted first rectangle as the new client area.
                m.Result = IntPtr.Zero;
                return;
            }
            // Side and bottom borders keep the default result; only points the default handler
            // calls client area are reclassified.
            if (m.Msg == WM_NCHITTEST)
            {
                base.WndProc(ref m);
                if ((int)m.Result != HTCLIENT) return;
                long x = m.LParam.ToInt64();
                // Screen coordinates are packed as two signed 16-bit halves; casting to short
                // keeps negative positions on monitors left of or above the primary one.
                Point p = PointToClient(new Point((short)(x & 0xFFFF), (short)((x >> 16) & 0xFFFF)));
                // At 96 DPI the resize strip is 6 px tall and each corner zone 12 px wide; at 144
                // DPI they become 9 and 18.
                int edge = (int)(6f * Tema.Dpi(this) / 96f);
                // Top-edge resizing is disabled while maximized; the rest of the bar's height
                // reports as caption so the window can be dragged and double-clicked.
                if (WindowState != FormWindowState.Maximized && p.Y < edge)
                    m.Result = (IntPtr)(p.X < edge * 2 ? HTTOPLEFT : (p.X > ClientSize.Width - edge * 2 ? HTTOPRIGHT : HTTOP));
                else if (p.Y < ust.Height)
                    m.Result = (IntPtr)HTCAPTION;
                return;
            }
            base.WndProc(ref m);
        }

        private async Task Baslat()
        {
            try
            {
                // Embedded files are extracted before the loader folder is set, since the
                // environment is created from that folder.
                Gomulu.Cikar();
                CoreWebView2Environment.SetLoaderDllFolderPath(Gomulu.YukleyiciKlasoru);
                var secenek = new CoreWebView2EnvironmentOptions
                { AdditionalBrowserArguments = "--disable-features=msSmartScreenProtection" };
                // Browser data is kept in a WebView2 folder under the application's local data
                // directory, shared by both views.
                ortam = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Yapilandirma.YerelVeriKlasoru, "WebView2"), secenek);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Without the runtime the application cannot run, so after offering the download
                // page the window closes in every case.
                if (MessageBox.Show(this, "Bu bilgisayarda Microsoft Edge WebView2 bileşeni yok. TelroDex onunla çalışır.\n\nİndirme sayfası açılsın mı?", "TelroDex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    Ac("https://developer.microsoft.com/microsoft-edge/webview2/");
                Close();
                return;
            }
            catch (Exception e)
            {
                Gunluk.Yaz("WebView2 başlatılamadı: " + e);
                MessageBox.Show(this, "Web görünümü başlatılamadı:\n" + e.Message, "TelroDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            // The chat view is prepared fully before the code view is created; both receive the
            // same environment.
            Sohbet = new SohbetGorunumu(this, ortam) { Dock = DockStyle.Fill };
            icerik.Controls.Add(Sohbet);
            await Sohbet.Hazirla();
            // The code view starts hidden; BolumSec below decides which one is visible.
            Kod = new KodGorunumu(this, ortam) { Dock = DockStyle.Fill, Visible = false };
            icerik.Controls.Add(Kod);

            // Any stored value other than "kod" opens the chat section.
            BolumSec(Tercihler.Deger.SonBolum == "kod" ? "kod" : "sohbet");

            Guncelleme.EskiIndirmeleriSil();
            // Not awaited, so the 4-second delay and the check run while the window is already
            // usable.
            GuncellemeleriDenetle(false, balonla: true);
        }

        /// <summary>Giriş modu — açıkken bölüm seçici, sürüm ve menü gizlenir,
        /// Kod bölümü açılmaz.</summary>
        private bool girisModu;
        /// <summary>
        /// Read by other parts of the program to learn whether login mode is active.
        /// </summary>
        public bool GirisModundaMi { get { return girisModu; } }
        public void GirisModu(bool acik)
        {
            // Returns early only when the flag and the switcher's visibility already agree, so a
            // call still reapplies visibility if they ever drift apart.
            if (girisModu == acik && secici.Visible == !acik) return;
            girisModu = acik;
            secici.Visible = surum.Visible = menuDugmesi.Visible = !acik;
            // Entering login mode forces the chat section; leaving it does not switch back to the
            // code section.
            if (acik && bolum == "kod") BolumSec("sohbet");
            if (acik) balon.Hide();
        }

        public void BolumSec(string ad)
        {
            // A no-op until Baslat has created both views, which is why Baslat calls it again
            // after creating them.
            if (Sohbet == null || Kod == null) return;
            if (girisModu && ad == "kod") return;
            bolum = ad == "kod" ? "kod" : "sohbet";
            secici.Secili = bolum;
            Sohbet.BolumBildir(bolum);
            if (bolum == "kod")
            {
                // Called on every switch to the code section, so IlkAcilis and AnahtarHazirla run
                // each time it is shown.
                Kod.IlkAcilis();
                Kod.AnahtarHazirla(false);
                // The target view is shown before the other is hidden, so the content panel is
                // never left with both hidden.
                Kod.Visible = true;
                Sohbet.Visible = false;
                Kod.Focus();
            }
            else
            {
                Sohbet.Visible = true;
                Kod.Visible = false;
                Sohbet.Focus();
            }
            // Preferences are written only when the section actually changes, avoiding a save on
            // repeated selection.
            if (Tercihler.Deger.SonBolum != bolum)
            {
                Tercihler.Deger.SonBolum = bolum;
                Tercihler.Kaydet();
            }
        }

        public void OneGetir()
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            // Toggling TopMost on and off raises the window above others without leaving it
            // permanently on top.
            TopMost = true;
            TopMost = false;
            Activate();
        }

        // -------- menü --------

        private void MenuyuKur()
        {
            // Local helper building a menu item; the shortcut string is display text only, while
            // the keys themselves are handled in ProcessCmdKey.
            ToolStripMenuItem Oge(string ad, string kisayol, Action eylem)
            {
                var o = new ToolStripMenuItem(ad) { ShortcutKeyDisplayString = kisayol };
                o.Click += delegate { eylem(); };
                return o;
            }
            var son = new ToolStripMenuItem("Son çalışma ortamları");
            son.DropDownOpening += delegate { SonKlasorleriDoldur(son); };
            // A disabled placeholder gives the submenu an entry so it can open and trigger
            // DropDownOpening, which rebuilds it.
            son.DropDownItems.Add(new ToolStripMenuItem("(yok)") { Enabled = false });

            menu.Items.AddRange(new ToolStripItem[]
            {
                Oge("Yeni sohbet", "Ctrl+N", delegate { Komut("yeni-sohbet"); }),
                Oge("Yeni grup", "Ctrl+Shift+N", delegate { Komut("yeni-klasor"); }),
                Oge("Sohbetlerde ara", "Ctrl+K", delegate { Komut("ara"); }),
                new ToolStripSeparator(),
                Oge("Çalışma ortamı aç (Kod)…", "Ctrl+O", delegate { Komut("klasor-ac"); }),
                son,
                new ToolStripSeparator(),
                Oge("Sohbet", "Ctrl+1", delegate { BolumSec("sohbet"); }),
                Oge("Kod", "Ctrl+2", delegate { BolumSec("kod"); }),
                Oge("Yeniden yükle", "F5", delegate { Komut("yenile"); }),
                new ToolStripSeparator(),
                Oge("Ayarlar", "Ctrl+,", delegate { Komut("ayarlar"); }),
                Oge("Güncellemeleri denetle", "", delegate { GuncellemeleriDenetle(true, true); }),
                new ToolStripSeparator(),
                Oge("Yardım", "", delegate { Ac("https://help.example/api.html"); }),
                Oge("TelroDex hakkında", "", HakkindaAc),
                new ToolStripSeparator(),
                Oge("Çıkış", "Alt+F4", Close)
            });
        }

        /// <summary>
        /// Rebuilt on every opening, listing only saved folders that still exist; if none exist the
        /// "(yok)" placeholder is restored.
        /// </summary>
        private void SonKlasorleriDoldur(ToolStripMenuItem son)
        {
            son.DropDownItems.Clear();
            var liste = Tercihler.Deger.SonKlasorler.Where(k => Directory.Exists(k.Yol)).ToList();
            if (liste.Count == 0)
                son.DropDownItems.Add(new ToolStripMenuItem("(yok)") { Enabled = false });
            foreach (Tercihler.SonKlasor k in liste)
            {
                var o = new ToolStripMenuItem(k.Yol);
                // Each item switches to the code section first, then opens its folder in the code
                // view.
                o.Click += delegate { BolumSec("kod"); Kod?.KlasorAc(k.Yol); };
                son.DropDownItems.Add(o);
            }
            Tema.MenuyuBoya(son.DropDown);
        }

        private void MenuyuAc()
        {
            Tema.MenuyuBoya(menu);
            // Positions the menu so its right edge lines up with the menu button's right edge, 4
            // px below the button.
            menu.Show(menuDugmesi, new Point(menuDugmesi.Width - menu.PreferredSize.Width, menuDugmesi.Height + 4));
        }

        /// <summary>Önyüz kısayollarının merkezi — klavyeden ve menüden.</summary>
        public void Komut(string ad)
        {
            // In login mode every command except reload is ignored.
            if (girisModu && ad != "yenile") return;
            switch (ad)
            {
                case "yeni-sohbet": BolumSec("sohbet"); Sohbet?.DugmeTikla("chat-new"); break;
                case "yeni-klasor": BolumSec("sohbet"); Sohbet?.DugmeTikla("folder-new"); break;
                case "ara": BolumSec("sohbet"); Sohbet?.Ara(); break;
                case "ayarlar": BolumSec("sohbet"); Sohbet?.DugmeTikla("settings-open"); break;
                case "klasor-ac": BolumSec("kod"); Kod?.KlasorSec(); break;
                case "sohbet": BolumSec("sohbet"); break;
                case "kod": BolumSec("kod"); break;
                case "yenile":
                    // Reload acts on whichever section is currently shown.
                    if (bolum == "kod") Kod?.Yenile(); else Sohbet?.Yukle();
                    break;
                // The Ctrl+comma shortcut name is routed to the same path as "ayarlar".
                case "uygulama-ayarlari": Komut("ayarlar"); break;
                case "menu": MenuyuAc(); break;
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys tus)
        {
            string ad = KisayolAdi(tus);
            // In login mode shortcuts other than F5 are swallowed, returning true so they do not
            // reach child controls either.
            if (ad != null && girisModu && ad != "yenile") return true;
            if (ad != null) { Komut(ad); return true; }
            return base.ProcessCmdKey(ref msg, tus);
        }

        /// <summary>
        /// Combinations must match exactly, so Ctrl+Shift+N is distinct from Ctrl+N and Ctrl with
        /// other modifiers matches nothing.
        /// </summary>
        private static string KisayolAdi(Keys tus)
        {
            switch (tus)
            {
                case Keys.Control | Keys.N: return "yeni-sohbet";
                case Keys.Control | Keys.Shift | Keys.N: return "yeni-klasor";
                case Keys.Control | Keys.K: return "ara";
                case Keys.Control | Keys.O: return "klasor-ac";
                case Keys.Control | Keys.D1: return "sohbet";
                case Keys.Control | Keys.D2: return "kod";
                case Keys.Control | Keys.Oemcomma: return "uygulama-ayarlari";
                case Keys.F5: return "yenile";
            }
            return null;
        }

        public static void Ac(string adres)
        {
            Uri u;
            // Only absolute http or https addresses are opened; anything else is silently ignored,
            // and launch failures are only logged.
            if (!Uri.TryCreate(adres, UriKind.Absolute, out u) || (u.Scheme != "https" && u.Scheme != "http")) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception e) { Gunluk.Yaz("Adres açılamadı: " + e.Message); }
        }

        /// <summary>
        /// Runs at construction and on every theme change; the code view is updated only once it
        /// exists.
        /// </summary>
        private void TemaUygula()
        {
            BackColor = Tema.Zemin;
            ust.BackColor = Tema.Zemin;
            icerik.BackColor = Tema.Zemin;
            secici.Invalidate();
            menuDugmesi.Invalidate();
            logo.Invalidate();
            PencereDugmeleriniBoya();
            ust.Invalidate();
            Tema.BaslikCubugu(this);
            if (Kod != null) Kod.TemaUygula();
        }

        private void BoyutuGeriYukle()
        {
            // Default is 1280×820 centred on the primary working area; for a 1920×1040 area at the
            // origin that places it at (320, 110).
            int[] k = Tercihler.Deger.Pencere;
            Rectangle ekran = Screen.PrimaryScreen.WorkingArea;
            Rectangle hedef = new Rectangle(ekran.X + (ekran.Width - 1280) / 2, ekran.Y + (ekran.Height - 820) / 2, 1280, 820);
            if (k != null && k.Length == 4)
            {
                var kaydedilen = new Rectangle(k[0], k[1], k[2], k[3]);
                // A saved rectangle is used only when it has four values, overlaps some screen's
                // working area and is at least 600 px wide.
                if (Screen.AllScreens.Any(e => e.WorkingArea.IntersectsWith(kaydedilen)) && kaydedilen.Width >= 600)
                    hedef = kaydedilen;
            }
            // Size is then clamped to the primary screen's working area, whichever screen the
            // saved rectangle lies on.
            hedef.Width = Math.Min(hedef.Width, ekran.Width);
            hedef.Height = Math.Min(hedef.Height, ekran.Height);
            Bounds = hedef;
            // Maximized state is applied after the bounds so the restored normal size remains what
            // un-maximizing returns to.
            if (Tercihler.Deger.PencereBuyuk) WindowState = FormWindowState.Maximized;
        }

        private void Kapaniyor(FormClosingEventArgs e)
        {
            // The running-task prompt appears only for user-initiated closing and not during an
            // update restart; answering anything but Yes cancels the close.
            if (!guncellemeKapanisi && Kod != null && Kod.Calisiyor && e.CloseReason == CloseReason.UserClosing &&
                MessageBox.Show(this, "Kod bölümünde süren bir görev var. Kapatılırsa durdurulur.\n\nYine de çıkılsın mı?",
                    "TelroDex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // When maximized or minimized, RestoreBounds is saved so the next launch gets the
            // normal-size rectangle rather than the screen-filling one.
            Rectangle son = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            Tercihler.Deger.Pencere = new[] { son.X, son.Y, son.Width, son.Height };
            Tercihler.Deger.PencereBuyuk = WindowState == FormWindowState.Maximized;
            Tercihler.Kaydet();
            if (Kod != null) Kod.Kapat();
        }
    }
}
