/*
 * Custom-drawn WinForms controls for a borderless window's top area: a two-tab section picker,
 * icon buttons, a title strip, a brand label, a version label, window caption buttons and a
 * rounded push button. Each control turns on UserPaint with double buffering and paints its whole
 * surface in OnPaint from Tema colours and fonts. Most of them scale pixel sizes by
 * Tema.Dpi(this)/96. Hover, press and focus are kept in bool fields, and every change calls
 * Invalidate so the next paint picks the new look. BaslikCubugu and LogoEtiketi let hit tests pass
 * through to the window below. YuvarlakDugme reuses the rounded-path helper from BolumSecici.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TelroDex
{
    /// <summary>
    /// Cowork'te olduğu gibi üst kısmındaki iki bölüm: sohbet ve kod.
    /// Belirgin bir geçiş tuşu değildir; seçili bölüm yüzeyle birleşen bir sekme
    /// olarak, ötekiyse soluk bir metin olarak görünür.
    /// </summary>
    internal sealed class BolumSecici : Control
    {
        /// <summary>
        /// Array order fixes layout: entry i is drawn and hit-tested in Alan(i). The Kimlik strings
        /// must match the literals used for the initial selection and in OnKeyDown. The third value
        /// is a glyph drawn with the Tema.Simge font.
        /// </summary>
        private static readonly (string Kimlik, string Ad, string Harf)[] Bolumler =
        {
            ("sohbet", "Sohbet", "\uE8BD"),
            ("kod",    "Kod",    "\uE943"),
        };

        /// <summary>
        /// Clicks and arrow keys only raise this event with the tab id. The highlight moves only
        /// when Secili is assigned, so a subscriber has to set Secili for the picker to show the
        /// new tab.
        /// </summary>
        public event Action<string>? Secildi;

        /// <summary>
        /// secili is the Kimlik of the highlighted tab. uzerinde is the Kimlik under the mouse
        /// pointer, or null when the pointer is over the gap, the margins or outside the control.
        /// </summary>
        private string secili = "sohbet";
        private string? uzerinde;

        public BolumSecici()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Width = 200;
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.PageTabList;
            AccessibleName = "Bölüm";
        }

        public string Secili
        {
            get => secili;
            set
            {
                // No check against Bolumler is made. A value that matches no Kimlik leaves both
                // tabs drawn as unselected.
                secili = value;
                Invalidate();
            }
        }

        /// <summary>Sekmelerin yerleştiği dikdörtgenler.</summary>
        private Rectangle Alan(int i)
        {
            // Worked case at 96 DPI (scale 1): tabs are 92 wide with a 3 left margin and a 2 gap,
            // so tab 0 spans x 3..95 and tab 1 spans x 97..189. At 144 DPI (scale 1.5) the width
            // is 138, the gap 3 and the margin 4, so tab 1 starts at 145. The height is always
            // Height-2 starting at y 1.
            float olcek = Tema.Dpi(this) / 96f;
            int genislik = (int)(92 * olcek);
            int yukseklik = Height - 2;
            return new Rectangle((int)(3 * olcek) + i * (genislik + (int)(2 * olcek)), 1, genislik, yukseklik);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // With AllPaintingInWmPaint and UserPaint there is no separate background erase, so
            // the surface is cleared here before anything is drawn.
            g.Clear(Tema.Zemin);
            float olcek = Tema.Dpi(this) / 96f;

            // Tüm izin yuvarlak bir zemini var; seçili bölüm bunun üzerinde ikinci içe
            // oturmuş bir kutu.
            Rectangle dis = new Rectangle(0, 0, Alan(1).Right + (int)(3 * olcek), Height - 1);
            using (GraphicsPath yol = Yuvarlak(dis, 8f * olcek))
            using (var dolgu = new SolidBrush(Tema.Yuzey2))
            {
                g.FillPath(dolgu, yol);
            }

            for (int i = 0; i < Bolumler.Length; i++)
            {
                var (kimlik, ad, harf) = Bolumler[i];
                Rectangle r = Alan(i);
                // Shrinks the tab by 3 scaled units at the top and bottom so the inner box sits
                // inside the outer rounded background. For example, Height 32 gives Alan height
                // 30, and after the inset the box is 24 high at y 4.
                r.Inflate(0, -(int)(3 * olcek));
                bool secildi = kimlik == secili;

                // A selected tab is filled with Tema.Yuzey, a hovered unselected tab with
                // Tema.Secili. When a tab is both selected and hovered, the selected colour wins.
                if (secildi || kimlik == uzerinde)
                {
                    using GraphicsPath yol = Yuvarlak(r, 6f * olcek);
                    using var dolgu = new SolidBrush(secildi ? Tema.Yuzey : Tema.Secili);
                    g.FillPath(dolgu, yol);
                }

                Color metin = secildi ? Tema.Yazi : Tema.Soluk;
                using Font harfYazi = Tema.Simge(10);
                using Font adYazi = Tema.Yazitipi(9.5f, secildi ? FontStyle.Bold : FontStyle.Regular);
                Size harfBoyut = TextRenderer.MeasureText(g, harf, harfYazi, Size.Empty, TextFormatFlags.NoPadding);
                Size adBoyut = TextRenderer.MeasureText(g, ad, adYazi, Size.Empty, TextFormatFlags.NoPadding);
                int bosluk = (int)(6 * olcek);
                // The glyph, the gap and the name are centred as one group. For example, a 92-wide
                // tab with a 14-wide glyph, a 6 gap and a 50-wide name gives an offset of
                // (92-14-6-50)/2 = 11 from r.X.
                int kokx = r.X + (r.Width - harfBoyut.Width - bosluk - adBoyut.Width) / 2;
                TextRenderer.DrawText(g, harf, harfYazi, new Rectangle(kokx, r.Y, harfBoyut.Width, r.Height),
                    metin, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, ad, adYazi, new Rectangle(kokx + harfBoyut.Width + bosluk, r.Y, adBoyut.Width + 4, r.Height),
                    metin, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            // ShowFocusCues follows the system setting for showing keyboard cues. The ring traces
            // the same outer path as the background, using a 2-pixel pen.
            if (Focused && ShowFocusCues)
            {
                using (GraphicsPath yol = Yuvarlak(dis, 8f * olcek))
                using (var kalem = new Pen(Tema.CizgiGuclu, 2f))
                    g.DrawPath(kalem, yol);
            }
        }

        /// <summary>
        /// Builds the outline clockwise from four quarter arcs, starting top-left, and CloseFigure
        /// adds the straight edges. The radius should be at most half the shorter side, or the arcs
        /// overlap; YuvarlakDugme clamps it for that reason. The caller owns the returned path and
        /// disposes it.
        /// </summary>
        internal static GraphicsPath Yuvarlak(Rectangle r, float yaricap)
        {
            float cap = yaricap * 2f;
            var yol = new GraphicsPath();
            yol.AddArc(r.X, r.Y, cap, cap, 180, 90);
            yol.AddArc(r.Right - cap, r.Y, cap, cap, 270, 90);
            yol.AddArc(r.Right - cap, r.Bottom - cap, cap, cap, 0, 90);
            yol.AddArc(r.X, r.Bottom - cap, cap, cap, 90, 90);
            yol.CloseFigure();
            return yol;
        }

        private string? Hangisi(Point p)
        {
            // Tests against the full Alan rectangles, without the vertical inset used when
            // painting. The 2-unit gap between tabs and the area right of the last tab return
            // null.
            for (int i = 0; i < Bolumler.Length; i++)
                if (Alan(i).Contains(p))
                    return Bolumler[i].Kimlik;
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            string? kimlik = Hangisi(e.Location);
            // Repaints only when the hovered tab actually changes, not on every mouse move.
            if (kimlik != uzerinde)
            {
                uzerinde = kimlik;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            uzerinde = null;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // A click outside both tabs raises nothing. Clicking the tab that is already selected
            // still raises Secildi.
            if (Hangisi(e.Location) is { } kimlik)
                Secildi?.Invoke(kimlik);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            Invalidate();
            base.OnLostFocus(e);
        }

        // Seçicinin tuşları yakalayıp komut olmadan yutmasını önler; ok tuşları sohbete ve
        // koda geçmek için her zaman açılır.
        protected override bool IsInputKey(Keys tus)
        {
            // Without this, Left and Right are treated as dialog navigation keys and never reach
            // OnKeyDown.
            if (tus == Keys.Left || tus == Keys.Right)
                return true;
            return base.IsInputKey(tus);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The keys are absolute rather than relative: Left always asks for the first tab and
            // Right for the second, even if that tab is already selected.
            if (e.KeyCode == Keys.Left)
                Secildi?.Invoke("sohbet");
            else if (e.KeyCode == Keys.Right)
                Secildi?.Invoke("kod");
            base.OnKeyDown(e);
        }
    }

    /// <summary>Simge yazı tipinden tek bir karakterle çizilen düğme.</summary>
    internal sealed class SimgeDugme : Control
    {
        /// <summary>
        /// simge is a single glyph, drawn centred in Tema.Simge(11). The width stays a fixed 32 and
        /// is not scaled for DPI.
        /// </summary>
        private readonly string simge;
        private bool uzerinde;

        public SimgeDugme(string simge, string ad)
        {
            this.simge = simge;
            AccessibleName = ad;
            AccessibleRole = AccessibleRole.PushButton;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Width = 32;
            Cursor = Cursors.Hand;
            TabStop = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Tema.Zemin);
            // Hover and a visible keyboard focus share the same fill, so a focused button looks
            // hovered.
            if (uzerinde || (Focused && ShowFocusCues))
            {
                using var doldur = new SolidBrush(Tema.Secili);
                e.Graphics.FillRectangle(doldur, ClientRectangle);
            }
            using Font yazi = Tema.Simge(11);
            TextRenderer.DrawText(e.Graphics, simge, yazi, ClientRectangle, Tema.Yazi,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            uzerinde = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            uzerinde = false;
            Invalidate();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            Invalidate();
            base.OnLostFocus(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Return and Space go through OnClick, which raises Click, so keyboard activation runs
            // the same handlers as a mouse click.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
                OnClick(EventArgs.Empty);
            base.OnKeyDown(e);
        }
    }

    /// <summary>Pencerenin başlık çubuğu: taşıma ve boyutlandırma alttaki pencereye bırakılır.</summary>
    internal sealed class BaslikCubugu : Panel
    {
        public BaslikCubugu()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == AnaPencere.WM_NCHITTEST) // saydam say, ileti alttaki pencereye gitsin.
            {
                // Returning before base.WndProc keeps the Panel from giving its own hit-test
                // answer.
                m.Result = (IntPtr)(-1);
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Tema.Zemin);
            using var kalem = new Pen(Tema.Cizgi);
            // Draws a 1-pixel separator along the bottom row, Height-1.
            e.Graphics.DrawLine(kalem, 0, Height - 1, Width, Height - 1);
        }
    }

    /// <summary>
    /// Marka başlığı: uygulamanın simgesi ve yanında ad. Simge exe'nin kendisinden
    /// alınır; simge değişirse başlık da değişir.
    /// </summary>
    internal sealed class LogoEtiketi : Control
    {
        /// <summary>
        /// isaret caches the scaled icon. It is rebuilt only when the DPI-derived size changes, and
        /// it is disposed in Dispose.
        /// </summary>
        private Bitmap? isaret;

        public LogoEtiketi()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleName = "TelroDex";
            AccessibleRole = AccessibleRole.StaticText;
        }

        // WM_NCHITTEST: saydam say; tıklama ve çift tıklama alttaki pencereye gitsin.
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == AnaPencere.WM_NCHITTEST)
            {
                m.Result = (IntPtr)(-1);
                return;
            }
            base.WndProc(ref m);
        }

        private float Olcek => Tema.Dpi(this) / 96f;

        private Bitmap? Isaret()
        {
            // The target side is 20 at 96 DPI, 25 at 120 DPI and 30 at 144 DPI. The cache check
            // below compares only this width.
            int boyut = (int)Math.Round(20 * Olcek);
            if (isaret != null && isaret.Width == boyut)
                return isaret;
            // Any old bitmap is disposed before a new one is made, because the field is about to
            // be replaced.
            isaret?.Dispose();

            // Simgenin en büyük parçası istenip küçültülür; alınamazsa simge çizilmez.
            try
            {
                using var kaynak = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
                // Asking for 256x256 makes Icon pick the closest image it contains, so the source
                // bitmap may be smaller than 256.
                using var buyuk = new Icon(kaynak, 256, 256);
                using Bitmap tam = buyuk.ToBitmap();
                isaret = new Bitmap(boyut, boyut);
                using Graphics g = Graphics.FromImage(isaret);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Simgenin her kenarında saydam bir pay var; tamamı ölçeklenmiyor,
                // ince bir halka kesilerek alınıyor.
                int iceri = tam.Width / 10;
                // For a 256 source, iceri is 25, so the 206x206 centre area from 25 to 231 is
                // scaled into the boyut square with bicubic interpolation.
                g.DrawImage(tam,
                    new Rectangle(0, 0, boyut, boyut),
                    new Rectangle(iceri, iceri, tam.Width - 2 * iceri, tam.Height - 2 * iceri),
                    GraphicsUnit.Pixel);
                return isaret;
            }
            catch
            {
                // Any failure leaves the cache empty. The next paint therefore tries extraction
                // again, and until then OnPaint draws only the text while keeping the icon's
                // space.
                isaret = null;
                return null;
            }
        }

        public int TercihEdilenGenislik
        {
            get
            {
                using Graphics g = CreateGraphics();
                using Font koyu = Tema.Yazitipi(10.5f, FontStyle.Bold);
                using Font duz = Tema.Yazitipi(10.5f, FontStyle.Regular);
                // Mirrors the OnPaint layout: a 20 icon, an 8 gap, the three measured words, then
                // a 12 tail. The tail covers the accent bar, which starts 2 past the text and is 7
                // wide. CreateGraphics needs the window handle, so reading this property creates
                // the handle if it doesn't exist yet.
                return (int)(20 * Olcek) + (int)(8 * Olcek)
                    + Olc(g, "AI", koyu) + Olc(g, "for", duz) + Olc(g, "YU", koyu) + (int)(12 * Olcek);
            }
        }

        private static int Olc(Graphics g, string metin, Font yazi)
            => TextRenderer.MeasureText(g, metin, yazi, Size.Empty, TextFormatFlags.NoPadding).Width;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Tema.Zemin);
            float olcek = Olcek;
            int simge = (int)Math.Round(20 * olcek);
            Bitmap? resim = Isaret();
            int y = (Height - simge) / 2;
            if (resim != null)
                g.DrawImage(resim, 0, y);

            int x = simge + (int)(8 * olcek);
            using Font baslik = Tema.Yazitipi(10.5f, FontStyle.Bold);
            using Font ara = Tema.Yazitipi(10.5f, FontStyle.Regular);
            // One height, measured from a sample that has both a tall letter and a descending
            // letter in the bold font, sets the top of all three words so they line up.
            Size boy = TextRenderer.MeasureText(g, "Ay", baslik, Size.Empty, TextFormatFlags.NoPadding);
            int metinY = (Height - boy.Height) / 2;
            // The words are drawn next to each other with no space between them; x moves right by
            // each word's measured width. The middle word uses the regular weight and the others
            // use bold.
            foreach (var (metin, yazi) in new[] { ("AI", baslik), ("for", ara), ("YU", baslik) })
            {
                TextRenderer.DrawText(g, metin, yazi, new Point(x, metinY), Tema.Yazi,
                    TextFormatFlags.NoPadding);
                x += Olc(g, metin, yazi);
            }

            // Adın sonuna, yazının alt çizgisi hizasında vurgu renginde kısa bir çizgi.
            using var vurgu = new SolidBrush(Tema.Vurgu);
            // At scale 1 the bar is 7x2, placed 2 pixels after the last word and 4 pixels above
            // the bottom of the measured text height. Math.Max keeps it at least 2 pixels tall at
            // low scales.
            g.FillRectangle(vurgu, x + (int)(2 * olcek), metinY + boy.Height - (int)(4 * olcek),
                (int)(7 * olcek), Math.Max(2, (int)(2 * olcek)));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                isaret?.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Sürüm numarası etiketi. Yeni bir sürüm varsa yanına vurgu renginde bir ünlem
    /// işareti çizilir.
    /// </summary>
    internal sealed class SurumEtiketi : Control
    {
        /// <summary>
        /// uyari controls the exclamation badge, the text colour and the accessible name. uzerinde
        /// tracks mouse hover.
        /// </summary>
        private bool uyari;
        private bool uzerinde;

        public SurumEtiketi()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.PushButton;
            TabStop = true;
            // Calling Guncelle here sets the accessible name before Uyari is ever assigned.
            Guncelle();
        }

        public bool Uyari
        {
            get => uyari;
            set
            {
                uyari = value;
                Guncelle();
            }
        }

        private void Guncelle()
        {
            AccessibleName = uyari
                ? "Sürüm " + Yapilandirma.Surum + ", yeni sürüm var"
                : "Sürüm " + Yapilandirma.Surum;
            Invalidate();
        }

        /// <summary>Açılan balonun işaret edeceği nokta.</summary>
        public Point CikintiNoktasi
        {
            get
            {
                float olcek = Tema.Dpi(this) / 96f;
                using Font yazi = Tema.Yazitipi(9f, FontStyle.Regular);
                int metin = TextRenderer.MeasureText("v" + Yapilandirma.Surum, yazi, Size.Empty, TextFormatFlags.NoPadding).Width;
                // With the badge, x is the badge centre: left pad 6, plus text width, plus gap 5,
                // plus radius 8. For example, with 40-wide text at scale 1, x = 59. Without the
                // badge, x is the middle of the control. y = Height/2 + 8 is the bottom edge of
                // the vertically centred 16-pixel circle.
                int x = uyari ? (int)(6 * olcek) + metin + (int)(5 * olcek) + (int)(8 * olcek) : Width / 2;
                return new Point(x, Height / 2 + (int)(8 * olcek));
            }
        }

        public int TercihEdilenGenislik
        {
            get
            {
                float olcek = Tema.Dpi(this) / 96f;
                using Font yazi = Tema.Yazitipi(9f, FontStyle.Regular);
                int genislik = TextRenderer.MeasureText("v" + Yapilandirma.Surum, yazi).Width + (int)(12 * olcek);
                // For example, 40-wide text at scale 1 gives 52, or 72 with the badge. The Uyari
                // setter does not resize the control, so a caller has to read this again and apply
                // it after changing Uyari.
                return uyari ? genislik + (int)(20 * olcek) : genislik;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Tema.Zemin);
            float olcek = Tema.Dpi(this) / 96f;

            if (uzerinde || (Focused && ShowFocusCues))
            {
                using var dolgu = new SolidBrush(Tema.Secili);
                g.FillRectangle(dolgu, ClientRectangle);
            }

            using Font yazi = Tema.Yazitipi(9f, FontStyle.Regular);
            string metin = "v" + Yapilandirma.Surum;
            Size boyut = TextRenderer.MeasureText(g, metin, yazi, Size.Empty, TextFormatFlags.NoPadding);
            int x = (int)(6 * olcek);
            // The text is drawn in full Yazi colour while a warning is shown, and in the dimmer
            // Soluk colour otherwise.
            TextRenderer.DrawText(g, metin, yazi, new Point(x, (Height - boyut.Height) / 2),
                uyari ? Tema.Yazi : Tema.Soluk, TextFormatFlags.NoPadding);

            if (uyari)
            {
                int cap = (int)(16 * olcek);
                // The circle sits 5 scaled units after the text and is centred vertically.
                // CikintiNoktasi repeats this geometry, so the two must change together.
                Rectangle daire = new Rectangle(x + boyut.Width + (int)(5 * olcek), (Height - cap) / 2, cap, cap);
                using var vurgu = new SolidBrush(Tema.Vurgu);
                g.FillEllipse(vurgu, daire);
                using Font koyu = Tema.Yazitipi(8.5f, FontStyle.Bold);
                TextRenderer.DrawText(g, "!", koyu, daire, Tema.VurguYazi,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            uzerinde = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            uzerinde = false;
            Invalidate();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            Invalidate();
            base.OnLostFocus(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
                OnClick(EventArgs.Empty);
            base.OnKeyDown(e);
        }
    }

    /// <summary>
    /// Çerçevesiz pencerenin küçült, ekranı kapla ve kapat düğmeleri; simge yazı
    /// tipindeki karakterlerle elle çizilir.
    /// </summary>
    internal sealed class PencereDugmesi : Control
    {
        public enum Tur { Kucult, Buyut, Kapat }

        private readonly Tur tur;
        private bool uzerinde;
        private bool basili;

        public PencereDugmesi(Tur tur)
        {
            this.tur = tur;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleRole = AccessibleRole.PushButton;
            AccessibleName = tur switch
            {
                Tur.Kapat => "Kapat",
                Tur.Kucult => "Simge durumuna küçült",
                _ => "Ekranı kapla",
            };
            // The button is out of the tab order and has no key handling, so it works only with
            // the mouse.
            TabStop = false;
        }

        /// <summary>
        /// FindForm walks up the parent chain. It is null while the control isn't on a form; in
        /// that case the maximise glyph shows the restored form and releases do nothing.
        /// </summary>
        private Form? Pencere => FindForm();

        /// <summary>
        /// The maximise glyph is picked from the window state at paint time, so it follows a state
        /// change only after the button repaints.
        /// </summary>
        private string Simge => tur switch
        {
            Tur.Kucult => "\uE921",
            Tur.Kapat => "\uE8BB",
            _ => Pencere?.WindowState == FormWindowState.Maximized ? "\uE923" : "\uE922",
        };

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            bool kapat = tur == Tur.Kapat;

            // Üzerine gelince ya da basılıyken zemin dolar; durduğunda temayla aynı
            // renklerde, pencere odak dışındayken simge soluyor.
            Color zemin = Tema.Zemin;
            Color simge = Tema.Yazi;
            // Press takes priority over hover. The close button uses fixed colours with a white
            // glyph, independent of Tema. The other buttons use theme colours.
            if (uzerinde || basili)
            {
                if (kapat)
                {
                    zemin = basili ? Color.FromArgb(163, 35, 24) : Color.FromArgb(196, 43, 28);
                    simge = Color.White;
                }
                else
                {
                    zemin = basili ? Tema.CizgiGuclu : Tema.Secili;
                }
            }
            else if (Pencere is { } p && !p.ContainsFocus)
            {
                simge = Tema.Soluk;
            }

            g.Clear(zemin);
            using Font yazi = Tema.Simge(7.5f);
            TextRenderer.DrawText(g, Simge, yazi, ClientRectangle, simge,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            uzerinde = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            uzerinde = false;
            basili = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button arms the press. Other buttons leave basili false, so their
            // release triggers nothing.
            if (e.Button == MouseButtons.Left)
            {
                basili = true;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // The action runs only if the press began on this button and the release is inside it.
            // Because OnMouseLeave clears basili, dragging out and back in also cancels the
            // action.
            bool birakirken = basili && ClientRectangle.Contains(e.Location);
            basili = false;
            // The pressed look is cleared before the action, so it is reset even when the action
            // minimises or closes the window.
            Invalidate();
            if (!birakirken || Pencere is not { } p)
                return;

            switch (tur)
            {
                case Tur.Kucult:
                    p.WindowState = FormWindowState.Minimized;
                    break;
                case Tur.Buyut:
                    // The button toggles only between Maximized and Normal.
                    p.WindowState = p.WindowState == FormWindowState.Maximized
                        ? FormWindowState.Normal : FormWindowState.Maximized;
                    break;
                case Tur.Kapat:
                    p.Close();
                    break;
            }
        }
    }

    /// <summary>
    /// Yuvarlak köşeli düğme. Ana düğme vurgu rengiyle dolar, ötekinin yalnız çizgisi var;
    /// köşelerin dışı Arka rengiyle boyanır ki düğme bulunduğu zemine karışsın.
    /// </summary>
    internal sealed class YuvarlakDugme : Control
    {
        private bool ana;
        private string? simge;
        /// <summary>
        /// arka fills the corners outside the rounded shape. It is also the body fill of the
        /// outline variant when it is neither hovered nor pressed.
        /// </summary>
        private Color arka = Tema.Zemin;
        private bool uzerinde;
        private bool basili;

        public YuvarlakDugme()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
        }

        public bool Ana
        {
            get => ana;
            set
            {
                ana = value;
                Invalidate();
            }
        }

        /// <summary>Metnin önündeki simge yazı tipi karakteri; yoksa null.</summary>
        public string? Simge
        {
            get => simge;
            set
            {
                simge = value;
                Invalidate();
            }
        }

        public Color Arka
        {
            get => arka;
            set
            {
                arka = value;
                Invalidate();
            }
        }

        private float Olcek => Tema.Dpi(this) / 96f;

        /// <summary>Simge, metin ve iki yandaki 14 birimlik payın sığdığı genişlik.</summary>
        public int TercihEdilenGenislik
        {
            get
            {
                float olcek = Olcek;
                // Uses the control's own Font. For example, at scale 1, 60-wide text with a
                // 12-wide glyph gives 60 + 28 + 12 + 6 = 106.
                int genislik = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding).Width + (int)(28 * olcek);
                if (simge != null)
                {
                    using Font simgeYazi = Tema.Simge(9);
                    genislik += TextRenderer.MeasureText(simge, simgeYazi, Size.Empty, TextFormatFlags.NoPadding).Width + (int)(6 * olcek);
                }
                return genislik;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(arka);
            float olcek = Olcek;
            // The rectangle is one pixel smaller than the client size so the 1-pixel outline stays
            // inside the visible area.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);

            Color dolgu;
            Color yazi;
            if (ana)
            {
                // Ana düğme basılıyken koyulaşır, üzerindeyken biraz açılır; kapalıyken soluk.
                dolgu = !Enabled ? Tema.CizgiGuclu : basili ? ControlPaint.Dark(Tema.Vurgu, 0.1f)
                    : uzerinde ? ControlPaint.Light(Tema.Vurgu, 0.2f) : Tema.Vurgu;
                yazi = Tema.VurguYazi;
            }
            else
            {
                dolgu = basili ? Tema.CizgiGuclu : uzerinde ? Tema.Secili : arka;
                yazi = Enabled ? Tema.Yazi : Tema.Soluk;
            }

            // Clamping the radius to half the height turns short buttons into pills without
            // overlapping arcs. For example, Height 24 gives r.Height 23 and radius min(8, 11.5) =
            // 8, while Height 14 gives 6.5.
            using (GraphicsPath yol = BolumSecici.Yuvarlak(r, Math.Min(8f * olcek, r.Height / 2f)))
            {
                using (var firca = new SolidBrush(dolgu))
                    g.FillPath(firca, yol);
                if (!ana)
                {
                    using var kalem = new Pen(Tema.CizgiGuclu);
                    g.DrawPath(kalem, yol);
                }
                if (Focused && ShowFocusCues)
                {
                    // The focus ring colour contrasts with the fill: Yazi on the accent-filled
                    // main button, Vurgu on the outline button.
                    using var odak = new Pen(ana ? Tema.Yazi : Tema.Vurgu, 2f);
                    g.DrawPath(odak, yol);
                }
            }

            // Simge ve metin bir bütün olarak ortalanır.
            using Font simgeYazi = Tema.Simge(9);
            Size metinBoyut = TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPadding);
            int simgeGenislik = simge == null ? 0
                : TextRenderer.MeasureText(g, simge, simgeYazi, Size.Empty, TextFormatFlags.NoPadding).Width + (int)(6 * olcek);
            // The glyph, gap and text are centred together. For example, Width 106, simgeGenislik
            // 18 and 60-wide text give x = 14, and the text starts at 32.
            int x = (Width - simgeGenislik - metinBoyut.Width) / 2;
            if (simge != null)
                TextRenderer.DrawText(g, simge, simgeYazi, new Rectangle(x, 0, simgeGenislik, Height), yazi,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(x + simgeGenislik, 0, metinBoyut.Width + 2, Height), yazi,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            // Painting reads Text and Enabled directly, so any change to them needs a repaint.
            Invalidate();
            base.OnTextChanged(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            uzerinde = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            uzerinde = false;
            basili = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                basili = true;
                Invalidate();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Only the look is reset here. Raising Click is left to the base Control, which is
            // reached through base.OnMouseUp.
            basili = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            Invalidate();
            base.OnLostFocus(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
                OnClick(EventArgs.Empty);
            base.OnKeyDown(e);
        }
    }
}
