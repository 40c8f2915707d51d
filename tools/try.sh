#!/bin/bash
# Runs a command inside the Debian 13 root on the program's display (:99), e.g.
#   tools/try.sh xdotool key ctrl+f        tools/try.sh import -window root /tmp/shot.png
set -euo pipefail
MDR_SHARED=1 exec bash "$(dirname "$0")/root.sh" "$@"
