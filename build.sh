#!/usr/bin/env bash
# Builds the parts that are in the build; `./build.sh test` also runs every test.
#   net10.0 tests: dotnet test.  net48 tests: xunit's console runner under Mono (and Xvfb).
set -euo pipefail
cd "$(dirname "$0")"

# Parts in the build. A part that is not listed here is not built yet (README, "Parts").
PARTS=(
  024_Abstractions/Prisanix.Remote.Abstractions.csproj
  023_PrisanixNetwork/Prisanix.Network.csproj
  030_SettingUpdater/SettingUpdater.csproj
  025_PrisanixRemoteGrpc/Prisanix.Remote.Grpc.csproj
  026_PrisanixRemoteGrpc/Prisanix.Remote.Grpc.Server.csproj
  005_CellReport/CellReport.csproj
  stubs/NiL.JS/NiL.JS.csproj
  stubs/NetSerializer/NetSerializer.csproj
  stubs/ExcelDataReader.DataSet/ExcelDataReader.DataSet.csproj
  stubs/ModuleCatalog/ModuleCatalog.csproj
  stubs/WebApiService/WebApiService.csproj
  stubs/S3Storage/S3Storage.csproj
  012_Prisanix/Prisanix.csproj
  008_CommonBase/CommonBase.csproj
  006_CellReport/CellReport.WinForms.csproj
  020_CellReportAvalonia/CellReport.Avalonia.csproj
  007_CellReport/CellReport.Wpf.csproj
  001_Atol/Atol.csproj
  002_Atol10/Atol10.csproj
  003_BTA60/BTA60.csproj
  004_CASScale/CASScale.csproj
  010_EscPosCompatiblePrinter/EscPosCompatiblePrinter.csproj
  011_SberbankPinPad/SberbankPinPad.csproj
  018_KKMServer/KKMServer.csproj
  019_MercuryInecrman/MercuryInecrman.csproj
  031_Pirit/Pirit.csproj
  032_Shtrih/Shtrih.csproj
  033_TestPinPad/TestPinPad.csproj
  034_UnitServer/UnitServer.csproj
  035_WebCheck/WebCheck.csproj
  015_PrisanixServer/Prisanix.Server.csproj
  009_CommonServices/CommonServices.csproj
  029_PrisanixUIWinFormsControls/Prisanix.UI.WinForms.Controls.csproj
  027_PrisanixUIAbstractions/Prisanix.UI.Abstractions.csproj
  017_PrisanixUIWinForms/Prisanix.UI.WinForms.csproj
  016_PrisanixStart/Prisanix.Start.csproj
  013_Prisanix/Prisanix.Client.csproj
  014_PrisanixHost/Prisanix.Host.csproj
  022_PrisanixHostService/Prisanix.Host.Service.csproj
  028_PrisanixUIAvalonia/Prisanix.UI.Avalonia.csproj
  021_PrisanixClientStartAvalonia/Prisanix.Client.Start.Avalonia.csproj
)
# Test projects: net10.0 ones run with dotnet test, those that also target net48 run under Mono too.
TESTS=(
  tests/SettingUpdater.Tests
  tests/Network.Tests
  tests/CellReport.Tests
  tests/Prisanix.Core.Tests
  tests/CellReport.WinForms.Tests
  tests/CellReport.Avalonia.Tests
  tests/Drivers.Tests
  tests/Prisanix.Server.Tests
  tests/Prisanix.Client.Tests
  tests/Prisanix.Host.Tests
  tests/CommonServices.Tests
  tests/Prisanix.Host.Http.Tests
  tests/Prisanix.Avalonia.Tests
  tests/Prisanix.Desktop.Tests
)

CONFIG=${CONFIG:-Debug}
# One build of the parts (and, for `test`, of the test projects) through a generated solution.
mkdir -p obj
{ echo '<Solution>'
  for p in "${PARTS[@]}"; do echo "  <Project Path=\"../$p\" />"; done
  if [ "${1:-}" = test ]; then for t in "${TESTS[@]}"; do echo "  <Project Path=\"../$t/$(basename "$t").csproj\" />"; done; fi
  echo '</Solution>'; } > obj/build.slnx
dotnet build obj/build.slnx -c "$CONFIG" -v q -nologo
[ "${1:-}" = test ] || exit 0

XUNIT_CONSOLE=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48 2>/dev/null || true)
passed=0; failed=0; log=$(mktemp)
for t in "${TESTS[@]}"; do
  name=$(basename "$t")
  if [ -d "$t/bin/$CONFIG/net10.0" ]; then
    timeout -k 10 900 dotnet test "$t" -c "$CONFIG" -f net10.0 --no-build -nologo 2>&1 | tee "$log" || true
    p=$(grep -oP 'Passed:\s+\K\d+' "$log" | tail -1); f=$(grep -oP 'Failed:\s+\K\d+' "$log" | tail -1)
    grep -q -E 'Passed!|Failed!' "$log" || f=$((${f:-0}+1))
    passed=$((passed+${p:-0})); failed=$((failed+${f:-0}))
  fi
  if [ -f "$t/bin/$CONFIG/net48/$name.dll" ]; then
    # A runner that hangs after its summary (threads the program left running) is ended; its summary still counts.
    (cd "$t/bin/$CONFIG/net48" && exec setsid env DESKTOP_SESSION=KDE MONO_IOMAP=all timeout --foreground -k 10 1500 xvfb-run -a mono "$XUNIT_CONSOLE/xunit.console.exe" "$name.dll" -noshadow -verbose < /dev/null) > "$log" 2>&1 &
    runner=$!
    # Mono's unload of the tests' AppDomain can hang after the last test: then the summary never comes.
    waited=0
    while kill -0 "$runner" 2>/dev/null && ! grep -qE 'Total: [0-9]+' "$log" && [ "$waited" -lt 60 ]; do
      sleep 2; grep -q "Finished: *$name\$" "$log" && waited=$((waited+2)); done
    for i in $(seq 10); do kill -0 "$runner" 2>/dev/null && sleep 1; done
    kill -- -"$runner" 2>/dev/null || true
    wait "$runner" 2>/dev/null || true
    cat "$log"
    line=$(grep -E 'Total: [0-9]+' "$log" | tail -1 || true)
    if [ -z "$line" ] && grep -q "Finished: *$name\$" "$log"; then
      # No summary: each test's own lines (-verbose) count.
      echo "$name: no summary after its last test; counted from the per-test lines"
      fin=$(grep -c '\[FINISHED\]' "$log" || true); f=$(grep -c '\[FAIL\]' "$log" || true)
      passed=$((passed+fin-f)); failed=$((failed+f))
    elif [ -z "$line" ]; then failed=$((failed+1)); else
      tot=$(echo "$line" | grep -oP 'Total: \K\d+'); e=$(echo "$line" | grep -oP 'Errors: \K\d+')
      f=$(echo "$line" | grep -oP 'Failed: \K\d+'); s=$(echo "$line" | grep -oP 'Skipped: \K\d+')
      passed=$((passed+tot-f-s)); failed=$((failed+f+e))
    fi
  fi
done
rm -f "$log"
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
