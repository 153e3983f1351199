#!/usr/bin/env bash
# Starts the stand-in server (stubs/StandInServer, default http://127.0.0.1:5080) and the program
# pointed at it. The program's data (settings, favourites, history, block list) lives in a scratch
# folder outside the repo that is kept between runs, so a user's own data stays untouched. The
# stand-in stops when the program closes.
set -euo pipefail
cd "$(dirname "$0")/.."
URL="${STANDIN_URL:-http://127.0.0.1:5080}"
export XDG_DATA_HOME="${FORUMGUANGCHANG_DATA_HOME:-$HOME/.local/state/forumguangchang-standin}"

dotnet build stubs/StandInServer -nologo -v q
dotnet build src -nologo -v q
dotnet stubs/StandInServer/bin/Debug/net10.0/StandInServer.dll --urls "$URL" &
SERVER=$!
trap 'kill $SERVER 2>/dev/null || true' EXIT

# Waits for the stand-in, then points settings.json at it where those settings are missing.
python3 - "$URL/" "$XDG_DATA_HOME/ForumGuangChang/settings.json" <<'PY'
import json, os, sys, time, urllib.request
url, path = sys.argv[1], sys.argv[2]
for _ in range(100):
    try:
        urllib.request.urlopen(url + "download/windows-update.json", timeout=1)
        break
    except OSError:
        time.sleep(0.2)
os.makedirs(os.path.dirname(path), exist_ok=True)
settings = json.load(open(path, encoding="utf-8-sig")) if os.path.exists(path) else {}
settings.setdefault("ZhengduBaseUrl", url)
settings.setdefault("AppServerUrl", url)
json.dump(settings, open(path, "w", encoding="utf-8"), ensure_ascii=False, indent=2)
PY

dotnet run --project src --no-build
