#!/usr/bin/env bash
# The project's commands: `./graph3d.sh test` installs what this machine lacks, builds everything
# and runs all tests; `./graph3d.sh start` builds and starts the app through its MainActivity.
set -euo pipefail
cd "$(dirname "$0")"

packages="xvfb xauth libsdl2-2.0-0 libgl1 libgl1-mesa-dri libopenal1 libfreeimage-dev libfreetype-dev fonts-dejavu-core fonts-oflb-asana-math aapt android-framework-res"
missing=""
for p in $packages; do
	dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
	if [ "$(id -u)" = 0 ]; then
		apt-get update -qq
		DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing
	else
		echo "missing Debian packages:$missing (install them as root)" >&2
		exit 1
	fi
fi
[ -f .config/dotnet-tools.json ] && dotnet tool restore >&2

# Under no display, the MonoGame window (tests and app alike) runs inside xvfb-run.
headless() {
	if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a -s "-screen 0 1280x1024x24" "$@"; fi
}

case "${1:-}" in
test)
	dotnet build Graph3D.sln
	headless dotnet test Graph3D.sln --no-build
	;;
start)
	# The host (stubs/AndroidHost) plays the Android system; it reads its commands on standard input.
	dotnet build -v q -nologo stubs/AndroidHost >&2
	headless dotnet stubs/AndroidHost/bin/Debug/net10.0/AndroidHost.dll
	;;
*)
	echo "usage: $0 test|start" >&2
	exit 2
	;;
esac
