# Stand-in for the 拼上拼搬家 runtime (the shop mover's Python scripts). The client runs these scripts as it
# runs the real ones; they work over the small local catalogue in catalogue.json instead of the shops, print
# the lines and JSON the client parses, and write the files it reads under data/.
import json
import os
import struct
import sys
import time
import zlib
import hashlib

ROOT = os.path.dirname(os.path.abspath(__file__))
DATA = os.path.join(ROOT, "data")
PROFILES = os.path.join(DATA, "profiles")
SOURCE_PROFILE = os.environ.get("PDD_SOURCE_PROFILE", "source")
LOGIN_COOKIES = ("PASS_ID", "_rp_sid")


def log(message, level="INFO"):
    print(f"[{level}] {message}", flush=True)


def load(path, default):
    try:
        with open(path, encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return default


def save(path, value):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w", encoding="utf-8") as f:
        json.dump(value, f, ensure_ascii=False, indent=1)


def catalogue():
    return load(os.path.join(ROOT, "catalogue.json"), {"goods": []})


def goods(gid):
    return next((g for g in catalogue()["goods"] if g["gid"] == gid), None)


def auth_file(profile):
    return os.path.join(PROFILES, profile, ".pdd_auth_state.json")


def logged_in(profile):
    now = time.time()
    cookies = load(auth_file(profile), {}).get("cookies", [])
    return any(c.get("name") in LOGIN_COOKIES and (c.get("expires", 0) <= 0 or c.get("expires", 0) > now) for c in cookies)


def need_login(kind, text):
    print(f"[!NEED_LOGIN:{kind}] {text}", flush=True)
    sys.exit(3)


def scan_login(profile, days, label):
    """Shows a QR code (data/qr.png); the stand-in takes it as scanned a moment later and writes the login."""
    write_qr(f"{label}:{profile}:{time.time()}")
    log(f"请用{label}的商家版 App 扫码（二维码已显示）")
    time.sleep(1)
    expires = int(time.time()) + days * 86400
    token = hashlib.sha256(f"{profile}{expires}".encode()).hexdigest()[:24]
    save(auth_file(profile), {"cookies": [{"name": n, "value": token, "expires": expires} for n in LOGIN_COOKIES]})


def write_qr(text):
    """A 29x29-module pattern derived from the text, 8 pixels a module, as a grayscale PNG."""
    bits = "".join(f"{b:08b}" for b in hashlib.sha256(text.encode()).digest() * 4)
    size, scale = 29, 8
    rows = b""
    for y in range(size):
        row = bytes(0 if bits[(y * size + x) % len(bits)] == "1" else 255 for x in range(size) for _ in range(scale))
        rows += (b"\x00" + row) * scale
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xFFFFFFFF)
    png = b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", size * scale, size * scale, 8, 0, 0, 0, 0))
    png += chunk(b"IDAT", zlib.compress(rows, 0)) + chunk(b"IEND", b"")
    os.makedirs(DATA, exist_ok=True)
    with open(os.path.join(DATA, "qr.png"), "wb") as f:
        f.write(png)


def scrape(gid):
    """Writes data/source_products/<gid>.json; False when the item can't be read."""
    item = goods(gid)
    if item is None:
        log(f"[{gid}] 商品不存在或已下架", "ERROR")
        return False
    if item.get("scrape_fail"):
        log(f"[{gid}] 商品详情读取失败：{item['scrape_fail']}", "ERROR")
        return False
    save(os.path.join(DATA, "source_products", gid + ".json"), {
        "goods_id": gid, "title": item["title"], "price": item["price"], "category": item["category"],
        "carousel": item["images"], "source_store": catalogue()["source_store"]})
    log(f"[{gid}] 采集完成：{item['title']}（{len(item['images'])} 张图）")
    return True
