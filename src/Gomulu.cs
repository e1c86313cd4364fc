using System.IO;
using System.Runtime.InteropServices;

namespace TelroDex
{
    /// <summary>
    /// Exe'nin içine gömülü dosyalar: Kod arayüzü ve Windows'ta WebView2 yükleyicisi.
    /// Kurulum yalnızca exe'yi kopyaladığından her açılışta yerel veri klasörüne çıkarılır.
    /// </summary>
    internal static class Gomulu
    {
        public static string KodKlasoru => Path.Combine(Yapilandirma.YerelVeriKlasoru, "kod");
        public static string YukleyiciKlasoru => Path.Combine(Yapilandirma.YerelVeriKlasoru, "yukleyici");

        public static void Cikar()
        {
            var derleme = typeof(Gomulu).Assembly;
            // Yükleyiciden yalnız çalışan mimarininki gerekir: x64, x86 ya da arm64.
            string yukleyici = "yukleyici/" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant() + "/WebView2Loader.dll";
            foreach (string ad in derleme.GetManifestResourceNames())
            {
                string hedef;
                if (ad.StartsWith("kod/")) hedef = Path.Combine(KodKlasoru, ad.Substring(4));
                else if (ad == yukleyici) hedef = Path.Combine(YukleyiciKlasoru, "WebView2Loader.dll");
                else continue;
                Directory.CreateDirectory(Path.GetDirectoryName(hedef));
                using (Stream kaynak = derleme.GetManifestResourceStream(ad))
                using (FileStream dosya = File.Create(hedef))
                    kaynak.CopyTo(dosya);
            }
        }
    }
}
