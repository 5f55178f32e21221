#!/usr/bin/env bash
# Starts the local prosody with this folder's configuration, its data in NHIM_PROSODY_DATA (default
# /tmp/nhim-prosody), and creates the accounts for tries: alice, bob and admin, password "secret".
# Waits until the server listens on 5222. Leaves it running in the background; stop.sh ends it.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
export NHIM_PROSODY_DATA=${NHIM_PROSODY_DATA:-/tmp/nhim-prosody}
export NHIM_PROSODY_MODULES=$here
mkdir -p "$NHIM_PROSODY_DATA/mail"
cfg="$here/prosody.cfg.lua"
if [ -f "$NHIM_PROSODY_DATA/prosody.pid" ] && kill -0 "$(cat "$NHIM_PROSODY_DATA/prosody.pid")" 2>/dev/null; then
	exit 0
fi
for user in alice bob admin; do
	prosodyctl --config "$cfg" register "$user" localhost secret >/dev/null
done
prosody --config "$cfg" -F >>"$NHIM_PROSODY_DATA/prosody.out" 2>&1 &
for _ in $(seq 1 50); do
	(exec 3<>/dev/tcp/127.0.0.1/5222) 2>/dev/null && exit 0
	sleep 0.2
done
echo "prosody did not start; see $NHIM_PROSODY_DATA/prosody.out" >&2
exit 1
