/*
 * Yerine geçen: Windows Kimlik Yöneticisi'nin (Credential Manager) AnahtarKasasi'nin çağırdığı işlevleri,
 * yani advapi32'deki CredWriteW, CredReadW, CredDeleteW ve CredFree. İşletim sistemi Windows
 * olmayan yerde çıktı klasörüne libadvapi32.so olarak derlenir ve yalnız orada kullanılır:
 *   gcc -shared -fPIC -O2 -o <çıktı>/libadvapi32.so stubs/advapi32/advapi32.c
 * Mono, DllImport("advapi32.dll") için exe'nin klasöründeki libadvapi32.so'yu yükler.
 *
 * Kimlikler, gerçek kasadaki gibi açılışlar arasında kalsın diye $HOME/.telrodex-kimlikler
 * dosyasında durur (izni 0600). Her satır bir kimliktir:
 *   <tür> <kalıcılık> <son yazma, FILETIME> <hedef> <kullanıcı> <gizli>
 * Son üç alan "x" ve ardından baytların onaltılığıdır (metinler UTF-16LE), yoksa "-".
 * Dosya her seferinde geçici dosyaya yazılıp rename ile yerine konur.
 * İmzalar Windows'takiyle aynı: BOOL = int, DWORD = uint32_t, metinler UTF-16 (wchar_t burada
 * 32 bit olduğundan uint16_t). Bulunamayan kimlikte FALSE (0) döner.
 */
#include <fcntl.h>
#include <pthread.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef const WCHAR *LPCWSTR;

typedef struct { DWORD dwLowDateTime, dwHighDateTime; } FILETIME;

/* 64 bit Windows'taki CREDENTIALW düzeni (işaretçiler 8 bayt, araya derleyici dolgu koyar). */
typedef struct {
    DWORD Flags;
    DWORD Type;
    WCHAR *TargetName;
    WCHAR *Comment;
    FILETIME LastWritten;
    DWORD CredentialBlobSize;
    uint8_t *CredentialBlob;
    DWORD Persist;
    DWORD AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias;
    WCHAR *UserName;
} CREDENTIALW;

#define CRED_MAX_CREDENTIAL_BLOB_SIZE (5 * 512)

/* Bellekteki kayıt; metinler sonlandırıcısız UTF-16LE baytlarıdır, uzunluklar bayt. */
typedef struct {
    DWORD tur, kalicilik;
    unsigned long long zaman;
    uint8_t *alan[3];   /* 0: hedef, 1: kullanıcı, 2: gizli; NULL = yok */
    size_t boy[3];
} Kayit;

static pthread_mutex_t kilit = PTHREAD_MUTEX_INITIALIZER;

static size_t wboy(LPCWSTR s) { size_t n = 0; while (s[n]) n++; return n; }

static const char *dosya_yolu(void)
{
    static char yol[4096];
    const char *ev = getenv("HOME");
    if (!ev || !*ev) { struct passwd *pw = getpwuid(getuid()); ev = pw ? pw->pw_dir : NULL; }
    if (!ev || snprintf(yol, sizeof yol, "%s/.telrodex-kimlikler", ev) >= (int)sizeof yol) return NULL;
    return yol;
}

static void birak(Kayit *l, size_t n)
{
    for (size_t i = 0; i < n; i++) for (int j = 0; j < 3; j++) free(l[i].alan[j]);
    free(l);
}

/* "x<onaltılık>" ya da "-" alanını çözer; 0 başarı. */
static int coz(const char *s, uint8_t **cikti, size_t *boy)
{
    *cikti = NULL; *boy = 0;
    if (strcmp(s, "-") == 0) return 0;
    size_t n = strlen(s);
    if (s[0] != 'x' || (n - 1) % 2) return -1;
    *boy = (n - 1) / 2;
    *cikti = malloc(*boy + 1);
    if (!*cikti) return -1;
    for (size_t i = 0; i < *boy; i++) {
        unsigned int b;
        if (sscanf(s + 1 + 2 * i, "%2x", &b) != 1) return -1;
        (*cikti)[i] = (uint8_t)b;
    }
    return 0;
}

/* Dosyayı okur; dosya yoksa boş liste. Bozuk satırlar atlanır. */
static int yukle(Kayit **liste, size_t *n)
{
    *liste = NULL; *n = 0;
    const char *yol = dosya_yolu();
    if (!yol) return -1;
    FILE *f = fopen(yol, "r");
    if (!f) return 0;
    char *satir = NULL; size_t kap = 0;
    while (getline(&satir, &kap, f) > 0) {
        Kayit k = {0};
        char *p, *parca[6]; int say = 0;
        for (char *t = strtok_r(satir, " \n", &p); t && say < 6; t = strtok_r(NULL, " \n", &p)) parca[say++] = t;
        if (say != 6) continue;
        k.tur = (DWORD)strtoul(parca[0], NULL, 10);
        k.kalicilik = (DWORD)strtoul(parca[1], NULL, 10);
        k.zaman = strtoull(parca[2], NULL, 10);
        int iyi = 1;
        for (int j = 0; j < 3; j++) if (coz(parca[3 + j], &k.alan[j], &k.boy[j]) != 0) iyi = 0;
        Kayit *yeni = iyi && k.alan[0] ? realloc(*liste, (*n + 1) * sizeof(Kayit)) : NULL;
        if (!yeni) { for (int j = 0; j < 3; j++) free(k.alan[j]); continue; }
        *liste = yeni;
        (*liste)[(*n)++] = k;
    }
    free(satir);
    fclose(f);
    return 0;
}

/* Listeyi geçici dosyaya yazar, sonra rename ile yerine koyar. */
static int kaydet(const Kayit *l, size_t n)
{
    const char *yol = dosya_yolu();
    if (!yol) return -1;
    char gecici[4200];
    snprintf(gecici, sizeof gecici, "%s.%ld.tmp", yol, (long)getpid());
    int fd = open(gecici, O_WRONLY | O_CREAT | O_TRUNC, 0600);
    if (fd < 0) return -1;
    FILE *f = fdopen(fd, "w");
    if (!f) { close(fd); unlink(gecici); return -1; }
    for (size_t i = 0; i < n; i++) {
        fprintf(f, "%u %u %llu", l[i].tur, l[i].kalicilik, l[i].zaman);
        for (int j = 0; j < 3; j++) {
            if (!l[i].alan[j]) { fputs(" -", f); continue; }
            fputs(" x", f);
            for (size_t b = 0; b < l[i].boy[j]; b++) fprintf(f, "%02x", l[i].alan[j][b]);
        }
        fputc('\n', f);
    }
    int hata = fflush(f) != 0 || fsync(fd) != 0;
    hata |= fclose(f) != 0;
    if (hata || rename(gecici, yol) != 0) { unlink(gecici); return -1; }
    return 0;
}

/* Hedef adları Windows'taki gibi büyük/küçük harf ayırmadan karşılaştırılır (ASCII). */
static long bul(const Kayit *l, size_t n, LPCWSTR hedef, DWORD tur)
{
    size_t hn = wboy(hedef);
    for (size_t i = 0; i < n; i++) {
        if (l[i].tur != tur || l[i].boy[0] != hn * 2) continue;
        size_t c = 0;
        for (; c < hn; c++) {
            WCHAR a = (WCHAR)(l[i].alan[0][2 * c] | (l[i].alan[0][2 * c + 1] << 8)), b = hedef[c];
            if (a >= 'A' && a <= 'Z') a += 32;
            if (b >= 'A' && b <= 'Z') b += 32;
            if (a != b) break;
        }
        if (c == hn) return (long)i;
    }
    return -1;
}

static uint8_t *kopya(const void *kaynak, size_t boy)
{
    uint8_t *p = malloc(boy + 1);
    if (p && boy) memcpy(p, kaynak, boy);
    return p;
}

BOOL CredWriteW(const CREDENTIALW *kimlik, DWORD bayraklar)
{
    (void)bayraklar;
    if (!kimlik || !kimlik->TargetName || !kimlik->TargetName[0] || kimlik->Persist < 1 || kimlik->Persist > 3
        || kimlik->CredentialBlobSize > CRED_MAX_CREDENTIAL_BLOB_SIZE
        || (kimlik->CredentialBlobSize && !kimlik->CredentialBlob)) return 0;
    Kayit k = { .tur = kimlik->Type, .kalicilik = kimlik->Persist };
    /* FILETIME: 1601'den beri 100 ns'lik adımlar. */
    k.zaman = ((unsigned long long)time(NULL) + 11644473600ULL) * 10000000ULL;
    k.boy[0] = wboy(kimlik->TargetName) * 2;
    k.alan[0] = kopya(kimlik->TargetName, k.boy[0]);
    if (kimlik->UserName) { k.boy[1] = wboy(kimlik->UserName) * 2; k.alan[1] = kopya(kimlik->UserName, k.boy[1]); }
    k.boy[2] = kimlik->CredentialBlobSize;
    k.alan[2] = kopya(kimlik->CredentialBlob, k.boy[2]);
    if (!k.alan[0] || !k.alan[2] || (kimlik->UserName && !k.alan[1])) { for (int j = 0; j < 3; j++) free(k.alan[j]); return 0; }

    pthread_mutex_lock(&kilit);
    Kayit *l; size_t n; BOOL sonuc = 0;
    if (yukle(&l, &n) == 0) {
        long i = bul(l, n, kimlik->TargetName, kimlik->Type);
        Kayit *yeni = i >= 0 ? l : realloc(l, (n + 1) * sizeof(Kayit));
        if (yeni) {
            l = yeni;
            if (i >= 0) { for (int j = 0; j < 3; j++) free(l[i].alan[j]); l[i] = k; }
            else l[n++] = k;
            k.alan[0] = k.alan[1] = k.alan[2] = NULL;   /* artık listenin */
            sonuc = kaydet(l, n) == 0;
        }
    }
    birak(l, n);
    for (int j = 0; j < 3; j++) free(k.alan[j]);
    pthread_mutex_unlock(&kilit);
    return sonuc;
}

BOOL CredReadW(LPCWSTR hedef, DWORD tur, DWORD bayraklar, CREDENTIALW **kimlik)
{
    (void)bayraklar;
    if (!hedef || !kimlik) return 0;
    *kimlik = NULL;
    pthread_mutex_lock(&kilit);
    Kayit *l; size_t n; BOOL sonuc = 0;
    long i = yukle(&l, &n) == 0 ? bul(l, n, hedef, tur) : -1;
    if (i >= 0) {
        /* Tek blok: yapı, hedef, kullanıcı (sonlandırıcılarıyla), sonra gizli baytlar. */
        const Kayit *k = &l[i];
        size_t kb = k->alan[1] ? k->boy[1] + 2 : 0;
        uint8_t *blok = calloc(1, sizeof(CREDENTIALW) + k->boy[0] + 2 + kb + k->boy[2]);
        if (blok) {
            CREDENTIALW *c = (CREDENTIALW *)blok;
            uint8_t *p = blok + sizeof(CREDENTIALW);
            c->Type = k->tur;
            c->Persist = k->kalicilik;
            c->LastWritten.dwLowDateTime = (DWORD)k->zaman;
            c->LastWritten.dwHighDateTime = (DWORD)(k->zaman >> 32);
            c->TargetName = (WCHAR *)p; memcpy(p, k->alan[0], k->boy[0]); p += k->boy[0] + 2;
            if (k->alan[1]) { c->UserName = (WCHAR *)p; memcpy(p, k->alan[1], k->boy[1]); p += kb; }
            c->CredentialBlobSize = (DWORD)k->boy[2];
            if (k->boy[2]) { c->CredentialBlob = p; memcpy(p, k->alan[2], k->boy[2]); }
            *kimlik = c;
            sonuc = 1;
        }
    }
    birak(l, n);
    pthread_mutex_unlock(&kilit);
    return sonuc;
}

BOOL CredDeleteW(LPCWSTR hedef, DWORD tur, DWORD bayraklar)
{
    (void)bayraklar;
    if (!hedef) return 0;
    pthread_mutex_lock(&kilit);
    Kayit *l; size_t n; BOOL sonuc = 0;
    long i = yukle(&l, &n) == 0 ? bul(l, n, hedef, tur) : -1;
    if (i >= 0) {
        for (int j = 0; j < 3; j++) free(l[i].alan[j]);
        memmove(&l[i], &l[i + 1], (n - i - 1) * sizeof(Kayit));
        n--;
        sonuc = kaydet(l, n) == 0;
    }
    birak(l, n);
    pthread_mutex_unlock(&kilit);
    return sonuc;
}

void CredFree(void *tampon)
{
    free(tampon);
}
