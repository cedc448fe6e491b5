#!/usr/bin/env bash
# 启动命令：像用户一样运行托盘程序，并带上这里的替身：
# SumatraPDF 替身放到 PrintScanClient.exe 旁，学校服务器替身在 127.0.0.1:${PORTAL_PORT:-8090} 上服务
# stubs/PortalServer/www，扫描仪替身读 stubs/scanner，explorer.exe 替身在 PATH 最前。
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
root="$(dirname "$stubs")"
app="$root/src/bin/Debug/net48"
sumatra="$stubs/SumatraPDF/bin/Debug/net48/SumatraPDF.exe"
portal="$stubs/PortalServer/bin/Debug/net48/PortalServer.exe"

if [ ! -f "$app/PrintScanClient.exe" ] || [ ! -f "$sumatra" ] || [ ! -f "$portal" ]; then
    dotnet build "$root/PrintScanClient.slnx"
fi
cp "$sumatra" "$app/"

port="${PORTAL_PORT:-8090}"
mono "$portal" "$port" "$stubs/PortalServer/www" &
portal_pid=$!
trap 'kill "$portal_pid" 2>/dev/null || true' EXIT

export ServerUrl="http://127.0.0.1:$port"
export UpdateCheckUrl="$ServerUrl/files/update.json"
export NAPS2_DEVICES_DIR="${NAPS2_DEVICES_DIR:-$stubs/scanner}"
export PATH="$stubs:$PATH"

cd "$app"
if [ -n "${DISPLAY:-}" ]; then
    mono PrintScanClient.exe "$@"
else
    xvfb-run -a mono PrintScanClient.exe "$@"
fi
