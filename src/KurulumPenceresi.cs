/*
 * Shows a fixed-size dialog that installs or updates TelroDex, makes sure OpenCode is present, and
 * then starts the installed app. The constructor reads Kurulum.GuncellemeMi once and uses it to
 * pick every text. Pressing the install button runs Basla. Basla locks the dialog, awaits
 * Kurulum.Kur (which writes its status messages into the status label), and then awaits
 * OpenCodeKurucu.Kur. While OpenCode downloads, progress reaches the progress bar through the
 * static Degisti event, which is subscribed in the constructor and removed in OnFormClosed so the
 * closed form is not kept referenced.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelroDex;

/// <summary>
/// TelroDex'nun kurulum penceresi: uygulamayı kurar ya da günceller, isteğe bağlı masaüstü
/// kısayolu koyar ve OpenCode indirme ilerlemesini gösterir.
/// </summary>
internal sealed class KurulumPenceresi : Form
{
    private readonly Label baslik = new Label { AutoSize = true };
    private readonly Label aciklama = new Label { AutoSize = true };
    private readonly CheckBox masaustu = new CheckBox { Text = "Masaüstüne kısayol koy", AutoSize = true, Checked = true };
    /// <summary>
    /// Boya gives a Tag of "soluk" the muted text colour; durum uses the same tag.
    /// </summary>
    private readonly Label opencode = new Label { AutoSize = true, Tag = "soluk" };
    private readonly ProgressBar ilerleme = new ProgressBar { Visible = false, Style = ProgressBarStyle.Continuous };
    private readonly Label durum = new Label { AutoSize = true, Tag = "soluk" };
    private readonly Button kur = new Button();
    private readonly Button vazgec = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel };
    private readonly PictureBox simge = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };

    public KurulumPenceresi()
    {
        // Read once, so the texts chosen below do not change if the install state changes while
        // the dialog is open.
        var guncelleme = Kurulum.GuncellemeMi;
        Text = guncelleme ? "TelroDex'yu güncelle" : "TelroDex'yu kur";
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(500, 330);
        Font = Tema.Yazitipi(9.5f);
        // If icon extraction fails, the window keeps the default icon, the picture box stays empty
        // and the dialog still opens.
        try
        {
            // Pencere ve başlık simgesi uygulamanın kendi simgesinden alınır.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            simge.Image = new Icon(Icon, 64, 64).ToBitmap();
        }
        catch { }
        AcceptButton = kur;
        CancelButton = vazgec;

        baslik.Text = guncelleme ? "TelroDex " + Yapilandirma.Surum + " sürümüne güncelle" : "TelroDex'yu kur";
        baslik.Font = Tema.Yazitipi(15f, FontStyle.Bold);
        aciklama.MaximumSize = new Size(380, 0);
        aciklama.Text = guncelleme
            ? "Kurulu sürüm: " + Kurulum.KuruluSurum + ". Ayarların, oturumun ve OpenCode korunur."
            : "Okulun kendi sunucusunda çalışan modellerle sohbet ve kod. Kurulum yönetici izni istemez ve yalnızca senin hesabına kurulur.";
        opencode.MaximumSize = new Size(380, 0);
        opencode.Text = OpenCodeKurucu.KuruluMu
            ? "Kod modülü için OpenCode kurulu."
            : "Kod modülü için OpenCode " + OpenCodeKurucu.Surum + " de indirilip kurulacak (yaklaşık 80 MB).";
        kur.Text = guncelleme ? "Güncelle" : "Kur";
        // In update mode the checkbox starts ticked only if TelroDex.lnk already exists on the
        // desktop, so an update does not bring back a shortcut the user removed; a fresh install
        // keeps the default of ticked.
        if (guncelleme)
            masaustu.Checked = System.IO.File.Exists(System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TelroDex.lnk"));
        simge.SetBounds(24, 24, 56, 56);
        baslik.Location = new Point(96, 24);
        aciklama.Location = new Point(98, 62);
        masaustu.Location = new Point(98, 128);
        opencode.Location = new Point(98, 158);
        ilerleme.SetBounds(98, 206, 378, 8);
        durum.Location = new Point(98, 222);
        // The buttons are right-aligned with a 24 px margin and an 8 px gap. With a 500x330 client
        // area, Vazgeç sits at x = 500-24-100-8-110 = 258, Kur at x = 500-24-110 = 366, and both
        // at y = 330-24-34 = 272.
        vazgec.SetBounds(ClientSize.Width - 24 - 100 - 8 - 110, ClientSize.Height - 24 - 34, 100, 34);
        kur.SetBounds(ClientSize.Width - 24 - 110, ClientSize.Height - 24 - 34, 110, 34);
        Controls.AddRange(new Control[] { simge, baslik, aciklama, masaustu, opencode, ilerleme, durum, kur, vazgec });
        foreach (var d in new[] { kur, vazgec }) { d.FlatStyle = FlatStyle.Flat; d.Cursor = Cursors.Hand; }

        // OpenCode aşamasındaki indirme ilerlemesi bu pencerede izlenir;
        // ana arayüz henüz açılmamış olabilir.
        OpenCodeKurucu.Degisti += OpenCodeDurumu;

        kur.Click += async (_, _) => await Basla();
        // Title bar theming needs the window handle, so it waits for HandleCreated.
        HandleCreated += (_, _) => Tema.BaslikCubugu(this);
        Boya(this);
    }

    /// <summary>
    /// Walks the control tree recursively. The button colours are set after the loop so they
    /// override the generic colours the buttons just received as children.
    /// </summary>
    private void Boya(Control kap)
    {
        kap.BackColor = Tema.Zemin;
        kap.ForeColor = kap.Tag as string == "soluk" ? Tema.Soluk : Tema.Yazi;
        foreach (Control b in kap.Controls) Boya(b);
        kur.BackColor = Tema.Vurgu; kur.ForeColor = Tema.VurguYazi; kur.FlatAppearance.BorderColor = Tema.Vurgu;
        vazgec.BackColor = Tema.Yuzey2; vazgec.FlatAppearance.BorderColor = Tema.CizgiGuclu;
    }

    private void OpenCodeDurumu()
    {
        // Only the downloading state moves the bar. A null or "hata" state leaves the bar and
        // label as they are.
        if (OpenCodeKurucu.Durum != "iniyor") return;
        // The value is clamped to 0–100 because ProgressBar.Value throws outside its default
        // range; a null percentage counts as 0.
        ilerleme.Value = Math.Max(0, Math.Min(100, OpenCodeKurucu.Yuzde ?? 0));
        durum.Text = "OpenCode indiriliyor… %" + (OpenCodeKurucu.Yuzde ?? 0);
    }

    private async System.Threading.Tasks.Task Basla()
    {
        // Hiding the ControlBox as well keeps the window from being closed mid-install.
        kur.Enabled = vazgec.Enabled = masaustu.Enabled = false;
        ilerleme.Visible = true;
        ilerleme.Value = 0;
        ControlBox = false;
        try
        {
            var sonuc = await Kurulum.Kur(this, masaustu.Checked, m => durum.Text = m);
            // A "vazgecildi" result closes the dialog without starting the app.
            if (sonuc == "vazgecildi") { Close(); return; }
            // From here, OpenCode download events overwrite this value with the real percentage.
            ilerleme.Value = 10;
            // OpenCode uygulamayı tutmaz: kurulamazsa arayüz yine açılır, yalnızca Kod
            // bölümü çalışmaz ve kullanıcıya durum gösterilir.
            string uyari = null;
            // The download is skipped if opencode.exe already exists. OpenCodeKurucu.Kur reports
            // failure by returning false rather than throwing, so this path never reaches the
            // catch below.
            if (!OpenCodeKurucu.KuruluMu && !await OpenCodeKurucu.Kur())
                uyari = "OpenCode kurulamadı: " + OpenCodeKurucu.Ileti + "\n\nUygulama kuruldu. OpenCode'u daha sonra Kod bölümünden kurabilirsin.";
            ilerleme.Value = 100;
            durum.Text = "Tamamlandı.";
            if (uyari != null) MessageBox.Show(this, uyari, "TelroDex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Kurulum.Baslat();
            Close();
        }
        catch (Exception e)
        {
            Gunluk.Yaz("Kurulum başarısız: " + e);
            MessageBox.Show(this, "Kurulum tamamlanamadı:\n" + e.Message, "TelroDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            ControlBox = true;
            kur.Enabled = vazgec.Enabled = masaustu.Enabled = true;
            ilerleme.Visible = false;
            durum.Text = "";
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        OpenCodeKurucu.Degisti -= OpenCodeDurumu;
        base.OnFormClosed(e);
    }
}
