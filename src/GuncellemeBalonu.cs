/*
 * Shows a balloon panel that hangs from an anchor control by a small arrow and reports update
 * state: a new version, a finished update, already current, or any title and message. YeniSurum,
 * Guncellendi, Guncel and Bilgi set the texts and decide which of the notes label and the two
 * buttons are visible, then call Goster, which shows the panel and runs Yerlestir. Ilerleme and
 * HataGoster only change text and button state and lay out again. Yerlestir stacks and sizes the
 * children, places the panel under the anchor, stores the arrow position in okX and clips the
 * panel to the outline from Sekil, which OnPaint then strokes. Boya applies theme colours and runs
 * again on every theme change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace TelroDex
{
    /// <summary>
    /// Yeni sürüm haberi. Çapanın altından çıkan oklu bir balon: başlık, kısa
    /// metin, <b>Neler yeni?</b> ve <b>Şimdi güncelle</b>. Kapat düğmesi balonu gizler.
    /// </summary>
    internal sealed class GuncellemeBalonu : Panel
    {
        private readonly Label baslik = new Label { AutoSize = false };
        /// <summary>
        /// The "soluk" tag makes Boya give this label the muted colour instead of the normal text
        /// colour.
        /// </summary>
        private readonly Label metin = new Label { AutoSize = false, Tag = "soluk" };
        /// <summary>
        /// Hidden by default. Yerlestir reserves space for the notes only while they are visible.
        /// </summary>
        private readonly Label notlar = new Label { AutoSize = false, Visible = false };
        private readonly YuvarlakDugme yenilikler = new YuvarlakDugme { Text = "Neler yeni?" };
        private readonly YuvarlakDugme guncelle = new YuvarlakDugme
        {
            Text = "Şimdi güncelle",
            Ana = true,
            Simge = "\uE896"
        };
        /// <summary>
        /// The caption is an icon glyph, drawn with the Tema.Simge font that Yerlestir assigns.
        /// AccessibleName gives it a readable name.
        /// </summary>
        private readonly Button kapat = new Button
        {
            Text = "\uE711",
            AccessibleName = "Kapat"
        };

        /// <summary>
        /// Set by Bagla. While either sahip or capa is null, Yerlestir uses a fixed fallback
        /// anchor.
        /// </summary>
        private Form sahip;
        private Control capa;
        /// <summary>
        /// Arrow tip x relative to the balloon's left edge. Yerlestir writes it and Sekil reads it,
        /// so the outline is only right after a layout pass.
        /// </summary>
        private int okX;

        /// <summary>Kullanıcı "Şimdi güncelle"ye bastı; gerisini pencere bilir.</summary>
        public event Action Guncelle;

        public GuncellemeBalonu()
        {
            Visible = false;
            DoubleBuffered = true;
            Controls.AddRange(new Control[] { baslik, metin, notlar, yenilikler, guncelle, kapat });

            kapat.FlatStyle = FlatStyle.Flat;
            kapat.Cursor = Cursors.Hand;
            kapat.FlatAppearance.BorderSize = 0;

            // Toggles the notes and swaps the caption, then lays out again because the balloon's
            // height changes.
            yenilikler.Click += delegate
            {
                notlar.Visible = !notlar.Visible;
                yenilikler.Text = notlar.Visible ? "Yenilikleri gizle" : "Neler yeni?";
                Yerlestir();
            };
            guncelle.Click += delegate
            {
                // Copying the event to a local first means a handler removed after the null check
                // cannot cause a null call.
                var g = Guncelle;
                if (g != null) g();
            };
            // Closing only hides the balloon. Any state method shows it again.
            kapat.Click += delegate { Visible = false; };

            // Boya runs once now so the initial colours match the current theme, and again on
            // every theme change.
            Tema.Degisti += Boya;
            Boya();
        }

        /// <summary>
        /// Olcek is the scale factor for the current DPI: 1.0 at 96 DPI and 1.5 at 144 DPI, where the
        /// 9 px arrow height becomes 13.
        /// </summary>
        private float Olcek { get { return Tema.Dpi(this) / 96f; } }
        /// <summary>
        /// Arrow height in whole pixels. It is the empty band above the body in both Yerlestir and
        /// Sekil.
        /// </summary>
        private int OkYuksekligi { get { return (int)(9 * Olcek); } }

        /// <summary>
        /// Blends each channel linearly: oran 0 gives a, 1 gives b. For example, R 240 toward 0 at
        /// 0.1 gives 216. Alpha is not carried, so the result is opaque.
        /// </summary>
        private static Color Karistir(Color a, Color b, float oran)
        {
            return Color.FromArgb(
                (int)(a.R + (b.R - a.R) * oran),
                (int)(a.G + (b.G - a.G) * oran),
                (int)(a.B + (b.B - a.B) * oran));
        }

        /// <summary>Yüzey rengine biraz vurgu katılmış balon zemini.</summary>
        private static Color Zemin { get { return Karistir(Tema.Yuzey, Tema.Vurgu, Tema.Koyu ? 0.08f : 0.1f); } }

        public void Bagla(Form form, Control hedef)
        {
            sahip = form;
            capa = hedef;
        }

        /// <summary>
        /// Resets what Ilerleme and HataGoster may have changed (disabled buttons, the "Yeniden
        /// dene" caption) and collapses the notes.
        /// </summary>
        public void YeniSurum(Guncelleme.Bilgi yeni)
        {
            baslik.Text = "Yeni sürüm geldi";
            metin.Text = "TelroDex " + yeni.Surum + " yayınlandı. Sende " + Yapilandirma.Surum + " var.";
            NotlariYaz(yeni);
            notlar.Visible = false;
            yenilikler.Text = "Neler yeni?";
            // With no notes, the "Neler yeni?" button is hidden and only the update button
            // remains.
            yenilikler.Visible = yeni.Notlar.Length > 0;
            guncelle.Visible = true;
            guncelle.Enabled = yenilikler.Enabled = true;
            guncelle.Text = "Şimdi güncelle";
            Goster();
        }

        /// <summary>
        /// Shows the notes right away and hides both buttons, so the only action left is closing.
        /// </summary>
        public void Guncellendi(Guncelleme.Bilgi yeni)
        {
            baslik.Text = "TelroDex " + Yapilandirma.Surum + " sürümüne güncellendi";
            metin.Text = "Bu sürümde neler var:";
            NotlariYaz(yeni);
            notlar.Visible = true;
            yenilikler.Visible = guncelle.Visible = false;
            Goster();
        }

        public void Guncel()
        {
            baslik.Text = "Güncelsin";
            metin.Text = "TelroDex " + Yapilandirma.Surum + " en son sürüm.";
            notlar.Visible = yenilikler.Visible = guncelle.Visible = false;
            Goster();
        }

        /// <summary>
        /// Like Guncel, but the caller supplies the title and text, and all optional parts are
        /// hidden.
        /// </summary>
        public void Bilgi(string yeniBaslik, string yeniMetin)
        {
            baslik.Text = yeniBaslik;
            metin.Text = yeniMetin;
            notlar.Visible = yenilikler.Visible = guncelle.Visible = false;
            Goster();
        }

        /// <summary>
        /// Changes only the body text and disables both buttons. It does not call Goster, so a
        /// hidden balloon stays hidden.
        /// </summary>
        public void Ilerleme(string durum)
        {
            metin.Text = durum;
            guncelle.Enabled = yenilikler.Enabled = false;
            Yerlestir();
        }

        /// <summary>
        /// Re-enables the buttons and renames the update button. Pressing it raises the same
        /// Guncelle event again.
        /// </summary>
        public void HataGoster(string hata)
        {
            metin.Text = hata;
            guncelle.Enabled = yenilikler.Enabled = true;
            guncelle.Text = "Yeniden dene";
            Yerlestir();
        }

        private void NotlariYaz(Guncelleme.Bilgi b)
        {
            // Each note gets a bullet and two spaces, and the notes are joined by newlines. An
            // empty list gives an empty label.
            notlar.Text = string.Join("\n", b.Notlar.Select(n => "•  " + n));
        }

        private void Goster()
        {
            Visible = true;
            BringToFront();
            Yerlestir();
        }

        /// <summary>
        /// Layout runs top to bottom, accumulating y. Without a parent there is no host to measure
        /// against or position in, so it returns.
        /// </summary>
        public void Yerlestir()
        {
            if (Parent == null) return;
            var o = Olcek;
            var ok = OkYuksekligi;
            // At scale 1: width 340, padding 16, and inner width 308.
            var en = (int)(340 * o);
            var pay = (int)(16 * o);
            var icGenislik = en - 2 * pay;
            baslik.Font = Tema.Yazitipi(11, FontStyle.Bold);
            metin.Font = notlar.Font = Tema.Yazitipi(9.5f);
            yenilikler.Font = guncelle.Font = Tema.Yazitipi(9.5f, FontStyle.Bold);
            kapat.Font = Tema.Simge(8);

            // Content starts below the arrow band plus padding, which is 9 + 16 = 25 at scale 1.
            var y = ok + pay;
            // The title is 28 px narrower than the body (280 at scale 1) so that it does not run
            // under the close button.
            var basGenislik = icGenislik - (int)(28 * o);
            // Measuring with a width limit and WordBreak returns the wrapped height, so long texts
            // push later rows down.
            var basYukseklik = TextRenderer.MeasureText(
                baslik.Text, baslik.Font, new Size(basGenislik, 0), TextFormatFlags.WordBreak).Height;
            baslik.SetBounds(pay, y, basGenislik, basYukseklik);
            // The close button is 28×28. At scale 1 it sits at x 340 − 16 − 28 + 6 = 302, reaching
            // 6 px into the right padding, and 8 px below the arrow band.
            kapat.SetBounds(en - pay - (int)(28 * o) + (int)(6 * o), ok + (int)(8 * o), (int)(28 * o), (int)(28 * o));
            y += basYukseklik + (int)(4 * o);

            var metinYukseklik = TextRenderer.MeasureText(
                metin.Text, metin.Font, new Size(icGenislik, 0), TextFormatFlags.WordBreak).Height;
            metin.SetBounds(pay, y, icGenislik, metinYukseklik);
            y += metinYukseklik;

            if (notlar.Visible)
            {
                y += (int)(8 * o);
                var notYukseklik = TextRenderer.MeasureText(
                    notlar.Text, notlar.Font, new Size(icGenislik, 0), TextFormatFlags.WordBreak).Height;
                notlar.SetBounds(pay, y, icGenislik, notYukseklik);
                y += notYukseklik;
            }

            // Buttons are right-aligned. The update button takes the right edge and "Neler yeni?"
            // sits 8 px to its left. At scale 1, an update button 120 wide goes at x 204 and the
            // other ends at x 196.
            if (guncelle.Visible || yenilikler.Visible)
            {
                y += (int)(14 * o);
                var dugmeYuksekligi = (int)(32 * o);
                var sag = en - pay;
                if (guncelle.Visible)
                {
                    var en2 = guncelle.TercihEdilenGenislik;
                    sag -= en2;
                    guncelle.SetBounds(sag, y, en2, dugmeYuksekligi);
                    sag -= (int)(8 * o);
                }
                if (yenilikler.Visible)
                {
                    var en2 = yenilikler.TercihEdilenGenislik;
                    yenilikler.SetBounds(sag - en2, y, en2, dugmeYuksekligi);
                }
                y += dugmeYuksekligi;
            }
            // Adds the bottom padding, so y is now the full panel height.
            y += pay;

            Size = new Size(en, y);

            var host = Parent;
            var kenar = (int)(12 * o);
            Point capaKonumu;
            // Fallback anchor: 60 px from the host's right edge, 4 px above the title bar height
            // (or above 44 if the host is not an AnaPencere).
            if (capa == null || sahip == null)
            {
                var pencere = host as AnaPencere;
                capaKonumu = new Point(host.ClientSize.Width - (int)(60 * o), (pencere != null ? pencere.BaslikYuksekligi : 44) - 4);
            }
            else
            {
                // Maps the anchor point through screen coordinates into host coordinates. A
                // SurumEtiketi supplies its own point, and any other control uses its bottom
                // centre.
                capaKonumu = host.PointToClient(capa.PointToScreen(
                    capa is SurumEtiketi etiket ? etiket.CikintiNoktasi : new Point(capa.Width / 2, capa.Height)));
            }
            // The balloon is centred on the anchor but kept kenar px inside both edges of the host.
            // The left limit wins when the host is narrower than the balloon.
            var sol = Math.Min(host.ClientSize.Width - en - kenar, capaKonumu.X - en / 2);
            // For example, with a host 800 wide, scale 1 and anchor x 700: min(800 − 340 − 12, 700
            // − 170) = 448, and max(12, 448) = 448.
            sol = Math.Max(kenar, sol);
            Location = new Point(sol, capaKonumu.Y + (int)(2 * o));
            // Clamped to [20, en − 20] so the arrow never reaches the rounded corners. In the
            // example above, 700 − 448 = 252.
            okX = Math.Max((int)(20 * o), Math.Min(en - (int)(20 * o), capaKonumu.X - sol));

            // Clipping to the outline hides the panel outside the rounded body and arrow.
            using (var sekil = Sekil(new RectangleF(0, 0, Width, Height), 0))
            {
                Region = new Region(sekil);
                Invalidate();
            }
        }

        /// <summary>
        /// Traces the outline clockwise: top-left arc, up to the arrow tip at okX and back down,
        /// then the remaining three corner arcs. The corner diameter is 20 at scale 1 and the arrow
        /// base is 18 wide. iceri insets every edge. Subtracting 1 on the right and bottom keeps
        /// the path on the last pixel inside.
        /// </summary>
        private GraphicsPath Sekil(RectangleF r, float iceri)
        {
            var o = Olcek;
            float ok = OkYuksekligi;
            var cap = 10 * o * 2;
            var okYari = 9 * o;
            var sol = r.Left + iceri;
            var sag = r.Right - iceri - 1;
            var ust = r.Top + ok + iceri;
            var alt = r.Bottom - iceri - 1;
            var yol = new GraphicsPath();
            yol.AddArc(sol, ust, cap, cap, 180, 90);
            yol.AddLine(okX - okYari, ust, okX, r.Top + iceri);
            yol.AddLine(okX, r.Top + iceri, okX + okYari, ust);
            yol.AddArc(sag - cap, ust, cap, cap, 270, 90);
            yol.AddArc(sag - cap, alt - cap, cap, cap, 0, 90);
            yol.AddArc(sol, alt - cap, cap, cap, 90, 90);
            yol.CloseFigure();
            return yol;
        }

        /// <summary>
        /// Every child gets the balloon background, and its text colour depends on the "soluk" tag.
        /// The round buttons get their own Arka colour and are repainted. The close button then
        /// overrides the loop's colour.
        /// </summary>
        private void Boya()
        {
            var zemin = Zemin;
            BackColor = zemin;
            foreach (Control c in Controls)
            {
                c.BackColor = zemin;
                c.ForeColor = c.Tag as string == "soluk" ? Tema.Soluk : Tema.Yazi;
            }
            guncelle.Arka = yenilikler.Arka = zemin;
            guncelle.Invalidate();
            yenilikler.Invalidate();
            kapat.ForeColor = Tema.Soluk;
            kapat.FlatAppearance.MouseOverBackColor = Tema.Secili;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The path is inset by 0.75 × scale, half the 1.5 × scale pen width, so the whole
            // stroke falls inside the clipped Region.
            using (var kalem = new Pen(Tema.Vurgu, 1.5f * Olcek))
            using (var s = Sekil(new RectangleF(0, 0, Width, Height), 0.75f * Olcek))
                e.Graphics.DrawPath(kalem, s);
        }
    }
}
