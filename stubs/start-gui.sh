#!/usr/bin/env bash
# Stand-in start for 002 (net48 build, Mono): lays out a stand-in Windows root if there is none (--fresh: a new one;
# --unsupported-windows: a new Server Core one), puts an xdg-open stand-in on PATH and runs the GUI in the root (under
# xvfb-run -a without a display) with the other arguments; returns its exit code. Builds nothing. Root: ${STANDIN_ROOT:-/tmp/standin-gui}.
set -eu
repo=$(cd "$(dirname "$0")/.." && pwd)
host="$repo/stubs/StandInWindows/bin/Release/net48/StandInWindows.exe"
gui="$repo/002_ArtifactTrustProGUI/src/bin/Release/net48/ArtifactTrustProGUI.exe"
R=${STANDIN_ROOT:-/tmp/standin-gui}
fresh=no layout=()
args=()
for a in "$@"; do
  case "$a" in
    --fresh) fresh=yes ;;
    --unsupported-windows) fresh=yes; layout+=(--unsupported-windows) ;;
    *) args+=("$a") ;;
  esac
done
for need in "$host" "$gui"; do
  [ -f "$need" ] || { echo "start-gui: missing $need (run: dotnet build -c Release at the repo root)" >&2; exit 2; }
done
if [ "$fresh" = yes ] || [ ! -f "$R/System32/cmd.exe" ]; then
  mono "$host" --layout "$R" ${layout[@]+"${layout[@]}"}
fi

mkdir -p "$R/bin"
cat > "$R/bin/xdg-open" <<EOF
#!/bin/sh
# Stand-in for the desktop's document opener: logs each path to $R/Temp/opened-documents.log; shows a PDF's pages.
echo "\$1" >> "$R/Temp/opened-documents.log"
case "\$1" in
  *.pdf|*.PDF)
    if command -v pdftoppm >/dev/null && command -v display >/dev/null; then
      page="$R/Temp/opened-documents/\$\$"
      mkdir -p "$R/Temp/opened-documents"
      pdftoppm -png -r 72 "\$1" "\$page" && (display "\$page"*.png >/dev/null 2>&1 &)
    fi ;;
esac
exit 0
EOF
chmod +x "$R/bin/xdg-open"

export SystemRoot="$R" HOME="$R/Users/standin" MONO_REGISTRY_PATH="$R/Registry" PATH="$R/bin:$PATH"
cd "$R"
status=0
if [ -z "${DISPLAY:-}" ]; then
  xvfb-run -a mono "$gui" ${args[@]+"${args[@]}"} || status=$?
else
  mono "$gui" ${args[@]+"${args[@]}"} || status=$?
fi
exit $status
