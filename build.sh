#!/bin/bash
# Builds the shell, its stand-ins and the tests, then runs the tests under Mono.
# Ends with a line "N passed, N failed"; exits non-zero when the build or a test fails.
set -eo pipefail
cd "$(dirname "$0")"

dotnet build tests/Telririx.Tests/Telririx.Tests.csproj -nologo -v q -clp:ErrorsOnly

# The stand-in programs (stubs/<Name>/*.csproj other than Vendor) go next to the shell and the tests.
for project in $(ls stubs/*/*.csproj | grep -v /Vendor/); do
    dotnet build "$project" -nologo -v q -clp:ErrorsOnly
    for output in bin/Debug/net48 tests/Telririx.Tests/bin/Debug/net48; do
        cp "$(dirname "$project")"/bin/Debug/net48/*.exe "$output"/
    done
done

# The native stand-ins (stubs/<Name>/<Name>.c) go next to the shell and the tests as lib<Name>.so.
for source in stubs/*/*.c; do
    name=$(basename "$source" .c)
    for output in bin/Debug/net48 tests/Telririx.Tests/bin/Debug/net48; do
        gcc -shared -fPIC -O2 -o "$output/lib$name.so" "$source" -lpthread
    done
done

# The Paylink driver program's stand-in goes where the Paylink cabinet looks for it.
for output in bin/Debug/net48 tests/Telririx.Tests/bin/Debug/net48; do
    cp -r stubs/paylink "$output/"
done

# The data file of gpt-mapi.exe's stand-in goes beside it.
for output in bin/Debug/net48 tests/Telririx.Tests/bin/Debug/net48; do
    cp stubs/GptMapi/gpt-mapi.xml "$output/"
done

packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
log=$(mktemp)
pattern="Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+"
# Two screens, so that the shell has a secondary (top) screen.
xvfb-run -a -s "-screen 0 1280x1024x24 -screen 1 800x600x24 +xinerama" mono "$runner" tests/Telririx.Tests/bin/Debug/net48/Telririx.Tests.dll -noappdomain > "$log" 2>&1 &
xvfb=$!
tail -n +1 -f --pid=$xvfb "$log" &
# Mono now and then crashes in libgdiplus at the runner's exit, after its summary, or hangs in its
# crash reporter (README): a runner that has not ended a minute after its summary is stopped.
while kill -0 $xvfb 2>/dev/null && ! grep -qE "$pattern" "$log"; do sleep 1; done
for second in $(seq 60); do kill -0 $xvfb 2>/dev/null && sleep 1; done
hung=0
if kill -0 $xvfb 2>/dev/null; then hung=1; pkill -KILL -x -P $xvfb mono || true; fi
status=0
wait $xvfb || status=$?
wait

summary=$(grep -E "$pattern" "$log" | tail -1)
rm -f "$log"
if [ -n "$summary" ] && [ "$status" -gt 128 ]; then
    if [ "$hung" -eq 1 ]; then
        echo "The test runner did not end a minute after its summary and was stopped; the summary is the result"
    else
        echo "The test runner crashed after its summary (SIG$(kill -l $((status - 128)))); the summary is the result"
    fi
    status=0
fi
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<< "$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<< "$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<< "$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<< "$summary")
if [ -z "$summary" ]; then echo "0 passed, 1 failed"; exit 1; fi
echo "$((total - failed - skipped - errors)) passed, $((failed + errors)) failed"
[ "$status" -eq 0 ] && [ "$((failed + errors))" -eq 0 ]
