using System;
using System.IO;

namespace TelroDex
{
    /// <summary>Uygulamanın sabit ayarları: sürüm, klasörler, okulun sunucusu ve modelleri.</summary>
    internal static class Yapilandirma
    {
        /// <summary>Derlemenin sürümü (TelroDex.csproj'daki Version), üç parça: 1.0.0.</summary>
        public static readonly string Surum = typeof(Yapilandirma).Assembly.GetName().Version.ToString(3);

        /// <summary>Kullanıcıya özel yerel veri: OpenCode, WebView2 verisi, gömülü dosyalar, günlük.</summary>
        public static string YerelVeriKlasoru => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelroDex");

        /// <summary>Dolaşan kullanıcı klasöründeki tercihler.</summary>
        public static string AyarKlasoru => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelroDex");

        /// <summary>Okulun sunucusu; TELRODEX_SUNUCU ortam değişkeni bunu ezer. Her zaman '/' ile biter.</summary>
        public static readonly string Sunucu =
            (Environment.GetEnvironmentVariable("TELRODEX_SUNUCU") is { Length: > 0 } adres ? adres : "https://telrodex.example/")
                .TrimEnd('/') + "/";

        public sealed class Model
        {
            public string Kimlik;
            public string Kisa;
        }

        /// <summary>Kod bölümünün sunduğu, okulun sunucusundaki modeller; ilki varsayılandır.</summary>
        public static readonly Model[] Modeller =
        {
            new Model { Kimlik = "qwen3-coder-30b", Kisa = "Qwen3 Coder" },
            new Model { Kimlik = "gpt-oss-120b", Kisa = "GPT-OSS" },
        };
    }
}
