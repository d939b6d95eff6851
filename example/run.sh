#!/usr/bin/env bash
# Builds the stand-ins and the example, starts the primary and standby appliance stand-ins and the
# monitor stand-in, then signs USER (default alice) in. PRIMARY=down leaves the primary down.
set -e
cd "$(dirname "$0")/.."
dotnet build stubs
dotnet build example
stubs=stubs/bin/Debug/net48/stubs.exe
trap 'kill $(jobs -p) 2>/dev/null' EXIT
if [ "${PRIMARY:-up}" != down ]; then
    mono $stubs appliance http://127.0.0.1:8181/agent/ primary-secret &
fi
mono $stubs appliance http://127.0.0.1:8182/agent/ standby-secret &
sleep 2
mono $stubs monitor &
sleep 2
mono example/bin/Debug/net48/example.exe "${1:-alice}"
