#!/bin/bash
# Runs an ELLANIA.exe (the first argument, then its own) under Mono with the stand-ins in stubs/.
here=$(cd "$(dirname "$0")" && pwd)
export LD_LIBRARY_PATH="$here/stubs/kernel32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$here/stubs:$PATH"
export MONO_PATH="$here/stubs/WebView2/bin/Debug/net48"
exec mono "$@"
