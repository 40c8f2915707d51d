#!/bin/bash
# Starts the program on the files named, as a user would, inside the Debian 13 root on the shared
# X display :99 (see README: send keys with tools/try.sh xdotool …, screenshot with
# tools/try.sh import -window root shot.png). Runs until the program quits.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src/MarkdownReader.csproj -nologo -v q
files=()
for f in "$@"; do files+=("$(realpath "$f")"); done
MDR_SHARED=1 exec bash tools/root.sh dotnet "$PWD/src/bin/Debug/net10.0/MarkdownReader.dll" "${files[@]}"
