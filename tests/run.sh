#!/bin/bash
# Runs the built exe under Mono as the installer does and checks the argument mistakes
# that Main rejects with exit code 2.
cd "$(dirname "$0")/.."
exe=src/bin/Release/net48/UpdateShutdown.exe
# Mono exits with 2 as well when it cannot open the exe, so a missing build must not pass.
if [ ! -f "$exe" ]; then
    echo "$exe is missing: build it first"
    echo "0 passed, 1 failed"
    exit 1
fi
passed=0
failed=0

check() {
    local name=$1 want=$2
    shift 2
    mono "$exe" "$@"
    local code=$?
    if [ "$code" = "$want" ]; then
        passed=$((passed + 1))
        echo "ok: $name"
    else
        failed=$((failed + 1))
        echo "FAILED: $name: exit code $code, expected $want"
    fi
}

# An install path with a space, not quoted, arrives as two arguments.
check "unquoted path with a space" 2 'C:\Program' 'Files\App'
check "relative folder" 2 app

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
