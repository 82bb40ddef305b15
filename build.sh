#!/usr/bin/env bash
# Builds the solution and runs every test project under Mono with xunit's console runner.
# Last line: "N passed, N failed" summed over the test projects; exits non-zero on any failure.
set -u
cd "$(dirname "$0")"
dotnet build Solution.sln -c Release -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
packages=${NUGET_PACKAGES:-$HOME/.nuget/packages}
runner=$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
passed=0; failed=0
for dll in tests/*.Tests/bin/Release/net48/*.Tests.dll; do
  out=$(mono "$runner" "$dll" -noshadow -parallel none 2>&1); code=$?
  echo "$out"
  summary=$(echo "$out" | grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+" | tail -1)
  if [ -z "$summary" ]; then failed=$((failed + 1)); continue; fi
  total=$(echo "$summary" | sed -E 's/.*Total: ([0-9]+).*/\1/')
  errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
  fails=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
  skipped=$(echo "$summary" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
  passed=$((passed + total - fails - skipped))
  failed=$((failed + fails + errors))
  [ $code -ne 0 ] && [ $((fails + errors)) -eq 0 ] && failed=$((failed + 1))
done
echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
