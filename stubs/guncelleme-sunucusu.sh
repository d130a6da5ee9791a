#!/usr/bin/env bash
# Stand-in for the update server: builds the stand-in ERP, packs it as "Update Mini.zip" (the ERP's file
# at the zip's root) and "Update.zip" (inside one top folder), and serves them on http://127.0.0.1:PORT/Erp/.
set -e
cd "$(dirname "$0")"
dotnet build Erp
rm -rf sunucu && mkdir -p sunucu/Erp sunucu/paket/Update
cp "Erp/bin/Debug/net48/Quantum Erp.exe" sunucu/paket/Update/
python3 -m zipfile -c "sunucu/Erp/Update Mini.zip" "sunucu/paket/Update/Quantum Erp.exe"
python3 -m zipfile -c sunucu/Erp/Update.zip sunucu/paket/Update
exec python3 -m http.server --bind 127.0.0.1 --directory sunucu "${PORT:-8080}"
