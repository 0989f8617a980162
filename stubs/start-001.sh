#!/usr/bin/env bash
# Stand-in start for 001 on Linux: a fresh stand-in Windows root, a cmd.exe stand-in on PATH named as 001 starts it
# (C:\WINDOWS\System32\CMD.exe), the winsdksetup.exe stand-in beside a copy of 001; runs 001 and waits for SignTool.
# Builds nothing (run `dotnet build -c Release` at the repo root first). Root: ${STANDIN_ROOT:-/tmp/standin-001}.
set -eu
repo=$(cd "$(dirname "$0")/.." && pwd)
host="$repo/stubs/StandInWindows/bin/Release/net48/StandInWindows.exe"
build="$repo/001_WindowsSignToolInstaller/src/WindowsSignToolInstaller/bin/Release/net8.0"
R=${STANDIN_ROOT:-/tmp/standin-001}
for need in "$host" "$build/WindowsSignToolInstaller.dll"; do
  [ -f "$need" ] || { echo "start-001: missing $need (run: dotnet build -c Release at the repo root)" >&2; exit 2; }
done

mono "$host" --layout "$R"
mkdir -p "$R/bin" "$R/001"
printf '#!/bin/sh\n# Stand-in: the Windows command processor under the name 001 starts.\nexec mono "%s/System32/cmd.exe" "$@"\n' "$R" > "$R/bin/C:\\WINDOWS\\System32\\CMD.exe"
chmod +x "$R/bin/C:\\WINDOWS\\System32\\CMD.exe"
cp -R "$build/." "$R/001/"
cp "$host" "$R/001/winsdksetup.exe"

export SystemRoot="$R" HOME="$R/Users/standin" MONO_REGISTRY_PATH="$R/Registry" PATH="$R/bin:$PATH"
cd "$R/001"
dotnet "$R/001/WindowsSignToolInstaller.dll"

# 001 does not wait for cmd.exe; the installer stand-in takes about STANDIN_INSTALL_SECONDS (default 1).
for _ in $(seq 1 40); do
  for signtool in "$R/Windows Kits/10/bin/"*/x64/signtool.exe; do
    if [ -f "$signtool" ]; then echo "start-001: SignTool stand-in installed at $signtool"; exit 0; fi
  done
  sleep 0.5
done
echo "start-001: no SignTool stand-in appeared under $R/Windows Kits/10/bin within 20 s" >&2
exit 1
