/*
 * Downloads a fixed OpenCode Windows archive, checks its SHA-256 against a constant, extracts it
 * to a staging folder and moves opencode.exe into the local data folder; the presence of that file
 * is what KuruluMu treats as installed. Callers share one running task, and progress flows out
 * through the static Durum, Yuzde and Ileti properties and the Degisti event. Durum is "iniyor"
 * while downloading, "hata" after a failure and null after success.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace TelroDex;

/// <summary>
/// Kod modülünün gerçek sohbet motoru (<c>https://opencode.ai/install</c> betiğinin
/// Windows karşılığı). Resmî OpenCode sürümü indirilir, SHA-256 özetiyle doğrulanır
/// ve yerel veri klasörüne çıkarılır.
/// </summary>
internal static class OpenCodeKurucu
{
    /// <summary>OpenCode sürümü. Yükseltince adres ve özet de güncellenmelidir.</summary>
    public const string Surum = "1.19.5";

    private const string Adres = "https://github.com/anomalyco/opencode/releases/download/v1.19.5/opencode-windows-x64.zip";
    private const string Ozet = "09a6e693157f0887e504f2cf4357a8cbddc5ead5d0dffb9a269dcc47c48640f5";

    public static string Klasor => Path.Combine(Yapilandirma.YerelVeriKlasoru, "opencode");
    public static string Ikili => Path.Combine(Klasor, "opencode.exe");
    public static bool KuruluMu => File.Exists(Ikili);

    /// <summary>Arayüzdeki kurucu ve Kod bölümü aynı işlemi gösterir.</summary>
    public static event Action Degisti;
    public static string Durum { get; private set; }
    public static int? Yuzde { get; private set; }
    public static string Ileti { get; private set; }
    /// <summary>
    /// Reused only while it is still running, so a finished or failed attempt starts over on the
    /// next call.
    /// </summary>
    private static Task<bool> suren;
    private static SynchronizationContext arayuzBaglami;

    /// <summary>Tek seferlik kurulum; çalışırken tekrar çağrılırsa aynı işlemi bekler.</summary>
    public static Task<bool> Kur()
    {
        // Captured from a caller that has a context, such as the UI thread; a later call without a
        // context keeps the earlier one.
        if (SynchronizationContext.Current != null) arayuzBaglami = SynchronizationContext.Current;
        return suren != null && !suren.IsCompleted ? suren : suren = KurAsil();
    }

    /// <summary>
    /// The properties are set before raising the event so handlers read the new values.
    /// </summary>
    private static void Bildir(string durum, int? yuzde, string ileti)
    {
        Durum = durum; Yuzde = yuzde; Ileti = ileti;
        var olay = Degisti;
        if (olay == null) return;
        var baglam = arayuzBaglami ?? SynchronizationContext.Current;
        // KurAsil resumes on pool threads after ConfigureAwait(false), so posting moves handlers
        // onto the UI thread.
        if (baglam != null) baglam.Post(_ => olay(), null);
        else olay();
    }

    private static async Task<bool> KurAsil()
    {
        // The Guid keeps temp file names unique; acilan is a staging folder next to the final
        // folder.
        var gecici = Path.Combine(Path.GetTempPath(), "telrodex-opencode-" + Guid.NewGuid().ToString("N") + ".zip");
        var acilan = Klasor + ".yeni";
        try
        {
            Bildir("iniyor", 0, null);
            // Adds TLS 1.2 to the enabled protocols without removing the existing ones.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (var istemci = new HttpClient { Timeout = TimeSpan.FromMinutes(15) })
            {
                istemci.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "TelroDex-Windows/" + Yapilandirma.Surum);
                // ResponseHeadersRead streams the body instead of buffering it, so progress can be
                // reported as bytes arrive.
                using (var yanit = await istemci.GetAsync(Adres, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    yanit.EnsureSuccessStatusCode();
                    var toplam = yanit.Content.Headers.ContentLength;
                    using (var akis = await yanit.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var dosya = File.Create(gecici))
                    {
                        var tampon = new byte[81920];
                        long inen = 0;
                        int sonYuzde = -1;
                        int okunan;
                        while ((okunan = await akis.ReadAsync(tampon, 0, tampon.Length).ConfigureAwait(false)) > 0)
                        {
                            await dosya.WriteAsync(tampon, 0, okunan).ConfigureAwait(false);
                            inen += okunan;
                            // If the server sends no length, no percentage events are raised and
                            // the bar stays at 0.
                            if (toplam > 0)
                            {
                                // Example: 40,000,000 of 80,000,000 bytes gives 4,000,000,000 /
                                // 80,000,000 = 50. An event fires only when the integer changes,
                                // so there are at most 101 events.
                                var yuzde = (int)(inen * 100 / toplam.Value);
                                if (yuzde != sonYuzde) { sonYuzde = yuzde; Bildir("iniyor", yuzde, null); }
                            }
                        }
                    }
                }
            }
            // Bütünlük: sabit SHA-256 özetiyle karşılaştırılır.
            string hash;
            using (var sha = SHA256.Create())
            using (var akis = File.OpenRead(gecici))
                hash = BitConverter.ToString(sha.ComputeHash(akis)).Replace("-", "").ToLowerInvariant();
            if (hash != Ozet)
                throw new InvalidOperationException("İndirilen dosya doğrulanamadı (SHA-256 uyuşmuyor).");

            // Leftovers from an earlier attempt are removed first, since extraction fails on files
            // that already exist.
            if (Directory.Exists(acilan)) Directory.Delete(acilan, true);
            ZipFile.ExtractToDirectory(gecici, acilan);
            // All subfolders are searched because the exe may be nested; the first match is used.
            var gelen = Directory.GetFiles(acilan, "opencode.exe", SearchOption.AllDirectories);
            if (gelen.Length == 0) throw new InvalidOperationException("Arşivde opencode.exe yok.");

            Directory.CreateDirectory(Klasor);
            var hedef = Ikili;
            // File.Move throws if the destination exists, so the old binary is deleted first.
            if (File.Exists(hedef)) File.Delete(hedef);
            File.Move(gelen[0], hedef);
            File.WriteAllText(Path.Combine(Klasor, "surum.txt"), Surum);
            // Clearing the status tells listeners the work ended successfully.
            Bildir(null, null, null);
            return true;
        }
        catch (Exception hata)
        {
            Gunluk.Yaz("OpenCode kurulamadı: " + hata);
            // Kullanıcıya teknik şablonu değil, neden ve çözümü gösterilir.
            Bildir("hata", null, KisaHata(hata));
            return false;
        }
        finally
        {
            // Runs on success and failure alike; cleanup errors are swallowed so they cannot
            // replace the result.
            try { if (File.Exists(gecici)) File.Delete(gecici); } catch { }
            try { if (Directory.Exists(acilan)) Directory.Delete(acilan, true); } catch { }
        }
    }

    private static string KisaHata(Exception hata)
    {
        // Any other exception, including the hash and missing-exe checks, falls through to its own
        // message.
        if (hata is HttpRequestException) return "İndirilemedi. İnternet bağlantını denetle.";
        if (hata is UnauthorizedAccessException || hata is IOException)
            return "Dosya yazılamadı. Güvenlik yazılımı engellemiş olabilir; uyarı çıktıysa izin verip yeniden dene.\n" + hata.Message;
        return hata.Message;
    }

    /// <summary>Temiz kurulum denemesi için OpenCode klasörünü tümüyle siler.</summary>
    public static void Sil()
    {
        // KuruluMu becomes false afterwards; delete errors are ignored.
        try { if (Directory.Exists(Klasor)) Directory.Delete(Klasor, true); } catch { }
    }
}
