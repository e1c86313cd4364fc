#!/usr/bin/env python3
# Okulun sunucusunun yerine geçen küçük sunucu: bu makinede denemeler ve testler içindir.
# Hiçbir model çalıştırmaz; sohbet isteklerine son kullanıcı iletisini yankılayarak cevap verir.
# Yalnızca 127.0.0.1 üzerinde dinler; oturumlar, anahtarlar ve kullanım bellekte tutulur.
#
# Kullanım: python3 sunucu.py --port 8765 [--surum 1.0.1] [--notlar "Not"]... [--exe /yol/TelroDex.exe]

import argparse
import html
import json
import os
import secrets
import sys
import threading
import time
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

# Yapilandirma.Modeller ile aynı kalmalıdır: biri değişirse öbürü de değişmeli.
MODELLER = ["qwen3-coder-30b", "gpt-oss-120b"]

# Genel fikirler: başlık verilmediğinde kullanılır.
GENEL_FIKIRLER = [
    ("Projeye README ekle", "Bu projenin ne yaptığını, nasıl kurulup çalıştırıldığını anlatan bir README.md yaz."),
    ("Birim testleri yaz", "Projenin en önemli işlevleri için birim testleri yaz ve çalıştır."),
    ("Kodu sadeleştir", "Projede tekrar eden kodu bul ve daha sade hale getir; davranışı değiştirme."),
]

# Başlıktan fikir üreten kalıplar: (başlık, istem).
KALIPLAR = [
    ("«{0}» için birim testleri yaz", "«{0}» işinde yazılan kod için birim testleri yaz ve hepsinin geçtiğini göster."),
    ("«{0}» kodunu sadeleştir", "«{0}» işinde yazılan kodu gözden geçir; tekrarları kaldır, davranışı değiştirmeden sadeleştir."),
    ("«{0}» için README'ye bölüm ekle", "«{0}» işinde yapılanları README.md dosyasına kısa bir bölüm olarak ekle."),
]

kilit = threading.Lock()
oturumlar = {}   # jeton -> kullanıcı adı
anahtarlar = {}  # anahtar -> {"kullanici", "ad"}
kullanimlar = {} # kullanıcı adı -> {"istek", "girdi", "cikti"}
ayarlar = None   # komut satırı


def sozcuk_say(metin):
    # Jetonlar kabaca sözcük olarak sayılır (len(metin.split())); gerçek bir ayrıştırıcı yoktur.
    return len((metin or "").split())


def icerik_metni(icerik):
    # İçerik düz metin ya da {type: "text", text} parçalarından oluşan bir liste olabilir.
    if isinstance(icerik, str):
        return icerik
    if isinstance(icerik, list):
        return "".join(p.get("text", "") for p in icerik
                       if isinstance(p, dict) and p.get("type") == "text" and isinstance(p.get("text"), str))
    return ""


def ad_yap(kullanici):
    return kullanici[:1].upper() + kullanici[1:]


def fikirler_uret(onceki, basliklar):
    onceki = set(x for x in onceki if isinstance(x, str))
    adaylar = []
    for baslik in basliklar:
        if isinstance(baslik, str) and baslik.strip():
            adaylar += [(b.format(baslik.strip()), i.format(baslik.strip())) for b, i in KALIPLAR]
    if not adaylar:
        adaylar = list(GENEL_FIKIRLER)
    sonuc = []
    for baslik, istem in adaylar:
        if baslik in onceki or istem in onceki:
            continue
        sonuc.append({"baslik": baslik, "istem": istem})
        if len(sonuc) == 3:
            break
    return sonuc


ANA_SAYFA = """<!doctype html><html lang="tr"><head><meta charset="utf-8"><title>TelroDex</title></head>
<body><h1>TelroDex</h1><p>{durum}</p>
<button id="chat-new">Yeni sohbet</button> <button id="folder-new">Yeni grup</button>
<button id="search-open">Ara</button> <button id="settings-open">Ayarlar</button>
<p><small>Okul sunucusunun yerine geçen deneme sunucusu ({yol}).</small></p></body></html>"""

GIRIS_SAYFASI = """<!doctype html><html lang="tr"><head><meta charset="utf-8"><title>TelroDex - Giriş</title></head>
<body><h1>Giriş</h1>
<form id="giris" method="post" action="/giris">
<input name="kullanici" placeholder="Kullanıcı adı"> <input name="parola" type="password" placeholder="Parola">
<button type="submit">Giriş yap</button></form><p id="hata"></p>
<script>
document.getElementById('giris').addEventListener('submit', async e => {
  e.preventDefault();
  const f = e.target;
  const r = await fetch('/giris', {method: 'POST', headers: {'Content-Type': 'application/json'},
    body: JSON.stringify({kullanici: f.kullanici.value, parola: f.parola.value})});
  if (r.ok) location = '/';
  else document.getElementById('hata').textContent = (await r.json()).hata;
});
</script></body></html>"""


class Isleyici(BaseHTTPRequestHandler):
    # HTTP/1.0: her cevaptan sonra bağlantı kapanır, akış sonu da böylece bellidir.
    protocol_version = "HTTP/1.0"
    server_version = "TelroDexDeneme/1.0"

    def log_message(self, bicim, *degerler):
        sys.stderr.write("%s %s\n" % (self.command, self.path))

    # --- yardımcılar ---

    def gonder(self, kod, govde, tur="application/json; charset=utf-8", basliklar=()):
        if not isinstance(govde, bytes):
            govde = (json.dumps(govde, ensure_ascii=False) if tur.startswith("application/json") else govde).encode("utf-8")
        self.send_response(kod)
        self.send_header("Content-Type", tur)
        self.send_header("Content-Length", str(len(govde)))
        for ad, deger in basliklar:
            self.send_header(ad, deger)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(govde)

    def govde_oku(self):
        uzunluk = int(self.headers.get("Content-Length") or 0)
        ham = self.rfile.read(uzunluk) if uzunluk > 0 else b""
        # Önce JSON denenir; olmazsa HTML formu (application/x-www-form-urlencoded) olarak okunur.
        try:
            veri = json.loads(ham.decode("utf-8")) if ham else {}
        except ValueError:
            veri = None
            if (self.headers.get("Content-Type") or "").startswith("application/x-www-form-urlencoded"):
                veri = {k: v[0] for k, v in parse_qs(ham.decode("utf-8", "replace")).items()}
        return veri if isinstance(veri, dict) else {}

    def oturum_jetonu(self):
        cerez = SimpleCookie()
        try:
            cerez.load(self.headers.get("Cookie") or "")
        except Exception:
            return None
        return cerez["oturum"].value if "oturum" in cerez else None

    def oturum_kullanicisi(self):
        jeton = self.oturum_jetonu()
        with kilit:
            return oturumlar.get(jeton) if jeton else None

    def anahtar_sahibi(self):
        yetki = self.headers.get("Authorization") or ""
        if not yetki.startswith("Bearer "):
            return None
        with kilit:
            kayit = anahtarlar.get(yetki[7:].strip())
            return kayit["kullanici"] if kayit else None

    def yol(self):
        return urlsplit(self.path).path

    # --- GET ---

    def do_GET(self):
        yol = self.yol()
        if yol == "/api/hesap":
            kullanici = self.oturum_kullanicisi()
            if not kullanici:
                return self.gonder(401, {"hata": "giris-yok"})
            return self.gonder(200, {"kullanici": kullanici, "ad": ad_yap(kullanici)})
        if yol == "/api/kullanim":
            kullanici = self.oturum_kullanicisi()
            if not kullanici:
                return self.gonder(401, {"hata": "giris-yok"})
            with kilit:
                sayac = dict(kullanimlar.get(kullanici, {"istek": 0, "girdi": 0, "cikti": 0}))
            return self.gonder(200, dict(kullanici=kullanici, **sayac))
        if yol == "/v1/models":
            return self.gonder(200, {"object": "list", "data": [
                {"id": m, "object": "model", "owned_by": "telrodex"} for m in MODELLER]})
        if yol == "/surum.json":
            sunucu = self.headers.get("Host") or "127.0.0.1:%d" % self.server.server_address[1]
            return self.gonder(200, {"surum": ayarlar.surum, "notlar": ayarlar.notlar or [],
                                     "adres": "http://%s/indir/TelroDex.exe" % sunucu})
        if yol == "/indir/TelroDex.exe":
            if not ayarlar.exe or not os.path.isfile(ayarlar.exe):
                return self.gonder(404, {"hata": "dosya-yok"})
            with open(ayarlar.exe, "rb") as f:
                icerik = f.read()
            return self.gonder(200, icerik, "application/octet-stream",
                               [("Content-Disposition", 'attachment; filename="TelroDex.exe"')])
        if yol == "/giris":
            return self.gonder(200, GIRIS_SAYFASI, "text/html; charset=utf-8")
        kullanici = self.oturum_kullanicisi()
        durum = ("Giriş yapan: <b>%s</b>" % html.escape(kullanici) if kullanici
                 else '<a href="/giris">Giriş yap</a>')
        return self.gonder(200, ANA_SAYFA.format(durum=durum, yol=html.escape(yol)), "text/html; charset=utf-8")

    # --- POST ---

    def do_POST(self):
        yol = self.yol()
        veri = self.govde_oku()
        if yol == "/giris":
            kullanici = str(veri.get("kullanici") or "").strip()
            parola = str(veri.get("parola") or "")
            if not kullanici or not parola:
                return self.gonder(400, {"hata": "Kullanıcı adı ve parola gerekli."})
            jeton = secrets.token_urlsafe(24)
            with kilit:
                oturumlar[jeton] = kullanici
            return self.gonder(200, {"kullanici": kullanici, "ad": ad_yap(kullanici)},
                               basliklar=[("Set-Cookie", "oturum=%s; Path=/; HttpOnly" % jeton)])
        if yol == "/cikis":
            jeton = self.oturum_jetonu()
            with kilit:
                oturumlar.pop(jeton, None)
            return self.gonder(200, {"tamam": True},
                               basliklar=[("Set-Cookie", "oturum=; Path=/; HttpOnly; Max-Age=0")])
        if yol in ("/api/anahtar", "/api/fikir"):
            kullanici = self.oturum_kullanicisi()
            if not kullanici:
                return self.gonder(401, {"hata": "giris-yok"})
            if yol == "/api/fikir":
                onceki = veri.get("onceki") if isinstance(veri.get("onceki"), list) else []
                basliklar = veri.get("basliklar") if isinstance(veri.get("basliklar"), list) else []
                return self.gonder(200, {"fikirler": fikirler_uret(onceki, basliklar)})
            anahtar = "tdx-" + secrets.token_hex(16)
            with kilit:
                anahtarlar[anahtar] = {"kullanici": kullanici, "ad": str(veri.get("ad") or "")}
            return self.gonder(200, {"key": anahtar})
        if yol == "/v1/chat/completions":
            return self.sohbet(veri)
        return self.gonder(404, {"hata": "bulunamadi"})

    def sohbet(self, veri):
        kullanici = self.anahtar_sahibi()
        if not kullanici:
            return self.gonder(401, {"error": {"message": "Geçersiz ya da eksik API anahtarı.",
                                               "type": "invalid_request_error"}})
        iletiler = veri.get("messages") if isinstance(veri.get("messages"), list) else []
        iletiler = [m for m in iletiler if isinstance(m, dict)]
        cevap = ""
        for ileti in reversed(iletiler):
            if ileti.get("role") == "user":
                cevap = icerik_metni(ileti.get("content"))
                break
        # Araçlar (tools) yok sayılır; cevap hep düz metindir.
        girdi = sum(sozcuk_say(icerik_metni(m.get("content"))) for m in iletiler)
        cikti = sozcuk_say(cevap)
        with kilit:
            sayac = kullanimlar.setdefault(kullanici, {"istek": 0, "girdi": 0, "cikti": 0})
            sayac["istek"] += 1
            sayac["girdi"] += girdi
            sayac["cikti"] += cikti
        model = veri.get("model") or MODELLER[0]
        kimlik = "chatcmpl-" + secrets.token_hex(12)
        zaman = int(time.time())
        kullanim = {"prompt_tokens": girdi, "completion_tokens": cikti, "total_tokens": girdi + cikti}
        if not veri.get("stream"):
            return self.gonder(200, {
                "id": kimlik, "object": "chat.completion", "created": zaman, "model": model,
                "choices": [{"index": 0, "message": {"role": "assistant", "content": cevap},
                             "finish_reason": "stop"}],
                "usage": kullanim})
        # Akış: uzunluk bilinmez, bağlantı sonunda kapanır (Connection: close).
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream; charset=utf-8")
        self.send_header("Cache-Control", "no-cache")
        self.send_header("Connection", "close")
        self.end_headers()
        self.close_connection = True

        def parca(secim, ek=None):
            nesne = {"id": kimlik, "object": "chat.completion.chunk", "created": zaman,
                     "model": model, "choices": [secim]}
            nesne.update(ek or {})
            self.wfile.write(("data: " + json.dumps(nesne, ensure_ascii=False) + "\n\n").encode("utf-8"))
            self.wfile.flush()

        # Cevap sözcük sözcük gönderilir (boşluklar korunur).
        parcalar = [p + " " for p in cevap.split(" ")]
        parcalar[-1] = parcalar[-1][:-1]
        for metin in [p for p in parcalar if p] or [""]:
            parca({"index": 0, "delta": {"role": "assistant", "content": metin}, "finish_reason": None})
        parca({"index": 0, "delta": {}, "finish_reason": "stop"}, {"usage": kullanim})
        self.wfile.write(b"data: [DONE]\n\n")
        self.wfile.flush()


def main():
    global ayarlar
    ayristirici = argparse.ArgumentParser(description="Okul sunucusunun deneme yerine geçeni (model çalıştırmaz).")
    ayristirici.add_argument("--port", type=int, default=8765)
    ayristirici.add_argument("--surum", default="1.0.0")
    ayristirici.add_argument("--notlar", action="append", default=[])
    ayristirici.add_argument("--exe", default=None)
    ayarlar = ayristirici.parse_args()
    sunucu = ThreadingHTTPServer(("127.0.0.1", ayarlar.port), Isleyici)
    sunucu.daemon_threads = True
    print("TelroDex deneme sunucusu dinliyor: http://127.0.0.1:%d/" % sunucu.server_address[1], flush=True)
    try:
        sunucu.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        sunucu.server_close()


if __name__ == "__main__":
    main()
