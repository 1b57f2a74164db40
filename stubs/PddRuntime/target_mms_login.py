# Stand-in runtime script: logs the target (listing) shop in, as profile 1001.
import os
from common import *

log("正在打开铺货店扫码登录…")
scan_login("1001", 3, "铺货店")
open(os.path.join(PROFILES, "1001", "LOGGED_IN.flag"), "w").close()
cat = catalogue()
save(os.path.join(DATA, "target_store_info.json"), {"store": cat["target_store"], "account": cat["target_account"]})
log("铺货店登录成功")
