/*
 * Builds a fixed-size about dialog: icon, name, version, a summary, a code-module status line, a
 * row of links and two buttons. Controls use absolute coordinates designed at 96 DPI, and DPI
 * auto-scaling resizes them. Colours and fonts come from Tema, and the title bar is styled once
 * the window handle exists. The update-check button closes the dialog and then runs the callback
 * passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TelroDex
{
    /// <summary>Hakkında penceresi.</summary>
    internal sealed class HakkindaPenceresi : Form
    {
        public HakkindaPenceresi(Action guncellemeDenetle)
        {
            Text = "TelroDex hakkında";
            // Coordinates below assume 96 DPI. With these two settings the form scales them by the
            // current DPI divided by 96.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 330);
            BackColor = Tema.Zemin;
            ForeColor = Tema.Yazi;
            Font = Tema.Yazitipi(9.5f);

            var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(28, 28, 64, 64) };
            // Any failure loading the executable's icon is swallowed, which leaves the default
            // icon and an empty picture box. The 128 px bitmap is zoomed down into the 64 px box.
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                logo.Image = new Icon(Icon, 128, 128).ToBitmap();
            }
            catch { }
            var ad = new Label { Text = "TelroDex", AutoSize = true, Font = Tema.Yazitipi(20, FontStyle.Bold), Location = new Point(108, 30) };
            var surum = new Label { Text = "Sürüm " + Yapilandirma.Surum, AutoSize = true, ForeColor = Tema.Soluk, Location = new Point(111, 70) };
            // Maximum width 364 with height 0 makes the auto-sized label wrap at 364 and grow
            // downward. 28 + 364 leaves a 28 px right margin in the 420 px client area.
            var ozet = new Label
            {
                Text = "Okulun kendi sunucusunda çalışan modellerle sohbet ve kod. Sohbetlerini yalnızca sen görürsün.",
                AutoSize = true,
                MaximumSize = new Size(364, 0),
                Location = new Point(28, 116)
            };
            // The text is chosen from OpenCodeKurucu.KuruluMu.
            var kod = new Label
            {
                Text = OpenCodeKurucu.KuruluMu ? "Kod modülü: OpenCode 1.19.5" : "Kod modülü: OpenCode kurulu değil",
                AutoSize = true,
                ForeColor = Tema.Soluk,
                Location = new Point(28, 166)
            };
            Controls.AddRange(new Control[] { logo, ad, surum, ozet, kod });

            var x = 28;
            // Links run left to right at y 200. Each next x is the measured text width plus an 18
            // px gap. For example, a first label measuring 110 puts the second at 28 + 110 + 18 =
            // 156.
            foreach (var (etiket, adres) in new[]
            {
                ("telrodex.example", "https://telrodex.example"),
                ("Gizlilik", "https://telrodex.example/gizlilik.html"),
                ("Yardım", "https://telrodex.example/api.html"),
            })
            {
                var baglanti = new LinkLabel
                {
                    Text = etiket,
                    AutoSize = true,
                    Location = new Point(x, 200),
                    LinkColor = Tema.Yazi,
                    ActiveLinkColor = Tema.Vurgu,
                    VisitedLinkColor = Tema.Yazi
                };
                // Each foreach iteration has its own adres variable, so each link opens its own
                // address.
                baglanti.LinkClicked += delegate { AnaPencere.Ac(adres); };
                Controls.Add(baglanti);
                x += TextRenderer.MeasureText(etiket, Font).Width + 18;
            }

            var denetle = new Button
            {
                Text = "Güncellemeleri denetle",
                Bounds = new Rectangle(28, 266, 180, 34),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                BackColor = Tema.Yuzey2
            };
            denetle.FlatAppearance.BorderColor = Tema.CizgiGuclu;
            // The dialog closes before the callback runs.
            denetle.Click += delegate { Close(); guncellemeDenetle(); };
            // DialogResult OK closes the form when this button is pressed while the form is shown
            // modally.
            var kapat = new Button
            {
                Text = "Kapat",
                DialogResult = DialogResult.OK,
                Bounds = new Rectangle(296, 266, 96, 34),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                BackColor = Tema.Vurgu,
                ForeColor = Tema.VurguYazi,
                Font = Tema.Yazitipi(9.5f, FontStyle.Bold)
            };
            kapat.FlatAppearance.BorderColor = Tema.Vurgu;
            Controls.AddRange(new Control[] { denetle, kapat });
            // The same button answers both Enter and Escape.
            AcceptButton = CancelButton = kapat;
            // Title bar styling needs a window handle, so it waits for HandleCreated.
            HandleCreated += delegate { Tema.BaslikCubugu(this); };
        }
    }
}
