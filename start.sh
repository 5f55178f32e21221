#!/usr/bin/env bash
# Builds and starts calvavan IM under Mono with what it needs on this machine: the local prosody
# (stubs/prosody), the stand-in for the program's web server (stubs/web, reached as the http proxy), and
# Xvfb with matchbox-window-manager when there is no display. Arguments go to nhim.exe (one argument:
# another settings file name).
set -eu
cd "$(dirname "$0")"
dotnet build src/nhim.csproj -v q -nologo >/dev/null
stubs/prosody/start.sh
web_port=${NHIM_WEB_PORT:-8080}
if ! (exec 3<>/dev/tcp/127.0.0.1/$web_port) 2>/dev/null; then
	python3 stubs/web/server.py "$web_port" --data "${NHIM_WEB_DATA:-/tmp/nhim-web}" ${NHIM_WEB_ARGS:-} 2>>/tmp/nhim-web.log &
fi
if [ -z "${DISPLAY:-}" ]; then
	# A Pocket PC's screen, with a window manager that shows each window full-screen as the device does.
	Xvfb :98 -screen 0 240x320x24 >/dev/null 2>&1 &
	export DISPLAY=:98
	sleep 1
	matchbox-window-manager -use_titlebar no >/dev/null 2>&1 &
fi
export MONO_IOMAP=all http_proxy=http://127.0.0.1:$web_port
exec mono src/bin/Debug/net48/nhim.exe "$@"
