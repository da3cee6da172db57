#!/bin/sh
# Builds everything and runs the tests under Mono and Xvfb; ends with a line "N passed, N failed".
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v:q
out=tests/bin/Debug/net48
log=$(mktemp)
# Mono keeps its registry and its file dialogs' settings under HOME: the tests get one of their own.
home=$(mktemp -d)
set +e
(cd "$out" && HOME="$home" ODBCSYSINI="$PWD" MONO_WINFORMS_XIM_STYLE=disabled xvfb-run -a mono runner/xunit.console.exe Tests.dll -noshadow) 2>&1 | tee "$log"
rc=$?
set -e
rm -rf "$home"
summary=$(grep -E "Total: [0-9]+" "$log" | tail -1)
rm -f "$log"
total=$(echo "$summary" | sed -E 's/.*Total: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
skipped=$(echo "$summary" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
if [ -z "$summary" ]; then total=0; failed=1; errors=0; skipped=0; fi
echo "$((total - failed - errors - skipped)) passed, $((failed + errors)) failed"
[ "$rc" -eq 0 ] && [ "$((failed + errors))" -eq 0 ]
