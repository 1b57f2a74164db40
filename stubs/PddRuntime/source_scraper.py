# Stand-in runtime script: source_scraper.py <n> collects the first n goods of the source shop (0 = all).
import sys
from common import *

if not logged_in(SOURCE_PROFILE):
    need_login("source", "采集店未登录，请先扫码登录采集店")
limit = int(sys.argv[1])
items = catalogue()["goods"]
done = sum(scrape(g["gid"]) for g in (items[:limit] if limit > 0 else items))
log(f"整店采集结束：成功 {done} 件")
sys.exit(0 if done > 0 else 1)
