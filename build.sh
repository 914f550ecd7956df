#!/bin/sh
# Builds both programs, the stand-ins and the tests into bin/; "./build.sh test" runs the tests too.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj
gcc -shared -fPIC -o bin/libchakra.so stubs/chakra/chakra.c -lduktape
# Mono names a process after its runtime's file: this copy of it, bin/ObtaFen, starts bin/ObtaFen.exe
# as a process named ObtaFen, as on Windows, so that a new splash finds and closes the running ones.
cp "$(readlink -f "$(command -v mono)")" bin/ObtaFen
if [ "$1" = test ]; then
    xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" bin/Tests.dll -noshadow
fi
