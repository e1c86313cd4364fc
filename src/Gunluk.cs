/*
 * Appends timestamped lines to gunluk.txt in the local data folder. A static lock serialises
 * writers within this process, the folder is created on every call so the first write works, and
 * any IO failure is dropped so logging never throws.
 */
using System;
using System.IO;

namespace TelroDex
{
    /// <summary>Yerel veri klasöründeki günlük dosyası; yazamazsa sessizce geçer.</summary>
    internal static class Gunluk
    {
        private static readonly object Kilit = new object();

        public static void Yaz(string metin)
        {
            try
            {
                lock (Kilit)
                {
                    Directory.CreateDirectory(Yapilandirma.YerelVeriKlasoru);
                    File.AppendAllText(Path.Combine(Yapilandirma.YerelVeriKlasoru, "gunluk.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + metin + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
