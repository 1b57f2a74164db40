# Stand-in runtime script: freight_templates.py <profile> <pages> lists the target shop's freight templates;
# the last line is the JSON array of names.
import json
import sys
from common import *

if not logged_in(sys.argv[1]):
    need_login("target", "铺货店未登录，请先扫码登录铺货店")
names = catalogue()["freight_templates"]
log(f"读取运费模板 {len(names)} 个")
print(json.dumps(names, ensure_ascii=False), flush=True)
