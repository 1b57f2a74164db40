# Stand-in runtime script: source_list_json.py <pages> <skip> lists the source shop's goods, five a page,
# skipping <skip> pages; the last line is the JSON array the client reads.
import json
import os
import sys
from common import *

PAGE = 5
if not logged_in(SOURCE_PROFILE):
    need_login("source", "采集店未登录，请先扫码登录采集店")
pages, skip = int(sys.argv[1]), int(sys.argv[2])
items = catalogue()["goods"]
moved = {e["goods_id"] for e in load(os.path.join(DATA, "migrate_log.json"), []) if e.get("saved")}
listed = []
for page in range(skip, skip + pages):
    chunk = items[page * PAGE:(page + 1) * PAGE]
    log(f"读取第 {page + 1} 页：{len(chunk)} 件")
    listed += chunk
    if (page + 1) * PAGE >= len(items):
        log("已到最后一页")
        break
print(json.dumps([{"gid": g["gid"], "title": g["title"], "copied": "已搬" if g["gid"] in moved else "",
                   "created": g["created"], "mainImage": g["images"][0]} for g in listed], ensure_ascii=False), flush=True)
