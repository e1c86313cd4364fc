/*
 * Decides at startup whether the program runs as the app itself or acts as its own per-user
 * installer, updater or uninstaller, and carries out those flows. Baslangic reads the arguments:
 * --kaldir and --guncelle run Kaldir or SessizGuncelle and return false. Otherwise the setup
 * screen opens, unless the exe already runs from Klasor, from a development path or with
 * --tasinabilir. Kur and SessizGuncelle both copy the running exe onto Exe with retries, write
 * shortcuts and call KaldirmaKaydi, whose DisplayVersion value later feeds KuruluSurum and
 * GuncellemeMi. Kaldir takes two choices from KaldirmaPenceresi, removes shortcuts, registry and
 * settings, then leaves folder deletion to a delayed cmd.exe.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TelroDex;

// Windows'ta normal uygulama gibi davranan tek-exe kurulum.
//
//  - Zaten kurulu exe'den acilmissa -> uygulama baslar.
//  - Baska bir yerden acilmissa -> kurulum ekrani ister;
//    tiklaninca %LOCALAPPDATA%\Programs\TelroDex altina kopyalar,
//    Baslat menusu/masaustu kisayolu acar, Kurulu uygulamalar'a kaydolur ve baslatir.
//  - --guncelle ile acilmissa -> kurulu surumu sessizce gunceller ve yeniden baslatir.
//  - --kaldir ile acilmissa -> kaldirma ekranini acar.
//  - Uygulama calisirken onun exe'sinin ustune kurulmuyor; once kapatmayi soruyor.
internal static class Kurulum
{
    /// <summary>
    /// Relative to HKCU; this per-user uninstall key is both where the installed version is read
    /// from and what Windows lists among installed apps.
    /// </summary>
    private const string KaldirmaAnahtari = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TelroDex";

    /// <summary>
    /// A per-user folder, so installing needs no administrator rights; Exe, kaldir.cmd and the
    /// shortcut targets all derive from it.
    /// </summary>
    public static string Klasor => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs",
        "TelroDex");

    public static string Exe => Path.Combine(Klasor, "TelroDex.exe");

    private static string BaslatKisayolu => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TelroDex.lnk");

    private static string MasaustuKisayolu => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TelroDex.lnk");

    /// <summary>
    /// Path of whichever copy is running now; the installer and the updater copy this file onto
    /// Exe.
    /// </summary>
    private static string BuExe => Application.ExecutablePath;

    private static string KaldirmaBetigi => Path.Combine(Klasor, "kaldir.cmd");

    // Kayitli bir surum var, kurulu exe duruyor ve bu surumden farkliysa guncelleme sayilir.
    public static bool GuncellemeMi =>
        KuruluSurum != null && File.Exists(Exe) && KuruluSurum != Yapilandirma.Surum;

    /// <summary>
    /// Both paths go through GetFullPath and are compared ignoring case, because the same file can
    /// be written with different case or relative segments.
    /// </summary>
    public static bool KuruluYerdenMi => string.Equals(
        Path.GetFullPath(BuExe), Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase);

    // Gelistirici kopyasi: yol apps\windows\ iceriyorsa exe kurulmadan yerinde calisir.
    public static bool GelistirmeMi => BuExe.IndexOf(@"\apps\windows\", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Null when the uninstall key is missing or DisplayVersion is not a string, which keeps
    /// GuncellemeMi false on a first install; with "1.2" stored and Yapilandirma.Surum "1.3",
    /// GuncellemeMi is true as long as Exe exists.
    /// </summary>
    public static string? KuruluSurum
    {
        get
        {
            using var anahtar = Registry.CurrentUser.OpenSubKey(KaldirmaAnahtari);
            return anahtar?.GetValue("DisplayVersion") as string;
        }
    }

    /// <summary>
    /// Returns true only when the caller should go on to run the app; the uninstall, update and
    /// setup paths all return false so the process ends after them. --kaldir is checked first, so
    /// it wins if --guncelle is passed too.
    /// </summary>
    public static bool Baslangic(string[] argumanlar)
    {
        if (argumanlar.Any(a => a == "--kaldir"))
        {
            Kaldir(null);

            return false;
        }

        if (argumanlar.Any(a => a == "--guncelle"))
        {
            SessizGuncelle(argumanlar);

            return false;
        }

        // --kurulum skips this check, forcing the setup screen even from the installed location or
        // a development copy.
        if (!argumanlar.Any(a => a == "--kurulum"))
        {
            // Kurulu yerden, gelistirme kopyasindan ya da --tasinabilir ile acildiysa
            // uygulama dogrudan baslar; degilse kurulum ekrani acilir.
            if (KuruluYerdenMi || GelistirmeMi || argumanlar.Any(a => a == "--tasinabilir"))
            {
                return true;
            }
        }

        // The dialog is modal, and the program ends once it closes.
        using var ekran = new KurulumPenceresi();
        ekran.ShowDialog();

        return false;
    }

    // Calismakta olan kendi kurulu kopyamizi kapatir.
    // false donerse kullanici vazgecti demektir.
    private static bool AcikKopyayiKapat(IWin32Window? sahip)
    {
        // Filters by process name first, then keeps only processes whose main module is exactly
        // Exe, so a copy running from elsewhere is left alone; the current process is excluded so
        // the installer never closes itself.
        var surecler = Process.GetProcessesByName("TelroDex")
            .Where(p => p.Id != Process.GetCurrentProcess().Id)
            .Where(p =>
            {
                // Reading MainModule can throw for processes this user cannot inspect; such
                // processes are treated as not ours.
                try
                {
                    return string.Equals(p.MainModule?.FileName, Exe, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            })
            .ToList();

        // With no running copy there is nothing to ask, and the caller proceeds.
        if (surecler.Count == 0)
        {
            return true;
        }

        if (MessageBox.Show(sahip,
                "TelroDex şu anda açık. Devam etmek için kapatılsın mı?",
                "TelroDex", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
        {
            return false;
        }

        foreach (var surec in surecler)
        {
            try
            {
                // Asks for a normal close first; after 5000 ms without exit the process is killed.
                // Errors, for example from a process that already exited, are ignored.
                surec.CloseMainWindow();
                if (!surec.WaitForExit(5000))
                {
                    surec.Kill();
                }
            }
            catch
            {
            }
        }

        return true;
    }

    // Gercek kurulum: kopyala, kisayol olustur, kaldirma kaydi ac.
    public static async Task<string?> Kur(IWin32Window? sahip, bool masaustu, Action<string> durum)
    {
        // Returns null on success and "vazgecildi" when the user declines closing the app; copy
        // errors other than retried IOExceptions propagate to the caller.
        if (!AcikKopyayiKapat(sahip))
        {
            return "vazgecildi";
        }

        durum("Dosyalar kopyalanıyor…");
        // CreateDirectory does nothing when the folder exists, so installing over an earlier
        // install works.
        Directory.CreateDirectory(Klasor);

        // Eski exe bir onceki sureci bitirdikten sonra da bir süre kilitli kalabiliyor
        // (özellikle antivirüs tarıyorsa). Hemen vazgeçmek yerine birkaç deneme daha yapıyoruz.
        const int denemeSayisi = 10;
        // Counting from zero with deneme >= denemeSayisi gives 11 copy attempts 500 ms apart,
        // about five seconds of waiting before the last IOException is rethrown; other exception
        // types are not retried.
        for (var deneme = 0; ; deneme++)
        {
            try
            {
                File.Copy(BuExe, Exe, overwrite: true);
                break;
            }
            catch (IOException)
            {
                if (deneme >= denemeSayisi)
                {
                    throw;
                }
                // Task.Delay instead of a blocking sleep keeps the calling UI thread free while
                // waiting.
                await Task.Delay(500);
            }
        }

        durum("Kısayollar oluşturuluyor…");
        // The Start menu shortcut is always rewritten; the desktop one follows the user's choice,
        // and an existing desktop shortcut is removed when that choice is off.
        Kisayol(BaslatKisayolu);
        if (masaustu)
        {
            Kisayol(MasaustuKisayolu);
        }
        else if (File.Exists(MasaustuKisayolu))
        {
            File.Delete(MasaustuKisayolu);
        }

        // Only reached after a successful copy, because a failed copy throws before this line.
        KaldirmaKaydi();

        // Kur does not start the app itself; null only reports success.
        return null;
    }

    // Kurulu surumden acilan yeni exe: kurulu siradan gunceller ve yeniden acar.
    private static void SessizGuncelle(string[] argumanlar)
    {
        try
        {
            // Kimligi verilmisse ebeveyn surec cikana kadar bekle.
            var beklemeSirasi = Array.IndexOf(argumanlar, "--bekle");
            // Expects the form "--bekle <process id>"; a missing or non-numeric id skips the wait,
            // and the wait is capped at 30 seconds.
            if (beklemeSirasi >= 0 && beklemeSirasi + 1 < argumanlar.Length &&
                int.TryParse(argumanlar[beklemeSirasi + 1], out var kimlik))
            {
                try
                {
                    Process.GetProcessById(kimlik).WaitForExit(30_000);
                }
                catch (ArgumentException)
                {
                    // Çıkmış zaten.
                }
            }

            Directory.CreateDirectory(Klasor);

            // Bir onceki surec cikar cikmaz hala kilitli olabilir (antivirus taramasi vs.),
            // o yuzden birkac saniye boyunca yeniden deniyoruz.
            for (var deneme = 0; ; deneme++)
            {
                try
                {
                    File.Copy(BuExe, Exe, overwrite: true);
                    break;
                }
                catch (IOException)
                {
                    // With deneme >= 20 the copy is tried 21 times, 500 ms apart, roughly ten
                    // seconds; a blocking Thread.Sleep is used here since this path shows no
                    // window while retrying.
                    if (deneme >= 20)
                    {
                        throw;
                    }
                    System.Threading.Thread.Sleep(500);
                }
            }

            // The desktop shortcut is refreshed only if it already exists, so an update keeps the
            // user's earlier choice.
            Kisayol(BaslatKisayolu);
            if (File.Exists(MasaustuKisayolu))
            {
                Kisayol(MasaustuKisayolu);
            }
            KaldirmaKaydi();
            // KaldirmaKaydi has just stored the new version, so after this relaunch KuruluSurum
            // matches Yapilandirma.Surum and GuncellemeMi is false.
            Baslat();
        }
        catch (Exception exception)
        {
            Gunluk.Yaz($"Güncelleme kurulamadı: {exception}");
            MessageBox.Show(
                $"Güncelleme kurulamadı:\n{exception.Message}\n\nTelroDex'yu Başlat menüsünden açabilirsin.",
                "TelroDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // Kisayolu WScript.Shell uzerinden olusturuyoruz.
    private static void Kisayol(string yol)
    {
        // Late-bound COM through the WScript.Shell ProgID needs no interop reference; dynamic lets
        // the shortcut properties be set by name.
        var kabukTuru = Type.GetTypeFromProgID("WScript.Shell")!;
        var kabuk = Activator.CreateInstance(kabukTuru)!;
        try
        {
            dynamic kisayol = kabukTuru.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, kabuk, new object[] { yol });
            kisayol.TargetPath = Exe;
            kisayol.WorkingDirectory = Klasor;
            // ",0" selects the first icon resource inside the exe.
            kisayol.IconLocation = $"{Exe},0";
            kisayol.Description = "TelroDex: okulun kendi sunucusunda çalışan modellerle sohbet ve kod";
            kisayol.Save();
            // COM references are released immediately rather than left to finalizers; the shell
            // object is released in finally even when creating or saving the shortcut throws.
            Marshal.FinalReleaseComObject(kisayol);
        }
        finally
        {
            Marshal.FinalReleaseComObject(kabuk);
        }
    }

    // Kurulum klasorune kaldir.cmd birakiyoruz; exe varsa kaldirmayi ona birakir,
    // yoksa kalan kayit, kisayol ve klasorleri kendisi temizler.
    private static void KaldirmaBetigiYaz()
    {
        // Paths are wrapped in double quotes so spaces in the user profile path do not split
        // cmd.exe arguments.
        string Tirnak(string yol) => "\"" + yol + "\"";

        // When Exe still exists the script only starts it with --kaldir and exits, so the
        // graphical uninstall does the work; the lines after the block run only when the exe is
        // gone, each sending its output to nul.
        var satirlar = new[]
        {
            "@echo off",
            $"rem TelroDex kaldırma: exe varsa kendi penceresiyle kaldırır, yoksa kalanları temizler.",
            $"if exist {Tirnak(Exe)} (",
            $"  start \"\" {Tirnak(Exe)} --kaldir",
            $"  exit /b",
            $")",
            $"reg delete {Tirnak($@"HKCU\{KaldirmaAnahtari}")} /f >nul 2>&1",
            "cmdkey /delete:TelroDex:api-anahtari >nul 2>&1",
            $"del /f /q {Tirnak(BaslatKisayolu)} >nul 2>&1",
            $"del /f /q {Tirnak(MasaustuKisayolu)} >nul 2>&1",
            $"rmdir /s /q {Tirnak(Yapilandirma.AyarKlasoru)} >nul 2>&1",
            $"rmdir /s /q {Tirnak(Yapilandirma.YerelVeriKlasoru)} >nul 2>&1",
            // cmd.exe kendi dosyasini silemiyor; (goto) hilesiyle betik bittikten sonra klasor siliniyor
            $"(goto) 2>nul & rmdir /s /q {Tirnak(Klasor)}"
        };
        // Written in the console OEM code page because cmd.exe reads batch files in that code
        // page, keeping non-ASCII characters in paths intact.
        File.WriteAllLines(KaldirmaBetigi, satirlar, Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
    }

    /// <summary>
    /// Called by both Kur and SessizGuncelle, so every update rewrites the script and refreshes
    /// DisplayVersion and the other values.
    /// </summary>
    private static void KaldirmaKaydi()
    {
        // Betik yazilamasa bile kayit acilsin; o zaman kaldirma exe uzerinden yapilir.
        try
        {
            KaldirmaBetigiYaz();
        }
        catch (Exception exception)
        {
            Gunluk.Yaz($"kaldir.cmd yazılamadı: {exception.Message}");
        }

        using var anahtar = Registry.CurrentUser.CreateSubKey(KaldirmaAnahtari);
        anahtar.SetValue("DisplayName", "TelroDex");
        anahtar.SetValue("DisplayVersion", Yapilandirma.Surum);
        anahtar.SetValue("Publisher", "TelroDex");
        anahtar.SetValue("DisplayIcon", $"{Exe},0");
        anahtar.SetValue("InstallLocation", Klasor);
        // Points at the script when it was written, otherwise at the exe with --kaldir; /d skips
        // cmd AutoRun commands, and the doubled quotes survive cmd /c stripping one outer pair.
        anahtar.SetValue("UninstallString",
            File.Exists(KaldirmaBetigi) ? $"cmd.exe /d /c \"\"{KaldirmaBetigi}\"\"" : $"\"{Exe}\" --kaldir");
        anahtar.SetValue("Comments", "Okulun kendi sunucusunda çalışan modellerle sohbet ve kod");
        anahtar.SetValue("URLInfoAbout", "https://uygulama.example");
        // Hides the Modify and Repair actions for this entry in the installed apps list.
        anahtar.SetValue("NoModify", 1, RegistryValueKind.DWord);
        anahtar.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        try
        {
            // EstimatedSize is in kilobytes: exe bytes / 1024 plus 80 * 1024. For a 40 MB exe that
            // is 40960 + 81920 = 122880; if the file cannot be read the value is just left out.
            anahtar.SetValue("EstimatedSize", (int)(new FileInfo(Exe).Length / 1024 + 80 * 1024), RegistryValueKind.DWord);
        }
        catch
        {
        }
        // InstallDate is stored as a yyyyMMdd string, the form the Uninstall key uses for this
        // value.
        anahtar.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
    }

    public static void Baslat()
    {
        try
        {
            // Launch errors are logged and shown rather than thrown, so a copy that already
            // succeeded is not reported as a failed install.
            Process.Start(new ProcessStartInfo(Exe) { UseShellExecute = true, WorkingDirectory = Klasor });
        }
        catch (Exception exception)
        {
            Gunluk.Yaz($"Kurulan uygulama açılamadı: {exception.Message}");
            MessageBox.Show($"TelroDex kuruldu ama açılamadı:\n{exception.Message}\n\nBaşlat menüsünden açmayı dene. Güvenlik yazılımı uyarı verdiyse izin ver.",
                "TelroDex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // Ayrica kurulmus OpenCode'un kullanici klasorundeki gecmis klasorleri.
    private static string[] OpenCodeGecmisKlasorleri
    {
        get
        {
            // These lie under the user profile, outside the local data folder, so Kaldir removes
            // them with their own rmdir commands.
            var kullanici = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return new[]
            {
                Path.Combine(kullanici, ".local", "share", "opencode"),
                Path.Combine(kullanici, ".local", "state", "opencode")
            };
        }
    }

    /// <returns>Kaldırma gerçekten yapıldıysa true; kullanıcı vazgeçtiyse false.</returns>
    public static bool Kaldir(IWin32Window? sahip)
    {
        string Tirnak(string yol) => "\"" + yol + "\"";

        // Both choices are copied out before the using block disposes the dialog.
        bool openCodeKaldir;
        bool gecmisiSil;
        using (var kaldirma = new KaldirmaPenceresi())
        {
            // Cancelling or closing the dialog returns false before anything is removed.
            if (kaldirma.ShowDialog(sahip) != DialogResult.OK)
            {
                return false;
            }

            openCodeKaldir = kaldirma.OpenCodeKaldir;
            gecmisiSil = kaldirma.GecmisiSil;
        }

        // Closes the running installed copy so the delayed folder deletion is not blocked by a
        // file in use.
        AcikKopyayiKapat(null);

        // Each removal step swallows its own errors so one failure does not stop the rest.
        foreach (var kisayol in new[] { BaslatKisayolu, MasaustuKisayolu })
        {
            try
            {
                if (File.Exists(kisayol))
                {
                    File.Delete(kisayol);
                }
            }
            catch
            {
            }
        }

        try
        {
            // throwOnMissingSubKey: false lets a repeated uninstall, or one after a partial
            // removal, pass quietly.
            Registry.CurrentUser.DeleteSubKeyTree(KaldirmaAnahtari, throwOnMissingSubKey: false);
        }
        catch
        {
        }

        try
        {
            // Same target name that kaldir.cmd deletes with cmdkey when it does the cleanup
            // itself.
            AnahtarKasasi.Sil("TelroDex:api-anahtari");
        }
        catch
        {
        }

        try
        {
            if (Directory.Exists(Yapilandirma.AyarKlasoru))
            {
                Directory.Delete(Yapilandirma.AyarKlasoru, recursive: true);
            }
        }
        catch
        {
        }
        // Yerel veri klasoru asagidaki komutla, uygulama kapandiktan sonra silinir.

        MessageBox.Show(sahip, "TelroDex kaldırıldı.", "TelroDex", MessageBoxButtons.OK, MessageBoxIcon.Information);

        // Calisan exe kendi klasorunu silemez; komut birkac saniye bekleyip klasorleri siler.
        // Ana pencere kapanirken tercihleri yeniden yazdigindan ayar klasoru de burada silinir.
        var yerelVeri = Yapilandirma.YerelVeriKlasoru;
        // ping -n 3 waits about two seconds before the rmdir commands, giving this process time to
        // exit; commands joined with & run in turn even when an earlier one fails.
        var komut = $"/d /c ping 127.0.0.1 -n 3 > nul & rmdir /s /q {Tirnak(Klasor)} & rmdir /s /q {Tirnak(Yapilandirma.AyarKlasoru)}";

        // With OpenCode removal the whole local data folder goes. Otherwise for /d walks its
        // subfolders and, comparing names case-insensitively, skips one named opencode, then del
        // removes top-level files; a single % is used because this runs as a command line, not a
        // batch file.
        if (openCodeKaldir)
        {
            komut += $" & rmdir /s /q {Tirnak(yerelVeri)}";
        }
        else
        {
            // OpenCode (yerel veri altindaki opencode klasoru) kalsin; geri kalan her sey silinir.
            komut += $" & (for /d %D in ({Tirnak(Path.Combine(yerelVeri, "*"))}) do @if /i not \"%~nxD\"==\"opencode\" rmdir /s /q \"%D\")" +
                     $" & del /f /q {Tirnak(Path.Combine(yerelVeri, "*.*"))} >nul 2>&1";
        }

        // OpenCode ile birlikte istenirse onun kullanici klasorundeki gecmisi de silinir.
        if (openCodeKaldir && gecmisiSil)
        {
            // History deletion needs both options, matching GecmisiSil, which is false whenever
            // OpenCode removal is off.
            foreach (var gecmis in OpenCodeGecmisKlasorleri)
            {
                komut += $" & rmdir /s /q {Tirnak(gecmis)}";
            }
        }

        // Started hidden and not awaited; the working directory is the temp folder so cmd.exe
        // itself does not hold Klasor in use while deleting it.
        Process.Start(new ProcessStartInfo("cmd.exe", komut)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath()
        });

        // True even though folder deletion is still pending in the background cmd.exe.
        return true;
    }
}

/// <summary>
/// Modal uninstall confirmation; Kaldir reads OpenCodeKaldir and GecmisiSil after ShowDialog
/// returns OK.
/// </summary>
internal sealed class KaldirmaPenceresi : Form
{
    public bool OpenCodeKaldir => openCode.Checked;

    /// <summary>
    /// History deletion counts only while OpenCode removal is ticked.
    /// </summary>
    public bool GecmisiSil => openCode.Checked && gecmis.Checked;

    /// <summary>
    /// OpenCode removal starts ticked and history deletion unticked, so by default the OpenCode
    /// history is kept.
    /// </summary>
    private readonly CheckBox openCode = new() { Text = "OpenCode'u da kaldır", AutoSize = true, Checked = true };
    private readonly CheckBox gecmis = new() { Text = "OpenCode geçmişini de sil (Kod sohbetleri)", AutoSize = true, Checked = false };
    /// <summary>
    /// Tag "soluk" makes Boya give this label the muted text colour.
    /// </summary>
    private readonly Label gecmisNot = new() { AutoSize = true, Tag = "soluk" };
    /// <summary>
    /// DialogResult on the buttons closes the modal form with that result without a click handler.
    /// </summary>
    private readonly Button kaldir = new() { Text = "Kaldır", DialogResult = DialogResult.OK };
    private readonly Button vazgec = new() { Text = "Vazgeç", DialogResult = DialogResult.Cancel };

    public KaldirmaPenceresi()
    {
        Text = "TelroDex'yu kaldır";
        // Sizes and positions below are written for 96 DPI and scaled to the screen's DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(480, 300);
        Font = Tema.Yazitipi(9.5f, FontStyle.Regular);

        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
        }

        // Enter is mapped to Vazgeç as well, so pressing Enter cancels instead of uninstalling.
        AcceptButton = vazgec;
        CancelButton = vazgec;

        var baslik = new Label { AutoSize = true, Text = "TelroDex bu bilgisayardan kaldırılsın mı?", Font = Tema.Yazitipi(13, FontStyle.Bold) };
        var aciklama = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(432, 0),
            Tag = "soluk",
            // Hesabindaki sohbetlere ve kod oturumlarina hic dokunmuyoruz; yalniz bu
            // bilgisayardaki uygulama ve onun tuttugu yerel veriler gidiyor.
            Text = "Uygulama, bu bilgisayardaki oturum, ayarlar ve kayıtlı API anahtarı silinir. Sohbetlerin hesabında kalır."
        };

        gecmisNot.MaximumSize = new Size(408, 0);
        gecmisNot.Text =
            "Bu bilgisayarda ayrıca kendi kurduğun bir OpenCode varsa onun geçmişi de silinir.";

        baslik.Location = new Point(24, 22);
        aciklama.Location = new Point(24, 58);
        openCode.Location = new Point(24, 112);
        gecmis.Location = new Point(44, 142);
        gecmisNot.Location = new Point(62, 168);

        // Right-aligned with a 24 px margin and an 8 px gap: with ClientSize 480×300, Kaldır spans
        // x 346–456 and Vazgeç x 238–338, both at y 242.
        vazgec.SetBounds(ClientSize.Width - 24 - 110 - 8 - 100, ClientSize.Height - 24 - 34, 100, 34);
        kaldir.SetBounds(ClientSize.Width - 24 - 110, ClientSize.Height - 24 - 34, 110, 34);

        Controls.AddRange(new Control[] { baslik, aciklama, openCode, gecmis, gecmisNot, vazgec, kaldir });

        foreach (var dugme in new[] { kaldir, vazgec })
        {
            dugme.FlatStyle = FlatStyle.Flat;
            dugme.Cursor = Cursors.Hand;
        }

        // Unticking OpenCode hides the history option and clears it, so the hidden box never stays
        // ticked.
        openCode.CheckedChanged += (_, _) =>
        {
            gecmis.Visible = gecmisNot.Visible = openCode.Checked;
            if (!openCode.Checked)
            {
                gecmis.Checked = false;
            }
        };

        // Deferred to HandleCreated so it runs once the window handle exists.
        HandleCreated += (_, _) => Tema.BaslikCubugu(this);
        Boya(this);
    }

    /// <summary>
    /// Recursively colours every control, using the muted colour where Tag is "soluk"; the button
    /// colours are set after the recursion so they override the generic theme colours.
    /// </summary>
    private void Boya(Control kap)
    {
        kap.BackColor = Tema.Zemin;
        kap.ForeColor = kap.Tag as string == "soluk" ? Tema.Soluk : Tema.Yazi;
        foreach (Control control in kap.Controls)
        {
            Boya(control);
        }

        // Kaldır gets a red fill and a matching border so the destructive action stands apart from
        // Vazgeç.
        kaldir.BackColor = Color.FromArgb(229, 72, 77);
        kaldir.ForeColor = Color.White;
        kaldir.FlatAppearance.BorderColor = kaldir.BackColor;

        vazgec.BackColor = Tema.Yuzey2;
        vazgec.FlatAppearance.BorderColor = Tema.CizgiGuclu;
    }
}
