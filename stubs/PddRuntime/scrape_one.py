# Stand-in runtime script: scrape_one.py <gid> collects one goods item of the source shop.
import sys
from common import *

if not logged_in(SOURCE_PROFILE):
    need_login("source", "采集店未登录，请先扫码登录采集店")
sys.exit(0 if scrape(sys.argv[1]) else 1)
