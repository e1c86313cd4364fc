/*
 * Keeps one running copy per Windows user. Main runs Kurulum.Baslangic first, then tries to signal
 * an already open window over a named pipe, and quits if that works. Otherwise it builds the main
 * window, starts a background pipe listener that brings the window forward on each signal, and
 * runs the message loop.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;

namespace TelroDex
{
    internal static class Program
    {
        /// <summary>Açık ana pencerenin dinlediği kanal; ikinci açılış ona haber verip çıkar.</summary>
        private static string KanalAdi => "TelroDex-" + Environment.UserName;

        [STAThread]
        private static void Main(string[] argumanlar)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A false result ends the process before any window is created.
            if (!Kurulum.Baslangic(argumanlar)) return;
            // Ana pencere zaten açıksa o öne gelir, bu kopya kapanır.
            if (AcikPencereyeHaberVer()) return;
            var pencere = new AnaPencere();
            Dinle(pencere);
            Application.Run(pencere);
        }

        internal static bool AcikPencereyeHaberVer()
        {
            try
            {
                using (var kanal = new NamedPipeClientStream(".", KanalAdi, PipeDirection.Out))
                {
                    // Any failure, including no listener within 500 ms, returns false, and this
                    // copy becomes the main window.
                    kanal.Connect(500);
                    // The byte's value is never read; the connection itself is the signal.
                    kanal.WriteByte(1);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Her bağlantıda pencere öne getirilir; Mono'nun adlı bekleme tutamakları başka
        // sürece ulaşmadığından adlı kanal kullanılıyor.
        internal static void Dinle(AnaPencere pencere)
        {
            // A background thread, so it does not keep the process alive after the window closes.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (var kanal = new NamedPipeServerStream(KanalAdi, PipeDirection.In, 1))
                        {
                            kanal.WaitForConnection();
                            kanal.ReadByte();
                        }
                        // Signals that arrive before the window handle exists are dropped;
                        // BeginInvoke moves the call onto the UI thread.
                        if (pencere.IsHandleCreated) pencere.BeginInvoke(new Action(pencere.OneGetir));
                    }
                }
                catch (Exception e) when (!(e is ThreadAbortException))
                {
                    Gunluk.Yaz("Açılış kanalı dinlenemedi: " + e.Message);
                }
            }) { IsBackground = true }.Start();
        }
    }
}
