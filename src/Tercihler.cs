/*
 * Keeps the user's preferences in a single Veri instance, loaded from tercihler.json in the
 * settings folder when the class is first used. Other code changes Deger's fields directly and
 * then calls Kaydet, which writes the whole object and raises Degisti. Oku reads a fresh copy from
 * disk and falls back to defaults on any failure. The recent-folder helpers keep SonKlasorler most
 * recent first and match paths without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace TelroDex
{
    /// <summary>
    /// Kullanıcının tercihleri; ayar klasöründe tek bir JSON dosyası. Dosya yoksa ya da
    /// bozuksa varsayılanlarla başlanır.
    /// </summary>
    internal static class Tercihler
    {
        /// <summary>
        /// JavaScriptSerializer builds this with its default constructor, so keys missing from the
        /// file keep the initial values given here.
        /// </summary>
        public sealed class Veri
        {
            public bool OtomatikGuncelle = true;
            public string SonGorulenSurum;
            public string SonBolum;
            public List<SonKlasor> SonKlasorler = new List<SonKlasor>();
            public int[] Pencere;
            public bool PencereBuyuk;
            public bool GithubAcik;
            public List<string> GithubSetleri = new List<string>();
            public bool GithubYazma;
            public bool GizlilikOnayi;
            /// <summary>
            /// Assumes Yapilandirma.Modeller has at least one entry; the first one is the default
            /// model.
            /// </summary>
            public string VarsayilanModel = Yapilandirma.Modeller[0].Kimlik;
            // Sohbet sitesinin seçtiği tema; bir sonraki açılış onunla başlar.
            public bool Koyu;
            /// <summary>
            /// Null means no tone has been chosen, and Tema then uses grafit.
            /// </summary>
            public string Ton;
        }

        /// <summary>Son çalışma ortamı; Tarih UTC'dir. Ikon ve Renk ortamın görünümüdür.</summary>
        public sealed class SonKlasor
        {
            public string Yol;
            public DateTime Tarih;
            public string Ikon;
            public string Renk;
        }

        private static string Dosya => Path.Combine(Yapilandirma.AyarKlasoru, "tercihler.json");

        /// <summary>
        /// The reference is fixed once the class is first used; only its fields change, and a later
        /// Oku returns a separate copy that does not replace it.
        /// </summary>
        public static readonly Veri Deger = Oku();

        /// <summary>Her kayıttan sonra.</summary>
        public static event Action Degisti;

        internal static Veri Oku()
        {
            try
            {
                // A file holding JSON null gives null, which is also replaced with defaults.
                return new JavaScriptSerializer().Deserialize<Veri>(File.ReadAllText(Dosya)) ?? new Veri();
            }
            catch
            {
                return new Veri();
            }
        }

        /// <summary>
        /// Write errors are only logged, and Degisti fires even when the write failed, so listeners
        /// cannot tell whether the save succeeded.
        /// </summary>
        public static void Kaydet()
        {
            try
            {
                // Needed on first run, when the settings folder may not exist yet; it does nothing
                // if the folder is already there.
                Directory.CreateDirectory(Yapilandirma.AyarKlasoru);
                File.WriteAllText(Dosya, Json.Yaz(Deger));
            }
            catch (Exception e)
            {
                Gunluk.Yaz("Tercihler kaydedilemedi: " + e.Message);
            }
            Degisti?.Invoke();
        }

        // Yollar, KodGorunumu'nda olduğu gibi büyük/küçük harf ayırmadan karşılaştırılır.
        public static SonKlasor OrtamBul(string yol)
        {
            // Returns the live list entry or null, so changes made to the result change Deger
            // directly.
            return Deger.SonKlasorler.FirstOrDefault(k => string.Equals(k.Yol, yol, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Klasörü şimdiki zamanla listenin başına alır; görünümü korunur.</summary>
        public static void SonKlasorEkle(string yol)
        {
            // Reusing an existing entry keeps its Ikon and Renk. Example: with [A, B, C], adding
            // "b" finds B, moves it to the front as [B, A, C] and keeps the stored casing "B"; for
            // a new entry, Remove finds nothing.
            SonKlasor k = OrtamBul(yol) ?? new SonKlasor { Yol = yol };
            Deger.SonKlasorler.Remove(k);
            k.Tarih = DateTime.UtcNow;
            Deger.SonKlasorler.Insert(0, k);
            Kaydet();
        }

        public static void OrtamGorunumu(string yol, string ikon, string renk)
        {
            SonKlasor k = OrtamBul(yol);
            // An unknown path is appended at the end rather than the front, with the current time.
            if (k == null) Deger.SonKlasorler.Add(k = new SonKlasor { Yol = yol, Tarih = DateTime.UtcNow });
            k.Ikon = ikon;
            k.Renk = renk;
            Kaydet();
        }

        public static void OrtamKaldir(string yol)
        {
            // Removes every case-insensitive match, and saves and raises Degisti even when nothing
            // matched.
            Deger.SonKlasorler.RemoveAll(k => string.Equals(k.Yol, yol, StringComparison.OrdinalIgnoreCase));
            Kaydet();
        }
    }
}
