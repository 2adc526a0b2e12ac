#!/usr/bin/env bash
# Builds every project and runs all tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build GTNExpertService.slnx -nologo -v q
repo="$PWD"
work="$(mktemp -d)"
export MONO_IOMAP=all LANG=ru_RU.UTF-8
export XDG_DATA_HOME="$work/home"
export MONO_EVENTLOG_TYPE="local:$work/eventlog"
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 1433 "$work/sqldata" > "$work/sqlserver.log" 2>&1 &
sqlserver=$!
export GOLDENRECORD_DIR="$work/goldenrecord"
dotnet stubs/GoldenRecord/bin/Debug/net10.0/GoldenRecord.dll 8399 "$GOLDENRECORD_DIR" > "$work/goldenrecord.log" 2>&1 &
goldenrecord=$!
mono stubs/SmevService/bin/Debug/net48/SmevService.exe > "$work/smevservice.log" 2>&1 &
smevservice=$!
trap 'kill $sqlserver $goldenrecord $smevservice 2>/dev/null' EXIT
for i in $(seq 50); do grep -q "stand-in on" "$work/sqlserver.log" && grep -q "stand-in on" "$work/goldenrecord.log" && grep -q "stand-in on" "$work/smevservice.log" && break; sleep 0.2; done
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
set +e
(cd "$work" && mono "$runner" "$repo/tests/GTNExpertService.Tests/bin/Debug/net48/GTNExpertService.Tests.dll" -parallel none -noshadow) | tee "$work/xunit.log"
code=${PIPESTATUS[0]}
set -e
python3 - "$work/xunit.log" <<'PY'
import re, sys
m = re.findall(r"Total: (\d+), Errors: (\d+), Failed: (\d+), Skipped: (\d+)", open(sys.argv[1]).read())
total, errors, failed, skipped = (sum(int(x[i]) for x in m) for i in range(4))
print(f"{total - failed - skipped} passed, {failed + errors} failed, {skipped} skipped")
PY
exit $code
