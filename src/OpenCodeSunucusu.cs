/*
 * Runs one opencode serve child process for the open work folder and bridges it to the UI. Baslat
 * replaces any earlier process and passes the configuration, key and optional GitHub token only
 * through environment variables. SatirGeldi treats the first listening line as readiness, stores
 * the base address and starts OlaylariOku. Bitti, Sonlandir and SatirGeldi share surec, adres,
 * olayIptal and Durum under kilit, and compare their process with surec so that a replaced process
 * changes nothing. Notifications are posted to the context captured at construction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TelroDex
{
    /// <summary>
    /// Açık çalışma klasöründe çalışan OpenCode sunucusu (<c>opencode serve</c>). Yapılandırma
    /// klasöre yazılmaz, ortam değişkenleriyle verilir; sunucunun olayları Kod sayfasına aktarılır.
    /// </summary>
    internal sealed class OpenCodeSunucusu
    {
        /// <summary>ToString'i sayfaya gider; sayfa bu adları birebir karşılaştırır.</summary>
        public enum Hal { Kapali, Basliyor, Calisiyor, Hata }

        /// <summary>
        /// Non-success status codes come back here as plain numbers rather than as exceptions.
        /// </summary>
        public sealed class Yanit { public int Durum; public string Govde; }

        /// <summary>Anahtarın kendisi yapılandırmaya yazılmaz; OpenCode bu değişkenden okur.</summary>
        private const string AnahtarDegiskeni = "TELRODEX_API_KEY";

        // OpenCode hazır olunca "opencode server listening on http://127.0.0.1:4096" yazar.
        private static readonly Regex DinlemeSatiri = new Regex(@"listening on (https?://\S+)", RegexOptions.IgnoreCase);

        // Model çağrıları dakikalar sürebilir. Sunucu yerel olduğundan vekil sunucu kullanılmaz.
        private static readonly HttpClient Istemci = new HttpClient(new HttpClientHandler { UseProxy = false })
            { Timeout = TimeSpan.FromMinutes(10) };

        public string Ikili { get; private set; }
        public string Klasor { get; private set; }
        public string Hata { get; private set; }
        /// <summary>
        /// Written only under kilit, but Istek and the handlers read it without the lock.
        /// </summary>
        public Hal Durum { get; private set; }

        /// <summary>Kod bölümü ikisini de arayüz iş parçacığında alır.</summary>
        public event Action DurumDegisti;
        public event Action<object> OlayGeldi;

        /// <summary>
        /// Null when the object is built off a UI thread; then DurumDegisti and OlayGeldi fire on
        /// process and network threads.
        /// </summary>
        private readonly SynchronizationContext arayuz;
        private readonly object kilit = new object();
        /// <summary>
        /// The process that counts as current. Handlers compare their own process with it to tell
        /// stale callbacks from live ones.
        /// </summary>
        private Process surec;
        private string adres;
        /// <summary>
        /// One per running server; cancelling it stops the event loop started for that server.
        /// </summary>
        private CancellationTokenSource olayIptal;

        public OpenCodeSunucusu() => arayuz = SynchronizationContext.Current;

        /// <summary>Önce TelroDex'in kurduğu OpenCode, yoksa kullanıcının PATH'e kurduğu opencode.exe.</summary>
        public void IkiliBul()
        {
            if (File.Exists(OpenCodeKurucu.Ikili)) { Ikili = OpenCodeKurucu.Ikili; return; }
            Ikili = null;
            foreach (string yer in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                string aday;
                try { aday = Path.Combine(yer.Trim().Trim('"'), "opencode.exe"); }
                catch (ArgumentException) { continue; } // geçersiz karakterli bir PATH girdisi
                // Empty PATH entries are skipped, because combining an empty folder would test a
                // relative path in the current directory.
                if (yer.Trim().Length > 0 && File.Exists(aday)) { Ikili = aday; return; }
            }
        }

        /// <summary>Çalışanı durdurur ve sunucuyu verilen klasörde yeniden başlatır.</summary>
        public void Baslat(string klasor)
        {
            // Stopping first clears surec, so the old process's later output and exit are ignored
            // as stale.
            Sonlandir();
            Klasor = klasor;
            // Searches again when no binary is known or the remembered file is gone.
            if (Ikili == null || !File.Exists(Ikili)) IkiliBul();
            // Here Hata carries a short code rather than a sentence.
            if (Ikili == null) { Ayarla(Hal.Hata, "opencode-yok"); return; }
            string anahtar = AnahtarKasasi.Oku("TelroDex:api-anahtari");
            // Anahtar gelince Kod bölümü sunucuyu yeniden başlatır.
            if (anahtar == null) { Ayarla(Hal.Hata, "anahtar-yok"); return; }
            string jeton = Github.EtkinMi ? AnahtarKasasi.Oku("TelroDex:github-jetonu") : null;

            // No fixed port is given, so the real address is learned only from the listening line
            // that SatirGeldi parses.
            var psi = new ProcessStartInfo(Ikili, "serve --hostname 127.0.0.1 --port 0")
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = klasor,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            // The configuration holds only an env placeholder for the key; the key itself travels
            // in AnahtarDegiskeni.
            psi.EnvironmentVariables["OPENCODE_CONFIG_CONTENT"] = Json.Yaz(Yapilandirmasi(jeton != null));
            psi.EnvironmentVariables[AnahtarDegiskeni] = anahtar;
            // Modeller yapılandırmada verilir; models.dev listesini indirmek gereksiz.
            psi.EnvironmentVariables["OPENCODE_DISABLE_MODELS_FETCH"] = "true";
            if (jeton != null) psi.EnvironmentVariables[Github.OrtamDegiskeni] = jeton;

            // EnableRaisingEvents is required for Exited to fire.
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            var sonHatalar = new Queue<string>();
            p.OutputDataReceived += (s, e) => SatirGeldi(p, e.Data);
            p.ErrorDataReceived += (s, e) =>
            {
                // Beklenmedik bir çıkışta nedeni göstermek için son üç hata satırı tutulur.
                if (e.Data != null) lock (sonHatalar) { sonHatalar.Enqueue(e.Data); if (sonHatalar.Count > 3) sonHatalar.Dequeue(); }
                // Standard error also goes to SatirGeldi, so the listening line is noticed on
                // either stream.
                SatirGeldi(p, e.Data);
            };
            p.Exited += (s, e) => Bitti(p, sonHatalar);
            // Recorded before Start, so output or an exit that arrives at once already passes the
            // p == surec checks.
            lock (kilit) surec = p;
            // The state must be Basliyor before any output arrives, because SatirGeldi only
            // promotes a Basliyor server.
            Ayarla(Hal.Basliyor, null);
            try
            {
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                Gunluk.Yaz("OpenCode başlatılamadı: " + ex);
                // Cleared only if no newer Baslat has replaced it in the meantime.
                lock (kilit) if (surec == p) surec = null;
                p.Dispose();
                Ayarla(Hal.Hata, "OpenCode başlatılamadı: " + ex.Message);
            }
        }

        /// <summary>OPENCODE_CONFIG_CONTENT: okulun sunucusu OpenAI uyumlu "telrodex" sağlayıcısı olarak.</summary>
        private static Dictionary<string, object> Yapilandirmasi(bool github)
        {
            // Json.Yaz serialises this into OPENCODE_CONFIG_CONTENT. baseURL is plain
            // concatenation, so with Sunucu ending in a slash it gives that server's v1 path. The
            // default model becomes telrodex/ followed by Tercihler.Deger.VarsayilanModel.
            var yapi = new Dictionary<string, object>
            {
                ["provider"] = new Dictionary<string, object>
                {
                    ["telrodex"] = new Dictionary<string, object>
                    {
                        ["npm"] = "@ai-sdk/openai-compatible",
                        ["name"] = "TelroDex",
                        ["options"] = new Dictionary<string, object>
                        {
                            ["baseURL"] = Yapilandirma.Sunucu + "v1",
                            ["apiKey"] = "{env:" + AnahtarDegiskeni + "}"
                        },
                        ["models"] = Yapilandirma.Modeller.ToDictionary(m => m.Kimlik,
                            m => (object)new Dictionary<string, object> { ["name"] = m.Kisa })
                    }
                },
                ["model"] = "telrodex/" + Tercihler.Deger.VarsayilanModel
            };
            // The GitHub MCP entry appears only when a token was found, which matches the token
            // variable set in Baslat.
            if (github) yapi["mcp"] = new Dictionary<string, object> { ["github"] = Github.McpAyari() };
            return yapi;
        }

        // Sunucunun çıktısı: dinlediği adres gelince çalışıyor sayılır.
        private void SatirGeldi(Process p, string satir)
        {
            // A null line, which arrives when a stream ends, is matched as empty and ignored.
            Match m = DinlemeSatiri.Match(satir ?? "");
            if (!m.Success || !Uri.TryCreate(m.Groups[1].Value, UriKind.Absolute, out Uri uri)) return;
            // Keeps only the scheme, host and port, and drops any path printed after them.
            string taban = uri.GetLeftPart(UriPartial.Authority);
            CancellationTokenSource iptal;
            lock (kilit)
            {
                // Stale processes are ignored, as is a second listening line once the server is
                // already running.
                if (p != surec || Durum != Hal.Basliyor) return;
                adres = taban;
                olayIptal = iptal = new CancellationTokenSource();
                Durum = Hal.Calisiyor;
            }
            // Notifying and starting the loop happen outside the lock, because handlers may take
            // it again.
            Bildir();
            // OlaylariOku is async void: it returns at its first await and keeps running until
            // iptal is cancelled.
            OlaylariOku(taban, iptal.Token);
        }

        // Süreç bitti: biz durdurduysak ya da yerine yenisi başladıysa yeni durumu değiştirmez, değilse hata.
        private void Bitti(Process p, Queue<string> sonHatalar)
        {
            // Stays -1 when the exit code cannot be read.
            int kod = -1;
            try { p.WaitForExit(); kod = p.ExitCode; } catch { } // çıktının sonu da okunsun diye bekler
            string son;
            lock (sonHatalar) son = string.Join("\n", sonHatalar.Select(x => x.Trim()).Where(x => x.Length > 0));
            // Only the last 300 characters of the joined stderr lines are kept, with an ellipsis
            // in front.
            if (son.Length > 300) son = "…" + son.Substring(son.Length - 300);
            string neden = "OpenCode sunucusu kapandı (çıkış kodu " + kod + ")." + (son.Length > 0 ? "\n" + son : "");
            lock (kilit)
            {
                if (p != surec) return; // Dispose yok: Sonlandir onu hâlâ kullanıyor olabilir
                surec = null;
                adres = null;
                // Stops the dead server's event loop; Durum Hata and neden then tell listeners why
                // it stopped.
                olayIptal?.Cancel();
                olayIptal = null;
                Durum = Hal.Hata;
                Hata = neden;
            }
            Gunluk.Yaz(neden);
            // Disposed only when it was still current, and only after the lock is released.
            p.Dispose();
            Bildir();
        }

        // GET /event: sunucunun olay akışı (her olay bir "data: {...}" satırı).
        private async void OlaylariOku(string taban, CancellationToken iptal)
        {
            // Has its own client with no timeout, because the event response stays open for as
            // long as the server runs.
            using (var istemci = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan })
            {
                while (!iptal.IsCancellationRequested)
                {
                    try
                    {
                        using (var yanit = await istemci.GetAsync(taban + "/event", HttpCompletionOption.ResponseHeadersRead, iptal).ConfigureAwait(false))
                        using (iptal.Register(() => yanit.Dispose()))
                        using (var okuyucu = new StreamReader(await yanit.Content.ReadAsStreamAsync().ConfigureAwait(false), Encoding.UTF8))
                        {
                            // An error status throws, lands in the catch below and is retried
                            // after the one-second pause.
                            yanit.EnsureSuccessStatusCode();
                            string satir;
                            while ((satir = await okuyucu.ReadLineAsync().ConfigureAwait(false)) != null && !iptal.IsCancellationRequested)
                            {
                                // Only data lines carry events; blank separators and other fields
                                // are skipped, and the five-character prefix is cut off before
                                // parsing.
                                if (!satir.StartsWith("data:", StringComparison.Ordinal)) continue;
                                object olay = Json.Oku(satir.Substring(5).Trim());
                                // Checked again on the UI thread, so events queued before a stop
                                // cancelled the token are dropped.
                                if (olay != null) Arayuzde(() => { if (!iptal.IsCancellationRequested) OlayGeldi?.Invoke(olay); });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!iptal.IsCancellationRequested) Gunluk.Yaz("OpenCode olay akışı koptu: " + ex.Message);
                    }
                    // Akış koptu ama sunucu çalışıyor: biraz bekleyip yeniden bağlan.
                    try { await Task.Delay(1000, iptal).ConfigureAwait(false); } catch (OperationCanceledException) { }
                }
            }
        }

        /// <summary>Çalışan sunucuya istek; gövde JSON olarak gider, cevap metin olarak döner.</summary>
        public async Task<Yanit> Istek(string yontem, string yol, object govde)
        {
            // Read once, so a concurrent stop cannot change the address partway through the call.
            string taban = adres;
            if (taban == null)
                throw new InvalidOperationException(Durum == Hal.Basliyor
                    ? "OpenCode sunucusu henüz başlıyor; biraz sonra yeniden dene."
                    : "OpenCode sunucusu çalışmıyor. Bir çalışma klasörü aç ya da sunucuyu yeniden başlat.");
            // Either form of path works: 'session' and '/session' both become the base address
            // plus '/session'.
            using (var istek = new HttpRequestMessage(new HttpMethod(yontem), taban + (yol.StartsWith("/", StringComparison.Ordinal) ? yol : "/" + yol)))
            {
                if (govde != null) istek.Content = new StringContent(Json.Yaz(govde), Encoding.UTF8, "application/json");
                // Uses the shared ten-minute client; network errors and timeouts reach the caller
                // as exceptions.
                using (var yanit = await Istemci.SendAsync(istek).ConfigureAwait(false))
                    return new Yanit { Durum = (int)yanit.StatusCode, Govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false) };
            }
        }

        /// <summary>
        /// Klasor is kept so the same folder can be started again; KlasoruKapat also forgets it.
        /// </summary>
        public void Durdur()
        {
            Sonlandir();
            Ayarla(Hal.Kapali, null);
        }

        public void KlasoruKapat()
        {
            Sonlandir();
            Klasor = null;
            Ayarla(Hal.Kapali, null);
        }

        // Süreci ve başlattıklarını bitirir; sonraki çıkış olayı artık eski sürece ait sayılır.
        private void Sonlandir()
        {
            Process p;
            lock (kilit)
            {
                // The process is detached under the lock and killed outside it, because Bitti
                // takes the same lock from the Exited event.
                p = surec;
                surec = null;
                adres = null;
                olayIptal?.Cancel();
                olayIptal = null;
            }
            if (p == null) return;
            try
            {
                // An exited process needs nothing more; Bitti already treats it as stale because
                // surec was cleared.
                if (p.HasExited) return;
                try
                {
                    // Windows'ta alt süreçleriyle birlikte; taskkill yoksa aşağıda yalnız kendisi.
                    using (var tk = Process.Start(new ProcessStartInfo("taskkill", "/PID " + p.Id + " /T /F")
                        { UseShellExecute = false, CreateNoWindow = true }))
                        tk.WaitForExit(5000);
                }
                catch (Exception) { }
                // Fallback for when taskkill is missing or has failed; this ends only the main
                // process.
                if (!p.HasExited) p.Kill();
                // Waits up to three seconds and does not check the result.
                p.WaitForExit(3000);
            }
            catch (Exception ex) { Gunluk.Yaz("OpenCode durdurulamadı: " + ex.Message); }
        }

        private void Ayarla(Hal durum, string hata)
        {
            // Durum and Hata are set together under the lock, before listeners are notified.
            lock (kilit) { Durum = durum; Hata = hata; }
            Bildir();
        }

        private void Bildir() => Arayuzde(() => DurumDegisti?.Invoke());

        // OpenCodeKurucu.Bildir gibi: arayüz bağlamı varsa oraya, yoksa doğrudan.
        private void Arayuzde(Action islem)
        {
            // Post only queues the call, so a handler runs later and should read the current Durum
            // rather than assume the state that triggered it.
            if (arayuz != null) arayuz.Post(_ => islem(), null);
            else islem();
        }
    }
}
