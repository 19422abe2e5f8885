#!/bin/bash
# Starts MDEServer under Mono: lays out the data folder from src/App.config and the stand-in ERP
# programs from stubs/, then runs the server in the data folder. Arguments go to the server
# (/SHOWGUI opens the status window; run it under xvfb-run where there is no display).
set -e
cd "$(dirname "$0")"
DATA=/tmp/MDEServer
[ -f src/bin/Debug/net48/MDEServer.exe ] || dotnet build src/MDEServer.csproj -nologo -v q
mkdir -p "$DATA/Incoming/New" "$DATA/Outcoming" "$DATA/ToDevice" "$DATA/FromDevice" "$DATA/Ixlevo/Palm"
cp stubs/erp/bw000632.exe "$DATA/Outcoming/"
cp stubs/erp/bw000632.exe "$DATA/Ixlevo/"
cp stubs/erp/Palm/Palm4.exe "$DATA/Ixlevo/Palm/"
cp stubs/erp/SbsScan.exe "$DATA/"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$PWD/stubs/registry" LANG=de_DE.UTF-8
EXE="$PWD/src/bin/Debug/net48/MDEServer.exe"
cd "$DATA"
exec mono "$EXE" "$@"
