#!/usr/bin/env bash
# Builds every project and runs all tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build GTNExpertService.slnx -nologo -v q
export MONO_IOMAP=all
export XDG_DATA_HOME="$(mktemp -d)"
export MONO_EVENTLOG_TYPE="local:$(mktemp -d)"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
set +e
mono "$runner" tests/GTNExpertService.Tests/bin/Debug/net48/GTNExpertService.Tests.dll -parallel none | tee "$XDG_DATA_HOME/xunit.log"
code=${PIPESTATUS[0]}
set -e
python3 - "$XDG_DATA_HOME/xunit.log" <<'PY'
import re, sys
m = re.findall(r"Total: (\d+), Errors: (\d+), Failed: (\d+), Skipped: (\d+)", open(sys.argv[1]).read())
total, errors, failed, skipped = (sum(int(x[i]) for x in m) for i in range(4))
print(f"{total - failed - skipped} passed, {failed + errors} failed, {skipped} skipped")
PY
exit $code
