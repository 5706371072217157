#!/usr/bin/env bash
# Builds EvsaVan, its tests and the stand-ins, then runs the tests under Mono with Xvfb. The tests
# start the Elbevan Server's stand-in themselves (stubs/ElbevanServer/start.sh).
set -e
cd "$(dirname "$0")"
for project in src/EvsaVan.csproj stubs/RustDesk/RustDesk.csproj stubs/ElbevanServer/ElbevanServer.csproj tests/EvsaVan.Tests/EvsaVan.Tests.csproj; do
  dotnet build -nologo -v q "$project"
done
if [ -z "$DISPLAY" ]; then
  Xvfb :97 -screen 0 1024x768x24 >/dev/null 2>&1 &
  trap 'kill $!' EXIT
  export DISPLAY=:97
fi
mono "$(find ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48 -name xunit.console.exe)" \
  tests/EvsaVan.Tests/bin/Debug/net48/EvsaVan.Tests.dll -noshadow -parallel none
