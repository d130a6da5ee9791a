#!/usr/bin/env bash
# Starter for the stand-in ERP: under Mono a process is named after its executable file, so the runtime
# is copied under the name that the updater looks for, and runs "Quantum Erp.exe" from the folder given
# (waited on, not exec'd, so that a killed ERP is reaped at once and not left listed).
set -e
d=$(mktemp -d)
cp "$(readlink -f "$(command -v mono)")" "$d/Quantum Erp"
"$d/Quantum Erp" "$1/Quantum Erp.exe"
