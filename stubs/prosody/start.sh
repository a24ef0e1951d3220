#!/bin/bash
# Starts Debian's prosody with the configuration beside this file, in the background on
# 127.0.0.1, and makes the accounts named on the command line ("user:password", on localhost)
# with prosodyctl. MCHAT_PROSODY_DATA (data folder, default /tmp/mchat-prosody) and
# MCHAT_PROSODY_PORT (default 5222) choose where. Stop it with: kill $(cat <data>/prosody.pid)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
export MCHAT_PROSODY_DATA="${MCHAT_PROSODY_DATA:-/tmp/mchat-prosody}"
export MCHAT_PROSODY_PORT="${MCHAT_PROSODY_PORT:-5222}"
mkdir -p "$MCHAT_PROSODY_DATA"
cfg="$here/prosody.cfg.lua"
for account in "$@"; do
	prosodyctl --config "$cfg" register "${account%%:*}" localhost "${account#*:}"
done
prosody --config "$cfg" -D
for i in $(seq 1 50); do
	if (exec 3<>/dev/tcp/127.0.0.1/"$MCHAT_PROSODY_PORT") 2>/dev/null; then
		exit 0
	fi
	sleep 0.2
done
echo "prosody did not start; see $MCHAT_PROSODY_DATA/prosody.log" >&2
exit 1
