# Stand-in runtime script: migrate_full.py <n> moves up to n collected goods that are neither moved nor unpaid
# (refunded and not charged again; collect_state.json)
# to the target shop, listed (PDD_PUBLISH_MODE=on) or as drafts, with the freight template PDD_FREIGHT; the run's
# results go to data/migrate_log.json.
import os
import sys
from common import *

if not (logged_in("1001") and os.path.exists(os.path.join(PROFILES, "1001", "LOGGED_IN.flag"))):
    need_login("target", "铺货店未登录，请先扫码登录铺货店")
limit = int(sys.argv[1])
state = load(os.path.join(DATA, "collect_state.json"), {})
pending = [gid for gid, s in state.items() if s.get("collected") and not s.get("migrated") and not s.get("unpaid")]
pending = pending[:limit] if limit > 0 else pending
publish = os.environ.get("PDD_PUBLISH_MODE", "on") != "draft"
freight = os.environ.get("PDD_FREIGHT", "") or "新疆西藏不配送默认模板"
results = []
for gid in pending:
    product = load(os.path.join(DATA, "source_products", gid + ".json"), None)
    item = goods(gid) or {}
    title = product["title"] if product else item.get("title", gid)
    print(f"[{gid}] {title} | 类目 {item.get('category', '未知')}", flush=True)
    if product is None:
        print("x 异常（步骤=读取采集数据）", flush=True)
        results.append({"goods_id": gid, "saved": False, "published": False, "fallback_draft": False, "toast": "", "why": "没有采集数据"})
        continue
    print(f"  图: 主图 {len(product['carousel'])} 张", flush=True)
    print(f"类目: {product['category']}", flush=True)
    print("主图: OK", flush=True)
    if item.get("migrate_fail"):
        print("保存: False", flush=True)
        results.append({"goods_id": gid, "saved": False, "published": False, "fallback_draft": False, "toast": item["migrate_fail"], "why": ""})
        continue
    print("保存: True", flush=True)
    if publish:
        print(f"上架: 成功（运费模板：{freight}）", flush=True)
    results.append({"goods_id": gid, "saved": True, "published": publish, "fallback_draft": False, "toast": "", "why": ""})
save(os.path.join(DATA, "migrate_log.json"), results)
saved = sum(1 for r in results if r["saved"])
log(f"搬运结束：成功 {saved}/{len(results)}")
sys.exit(0 if saved == len(results) else 1)
