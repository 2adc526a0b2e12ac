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
mono stubs/PguService/bin/Debug/net48/PguService.exe > "$work/pguservice.log" 2>&1 &
pguservice=$!
export SMEV29_DIR="$work/smev29"
dotnet stubs/Smev29/bin/Debug/net10.0/Smev29.dll 8429 "$SMEV29_DIR" > "$work/smev29.log" 2>&1 &
smev29=$!
export SMTP_DIR="$work/smtp" SLOTS_DIR="$work/slots"
OPENSSL_CONF="$repo/stubs/Smtp/openssl.cnf" dotnet stubs/Smtp/bin/Debug/net10.0/Smtp.dll 2525 "$SMTP_DIR" > "$work/smtp.log" 2>&1 &
smtp=$!
dotnet stubs/Slots/bin/Debug/net10.0/Slots.dll 8395 "$SLOTS_DIR" > "$work/slots.log" 2>&1 &
slots=$!
trap 'kill $sqlserver $goldenrecord $smevservice $pguservice $smev29 $smtp $slots 2>/dev/null' EXIT
for i in $(seq 50); do grep -q "stand-in on" "$work/sqlserver.log" && grep -q "stand-in on" "$work/goldenrecord.log" && grep -q "stand-in on" "$work/smevservice.log" && grep -q "stand-in on" "$work/pguservice.log" && grep -q "stand-in on" "$work/smev29.log" && grep -q "stand-in on" "$work/smtp.log" && grep -q "stand-in on" "$work/slots.log" && break; sleep 0.2; done
# Mono trusts the SMTP stand-in's certificate, made at its start, in a store of this run only.
export XDG_CONFIG_HOME="$work/config"
cert-sync --quiet --user "$SMTP_DIR/cert.pem"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
set +e
(cd "$work" && mono "$runner" "$repo/tests/GTNExpertService.Tests/bin/Debug/net48/GTNExpertService.Tests.dll" -parallel none -noshadow "$@") | tee "$work/xunit.log"
code=${PIPESTATUS[0]}
set -e
python3 - "$work/xunit.log" <<'PY'
import re, sys
m = re.findall(r"Total: (\d+), Errors: (\d+), Failed: (\d+), Skipped: (\d+)", open(sys.argv[1]).read())
total, errors, failed, skipped = (sum(int(x[i]) for x in m) for i in range(4))
print(f"{total - failed - skipped} passed, {failed + errors} failed, {skipped} skipped")
PY
exit $code
