#!/bin/bash
# Builds the program and the tests on this machine, then runs every test inside the Debian 13 root
# under Xvfb (tools/root.sh), where GTK 4, libadwaita, WebKitGTK 6.0 and GtkSourceView 5 are.
# Extra arguments go to `dotnet test`, e.g. --filter TrialTests.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/MarkdownReader.Tests.csproj -nologo -v q -c Debug
bash tools/root.sh dotnet test "$PWD/tests/bin/Debug/net10.0/MarkdownReader.Tests.dll" "$@"
