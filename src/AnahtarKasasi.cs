/*
 * Stores, reads and deletes secrets as generic credentials in the Windows Credential Manager
 * through advapi32. Yaz encodes the text as UTF-16 bytes, copies them into an unmanaged block and
 * hands a filled Kimlik to CredWrite. Getir reads the block that CredRead returns, rebuilds the
 * text from it and always frees the block with CredFree. Oku, KullaniciOku and KayitliMi all go
 * through Getir, and callers choose the target name. Yaz and Sil raise Degisti only when the store
 * actually changed.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace TelroDex
{
    /// <summary>
    /// API anahtarı ve GitHub jetonu için Windows Kimlik Yöneticisi. Her biri kendi hedef adıyla
    /// ("TelroDex:api-anahtari", "TelroDex:github-jetonu") genel kimlik olarak bu bilgisayarda
    /// saklanır; gizli değer, kasanın genel kimliklerde yaptığı gibi metnin UTF-16 baytlarıdır.
    /// </summary>
    internal static class AnahtarKasasi
    {
        /// <summary>
        /// Only the API key target is held here; other targets, such as the GitHub token, come in
        /// from callers as hedef.
        /// </summary>
        private const string ApiAnahtari = "TelroDex:api-anahtari";
        private const uint CRED_TYPE_GENERIC = 1;
        /// <summary>
        /// Keeps the credential for this user on this machine beyond the current logon session.
        /// </summary>
        private const uint CRED_PERSIST_LOCAL_MACHINE = 2;

        /// <summary>Yazma ya da silmeden sonra; Kod bölümü durumunu buna göre sayfaya gönderir.</summary>
        public static event Action Degisti;

        /// <summary>Kod bölümünün API anahtarı kasada mı.</summary>
        public static bool KayitliMi => Oku(ApiAnahtari) != null;

        /// <summary>Gizli değer; yoksa ya da okunamazsa null.</summary>
        public static string Oku(string hedef) => Getir(hedef, out _);

        /// <summary>Kimlikle birlikte saklanan kullanıcı adı; yoksa null.</summary>
        public static string KullaniciOku(string hedef)
        {
            string kullanici;
            // The user name is returned only when the secret itself was read; a missing credential
            // or a failed read gives null for both.
            return Getir(hedef, out kullanici) == null ? null : kullanici;
        }

        public static bool Yaz(string gizli, string kullanici, string hedef)
        {
            // An empty string secret is allowed and is stored with a zero-length blob; only a null
            // secret or a null or empty target is refused.
            if (gizli == null || string.IsNullOrEmpty(hedef)) return false;
            byte[] baytlar = Encoding.Unicode.GetBytes(gizli);
            // At least one byte is allocated, so an empty secret still has a block to copy into
            // and wipe; CredentialBlobSize stays 0 in that case.
            IntPtr blob = Marshal.AllocHGlobal(Math.Max(baytlar.Length, 1));
            bool tamam;
            try
            {
                Marshal.Copy(baytlar, 0, blob, baytlar.Length);
                var kimlik = new Kimlik
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = hedef,
                    CredentialBlobSize = (uint)baytlar.Length,
                    CredentialBlob = blob,
                    Persist = CRED_PERSIST_LOCAL_MACHINE,
                    UserName = kullanici,
                };
                tamam = CredWrite(ref kimlik, 0);
            }
            catch
            {
                tamam = false;
            }
            finally
            {
                // Gizli değerin kopyaları bellekte kalmasın.
                Marshal.Copy(new byte[baytlar.Length], 0, blob, baytlar.Length);
                Array.Clear(baytlar, 0, baytlar.Length);
                Marshal.FreeHGlobal(blob);
            }
            // Degisti fires on the caller's thread, and only after a successful write.
            if (tamam) Degisti?.Invoke();
            return tamam;
        }

        public static void Sil(string hedef)
        {
            bool silindi;
            try { silindi = !string.IsNullOrEmpty(hedef) && CredDelete(hedef, CRED_TYPE_GENERIC, 0); }
            catch { silindi = false; }
            // A missing credential makes CredDelete return false, so deleting nothing raises no
            // event.
            if (silindi) Degisti?.Invoke();
        }

        private static string Getir(string hedef, out string kullanici)
        {
            kullanici = null;
            IntPtr tampon = IntPtr.Zero;
            try
            {
                if (string.IsNullOrEmpty(hedef) || !CredRead(hedef, CRED_TYPE_GENERIC, 0, out tampon)) return null;
                // Copying into the struct turns the LPWSTR fields into managed strings, so
                // UserName is still usable after CredFree runs in finally.
                var kimlik = Marshal.PtrToStructure<Kimlik>(tampon);
                string gizli = kimlik.CredentialBlob == IntPtr.Zero ? ""
                    : Marshal.PtrToStringUni(kimlik.CredentialBlob, (int)kimlik.CredentialBlobSize / 2);
                kullanici = kimlik.UserName;
                return gizli;
            }
            catch
            {
                return null;
            }
            finally
            {
                // CredRead'in verdiği blok tek parça; yalnız CredFree ile bırakılır.
                if (tampon != IntPtr.Zero) try { CredFree(tampon); } catch { }
            }
        }

        // CREDENTIALW; metin alanları LPWSTR olarak taşınır.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Kimlik
        {
            public uint Flags;
            public uint Type;
            public string TargetName;
            public string Comment;
            public FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, EntryPoint = "CredWriteW")]
        private static extern bool CredWrite([In] ref Kimlik kimlik, uint bayraklar);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, EntryPoint = "CredReadW")]
        private static extern bool CredRead(string hedef, uint tur, uint bayraklar, out IntPtr kimlik);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, EntryPoint = "CredDeleteW")]
        private static extern bool CredDelete(string hedef, uint tur, uint bayraklar);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        private static extern void CredFree(IntPtr tampon);
    }
}
