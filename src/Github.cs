/*
 * Connects the app to GitHub's remote MCP server. It holds a fixed catalogue of toolsets with
 * estimated per-request token costs, sums a selection against a limit, and builds the server's
 * configuration entry and a status dictionary from Tercihler and the AnahtarKasasi key store. The
 * stored token is looked up under one key name, while the configuration refers to it only through
 * an environment-variable placeholder. Dogrula checks a token against the GitHub REST user
 * endpoint before it is used.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TelroDex
{
    /// <summary>
    /// "Kod" sekmesindeki GitHub bağlantısı. OAuth uygulama kaydı gerekmesin diye
    /// kişisel erişim jetonu kullanılıyor; jeton anahtar kasasında tutulur.
    /// </summary>
    internal static class Github
    {
        /// <summary>
        /// Used as the url of the remote MCP server entry in McpAyari.
        /// </summary>
        public const string McpAdresi = "https://api.githubcopilot.com/mcp/";
        /// <summary>
        /// Referenced by name in the Authorization header built by McpAyari.
        /// </summary>
        public const string OrtamDegiskeni = "TELRODEX_GITHUB_TOKEN";

        /// <summary>
        /// GitHub MCP'deki araç setleri: Depolar, Konular, Çekme istekleri, Actions.
        /// </summary>
        public static readonly Set[] Setler =
        {
            new() { Kimlik = "repos", Ad = "Depolar", Aciklama = "Dosya okuma, dal ve commit listesi, kodda arama", Okuma = 1800, Yazma = 3600 },
            new() { Kimlik = "issues", Ad = "Konular", Aciklama = "Issue okuma, arama, yorumlar", Okuma = 1200, Yazma = 2200 },
            new() { Kimlik = "pull_requests", Ad = "Çekme istekleri", Aciklama = "PR, değişiklik ve inceleme okuma", Okuma = 1400, Yazma = 2800 },
            new() { Kimlik = "actions", Ad = "Actions", Aciklama = "İş akışı çalıştırmaları ve günlükleri", Okuma = 1200, Yazma = 2000 },
        };

        public sealed class Set
        {
            public string Kimlik;
            public string Ad;
            public string Aciklama;

            /// <summary>Setin tanımlarının her istemde tuttuğu tahmini token; salt okumada ve yazma açıkken.</summary>
            public int Okuma;
            public int Yazma;
        }

        /// <summary>
        /// The match is exact and case-sensitive against the Kimlik values in Setler.
        /// </summary>
        public static bool SetGecerli(string kimlik) => Setler.Any(s => s.Kimlik == kimlik);

        /// <summary>Seçili setlerin her istemde gönderilen tanımlarının tahmini toplamı.</summary>
        public static int TahminiToken(IEnumerable<string> setler, bool yazma)
            => Setler.Where(s => setler.Contains(s.Kimlik))
                .Sum(s => yazma ? s.Yazma : s.Okuma);

        /// <summary>Tahmini toplamın sınırın altında kalıp kalmadığı.</summary>
        public static bool SinirdaMi(IEnumerable<string> setler, bool yazma)
            => TahminiToken(setler, yazma) <= 6553.6;

        public const double UyariOrani = 0.25;
        public const double SinirOrani = 0.40;

        public static bool EtkinMi =>
            Tercihler.Deger.GithubAcik
            && Tercihler.Deger.GithubSetleri.Count > 0
            && AnahtarKasasi.Oku("TelroDex:github-jetonu") != null;

        /// <summary>
        /// GitHub MCP sunucusunun yapılandırmaya serbest nesne olarak giren tanımı.
        /// </summary>
        public static Dictionary<string, object?> McpAyari() => new()
        {
            ["type"] = "remote",
            ["url"] = McpAdresi,
            ["enabled"] = true,
            ["oauth"] = false,
            ["timeout"] = 15000,
            ["headers"] = new Dictionary<string, object?>
            {
                // Jetonun kendisi yapılandırmaya yazılmaz; ortam değişkeninden okunur.
                ["Authorization"] = $"Bearer {{env:{OrtamDegiskeni}}}",
                ["X-MCP-Toolsets"] = string.Join(",", Tercihler.Deger.GithubSetleri),
                ["X-MCP-Readonly"] = Tercihler.Deger.GithubYazma ? "false" : "true",
            },
        };

        public static Dictionary<string, object?> Durum(string? hesap = null) => new()
        {
            ["bagli"] = AnahtarKasasi.Oku("TelroDex:github-jetonu") != null,
            ["hesap"] = hesap ?? AnahtarKasasi.KullaniciOku("TelroDex:github-jetonu"),
            ["acik"] = Tercihler.Deger.GithubAcik,
            ["yazma"] = Tercihler.Deger.GithubYazma,
            ["setler"] = Tercihler.Deger.GithubSetleri.ToArray(),
            ["tumSetler"] = Setler.Select(s => new Dictionary<string, object?>
            {
                ["kimlik"] = s.Kimlik,
                ["ad"] = s.Ad,
                ["aciklama"] = s.Aciklama,
                ["okuma"] = s.Okuma,
                ["yazma"] = s.Yazma,
            }).ToArray(),
            ["uyari"] = 4096,
            ["sinir"] = 6553,
        };

        /// <summary>Kullanıcı adını döndürür; jeton yanlış ya da internet yoksa neden.</summary>
        public static async Task<(string? Kullanici, string? Hata)> Dogrula(string jeton)
        {
            try
            {
                // A new client is made for each call. The 15-second timeout throws when it
                // expires, and the catch below turns that into the connection message.
                using var istemci = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                using var istek = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, "https://api.github.com/user");
                istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jeton);
                // The GitHub REST API requires a User-Agent header on requests.
                istek.Headers.UserAgent.ParseAdd("TelroDex-Windows/" + Yapilandirma.Surum);
                istek.Headers.Accept.ParseAdd("application/vnd.github+json");
                using var yanit = await istemci.SendAsync(istek);
                // A 401 gets its own message. Any other non-success status is reported with its
                // numeric code.
                if (yanit.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    return (null, "GitHub bu jetonu kabul etmedi. Süresi dolmuş ya da yanlış kopyalanmış olabilir.");
                if (!yanit.IsSuccessStatusCode)
                    return (null, $"GitHub'a sorulamadı ({(int)yanit.StatusCode}).");
                var nesne = Json.Nesne(await yanit.Content.ReadAsStringAsync());
                // login is the account name in the user response. If it is absent, the fixed text
                // GitHub is returned so that success still carries a non-null name.
                return (Json.Metin(nesne, "login") ?? "GitHub", null);
            }
            catch (Exception)
            {
                // Every exception in the block, including a timeout or a failure while reading the
                // body, is reported as a connection problem.
                return (null, "GitHub'a ulaşılamadı. İnternet bağlantını denetle.");
            }
        }
    }
}
#nullable restore
