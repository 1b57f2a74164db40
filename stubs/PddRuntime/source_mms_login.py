# Stand-in runtime script: logs a source shop in, into the profile the client names (PDD_SOURCE_PROFILE).
import os
from common import *

log("正在打开采集店扫码登录…")
scan_login(SOURCE_PROFILE, 7, "采集店")
save(os.path.join(DATA, "source_export", "store_info.json"), {"store": catalogue()["source_store"]})
log("采集店登录成功")
