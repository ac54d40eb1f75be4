#!/bin/bash
# Builds DeviceFinder2 and starts it against the stand-ins (start them first: stubs/start-stubs.sh),
# under Xvfb when there is no DISPLAY. The program keeps its settings in stubs/.run/config, not in
# your own folder, and the config template beside the built program is pointed at the stand-ins:
# discovery targets = the stand-in devices' addresses, FTP host 127.0.0.1, update address
# http://127.0.0.1:8765/latest.json.   --fresh: forget stubs/.run/config first (a first run).
set -euo pipefail
HERE=$(cd "$(dirname "$0")" && pwd)
RUN="$HERE/.run"
[ "${1:-}" = --fresh ] && rm -rf "$RUN/config"
dotnet build "$HERE/../src" -nologo -v q -o "$RUN/app"
mkdir -p "$RUN/config/DeviceFinder2"
/usr/bin/python3 - "$HERE/devices.json" "$RUN/app/Resources/config.default.json" "$RUN/config/DeviceFinder2/config.json" <<'PYEOF'
import json, os, sys
targets = [d["ip"] for d in json.load(open(sys.argv[1]))]
for path in sys.argv[2:]:
    if not os.path.exists(path):
        continue
    c = json.load(open(path))
    c.update(DiscoveryTargets=targets, FtpHost="127.0.0.1", UpdateUrl="http://127.0.0.1:8765/latest.json")
    json.dump(c, open(path, "w"), indent=2)
PYEOF
export XDG_CONFIG_HOME="$RUN/config"
if [ -n "${DISPLAY:-}" ]; then
  exec dotnet "$RUN/app/DeviceFinder2.dll"
fi
exec xvfb-run -a -s "-screen 0 1600x1000x24" dotnet "$RUN/app/DeviceFinder2.dll"
