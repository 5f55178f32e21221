#!/usr/bin/env bash
# Ends the prosody that start.sh started.
pidfile=${NHIM_PROSODY_DATA:-/tmp/nhim-prosody}/prosody.pid
[ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null
rm -f "$pidfile"
exit 0
