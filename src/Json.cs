using System;
using System.Collections.Generic;

namespace TelroDex
{
    /// <summary>
    /// Framework'le gelen <c>JavaScriptSerializer</c> üzerine küçük JSON yardımcıları.
    /// </summary>
    internal static class Json
    {
        /// <summary>
        /// JavaScriptSerializer leaves U+2028 and U+2029 as raw characters, and these end a line in
        /// JavaScript source. Escaping them keeps the output safe to embed in script.
        /// </summary>
        public static string Yaz(object deger) { return Cevirici.Serialize(deger).Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029"); }
        /// <summary>
        /// Any parse error, including malformed JSON, gives null instead of throwing, so callers
        /// must check for null.
        /// </summary>
        public static object Oku(string metin) { try { return Cevirici.DeserializeObject(metin); } catch { return null; } }

        /// <summary>Kök bir JSON nesnesi değilse veya okunamazsa <c>null</c> döner.</summary>
        public static Dictionary<string, object> Nesne(string metin) { return Oku(metin) as Dictionary<string, object>; }

        /// <summary>
        /// Returns null when the object is null, the key is missing, or the value is not a string;
        /// numbers are not turned into text.
        /// </summary>
        public static string Metin(this Dictionary<string, object> nesne, string ad)
        {
            object deger;
            return nesne != null && nesne.TryGetValue(ad, out deger) ? deger as string : null;
        }

        /// <summary>Doğru/yanlış; alan yoksa veya mantıksal değilse yanlış döner.</summary>
        public static bool Mantik(this Dictionary<string, object> nesne, string ad)
        {
            object deger;
            return nesne != null && nesne.TryGetValue(ad, out deger) && deger is bool && (bool)deger;
        }

        /// <summary>Metni JSON dizgisi olarak yazar; <c>null</c> boş metin sayılır.</summary>
        public static string Dizgi(string metin) { return Yaz(metin ?? ""); }

        /// <summary>
        /// A single shared instance. Raising MaxJsonLength from its small default lets large
        /// replies parse, and RecursionLimit caps how deep nesting may go.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Cevirici =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
    }
}
