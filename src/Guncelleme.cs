/*
 * Checks the server for a newer build and downloads it. Oku reads surum.json, validates it, and
 * sets Bekleyen when the offered version is higher than Yapilandirma.Surum. Indir streams the exe
 * into a per-version folder under the local data folder and reports progress as it goes.
 * EskiIndirmeleriSil removes that whole download folder. Oku turns every failure into a log line
 * and null, while Indir lets its exceptions reach the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace TelroDex
{
    /// <summary>
    /// Uygulamanın kendi güncellemesi: sunucudaki surum.json okunur; daha yeni sürümün exe'si
    /// kendi klasörüne indirilir ve "--guncelle --bekle" ile başlatılınca kurulu kopyanın yerine geçer.
    /// </summary>
    internal static class Guncelleme
    {
        /// <summary>
        /// Filled only from a surum.json that has an adres and whose surum parses as a Version.
        /// </summary>
        public sealed class Bilgi
        {
            public string Surum;
            public string[] Notlar;
            /// <summary>Yeni exe'nin adresi.</summary>
            public string Adres;
        }

        /// <summary>Sunucudaki sürüm bundan yeniyse onun bilgisi; değilse null.</summary>
        public static Bilgi Bekleyen { get; private set; }

        /// <summary>
        /// All versions share this parent folder, which EskiIndirmeleriSil deletes as a whole.
        /// </summary>
        private static string IndirmeKlasoru => Path.Combine(Yapilandirma.YerelVeriKlasoru, "guncelleme");

        /// <summary>
        /// Each call makes a new client, which the caller's using block disposes.
        /// </summary>
        private static HttpClient Istemci(TimeSpan sure)
        {
            var istemci = new HttpClient { Timeout = sure };
            istemci.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "TelroDex-Windows/" + Yapilandirma.Surum);
            return istemci;
        }

        /// <summary>Sürüm bilgisini okur; bağlantı yoksa ya da yanıt bozuksa null.</summary>
        public static async Task<Bilgi> Oku()
        {
            try
            {
                Uri sunucu = new Uri(Yapilandirma.Sunucu);
                string metin;
                using (HttpClient istemci = Istemci(TimeSpan.FromSeconds(20)))
                    metin = await istemci.GetStringAsync(new Uri(sunucu, "surum.json"));
                var nesne = Json.Nesne(metin);
                string surum = Json.Metin(nesne, "surum");
                string adres = Json.Metin(nesne, "adres");
                // Missing fields, or a version string that Version cannot parse, end here with
                // null and leave Bekleyen as it was.
                if (surum == null || adres == null || !Version.TryParse(surum, out Version yeni)) return null;
                object notlar;
                var bilgi = new Bilgi
                {
                    Surum = surum,
                    Notlar = nesne.TryGetValue("notlar", out notlar) && notlar is object[] dizi ? dizi.OfType<string>().ToArray() : new string[0],
                    Adres = new Uri(sunucu, adres).AbsoluteUri
                };
                // Metin olarak değil sürüm olarak karşılaştırılır: 1.10.0, 1.9.0'dan yenidir.
                Bekleyen = yeni > Version.Parse(Yapilandirma.Surum) ? bilgi : null;
                // The info is returned even when it is not newer; only Bekleyen tells whether an
                // update is pending.
                return bilgi;
            }
            catch (Exception e)
            {
                Gunluk.Yaz("Sürüm bilgisi okunamadı: " + e.Message);
                return null;
            }
        }

        /// <summary>Yeni exe'yi indirir, yüzdeyi bildirir, dosyanın yolunu verir; olmazsa hata fırlatır.</summary>
        public static async Task<string> Indir(Bilgi bilgi, Action<int> yuzde)
        {
            // Each version gets its own folder, and File.Create below overwrites any file left
            // there by an earlier attempt.
            string klasor = Path.Combine(IndirmeKlasoru, bilgi.Surum);
            Directory.CreateDirectory(klasor);
            string hedef = Path.Combine(klasor, "TelroDex.exe");
            using (HttpClient istemci = Istemci(TimeSpan.FromMinutes(10)))
            using (HttpResponseMessage yanit = await istemci.GetAsync(bilgi.Adres, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                if (!yanit.IsSuccessStatusCode)
                    throw new InvalidOperationException("Sunucu yeni sürümü vermedi (" + (int)yanit.StatusCode + ").");
                // Null when the server sends no length, and then no progress is reported at all.
                long? toplam = yanit.Content.Headers.ContentLength;
                using (Stream akis = await yanit.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream dosya = File.Create(hedef))
                {
                    var tampon = new byte[81920];
                    long inen = 0;
                    int okunan;
                    while ((okunan = await akis.ReadAsync(tampon, 0, tampon.Length).ConfigureAwait(false)) > 0)
                    {
                        await dosya.WriteAsync(tampon, 0, okunan).ConfigureAwait(false);
                        inen += okunan;
                        // For example, 40960 of 81920 bytes gives 50. Because of
                        // ConfigureAwait(false), the callback runs on whatever thread the read
                        // resumes on.
                        if (toplam > 0) yuzde((int)(inen * 100 / toplam.Value));
                    }
                }
            }
            // If the download fails partway, the exception leaves the partial file on disk.
            return hedef;
        }

        /// <summary>Önceki güncellemelerin indirdiklerini siler.</summary>
        public static void EskiIndirmeleriSil()
        {
            try
            {
                if (Directory.Exists(IndirmeKlasoru)) Directory.Delete(IndirmeKlasoru, true);
            }
            catch (Exception e)
            {
                Gunluk.Yaz("Eski indirmeler silinemedi: " + e.Message);
            }
        }
    }
}
