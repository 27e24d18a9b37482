#!/usr/bin/env bash
# 更新服务的启动与停止（mono-service），在 scripts/site.sh 布置的安装根目录上：
#   bash scripts/service.sh start [根目录]    服务放在 <根目录>/Exec/UpdateByTimer/UpdateByTimer.exe
#   bash scripts/service.sh stop  [根目录]
set -euo pipefail
cd "$(dirname "$0")/.."
root=$(mkdir -p "${2:-run/root}" && cd "${2:-run/root}" && pwd)
state="$root/.run"
exe="$root/Exec/UpdateByTimer"
mkdir -p "$state"
if [ -f "$state/service.lock" ]; then
    kill "$(cat "$state/service.lock")" 2>/dev/null || true
    rm -f "$state/service.lock"
fi
[ "${1:-}" = stop ] && exit 0
[ "${1:-}" = start ] || { echo "usage: $0 start|stop [root]"; exit 2; }
[ -f UpdateByTimer/bin/Debug/UpdateByTimer.exe ] || dotnet build LccUpdate.slnx -nologo -v q
mkdir -p "$exe" "$root/BackUp"
cp UpdateByTimer/bin/Debug/*.exe UpdateByTimer/bin/Debug/*.dll UpdateByTimer/bin/Debug/UpdateByTimer.exe.config "$exe/"
sed -i "s#127.0.0.1:18080#127.0.0.1:${VENDOR_PORT:-18080}#" "$exe/UpdateByTimer.exe.config"
MONO_IOMAP=all mono-service -l:"$state/service.lock" -d:"$exe" -m:UpdateByTimer "$exe/UpdateByTimer.exe" > "$state/service.log" 2>&1
echo "update service running from $exe (log: $exe/UpdateLog)"
