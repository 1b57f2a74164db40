# Stand-in runtime script: verify_login.py <profile> prints whether that profile's login still holds.
import json
import sys
from common import *

print("INFO " + json.dumps({"logged_in": logged_in(sys.argv[1])}), flush=True)
