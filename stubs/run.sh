#!/bin/sh
# Runs the example on this machine: stubs/run.sh name=value...
# It runs in the stand-in Windows folder $STANDIN_WINDOWS (copied from stubs/windows when missing),
# with that folder first on PATH and Mono's registry at stubs/registry.
stubs=$(cd "$(dirname "$0")" && pwd)
windows=${STANDIN_WINDOWS:-/tmp/iswihelp-windows}
[ -d "$windows" ] || cp -r "$stubs/windows" "$windows"
cd "$windows" || exit 1
PATH="$windows:$PATH" MONO_REGISTRY_PATH="$stubs/registry" exec mono "$stubs/../example/bin/Debug/net48/example.exe" "$@"
