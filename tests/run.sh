#!/usr/bin/env bash
# 构建全部部分并运行测试；最后一行为 “N passed, N failed”
set -uo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all PATH="$(pwd)/stubs/SqlCmd:$PATH"
dotnet build LccUpdate.slnx -nologo -v q || exit 1
out=$(mktemp -d)
# 测试所需的服务：在自己的根目录上启动网站与替身（SQL Server 14330、厂商 18080、网站 8088）
export LCC_SRC=$(pwd) LCC_ROOT="$out/root" LCC_PACKAGES="$out/packages" LCC_SITE=http://127.0.0.1:8088
trap 'bash scripts/service.sh stop "$LCC_ROOT"; bash scripts/site.sh stop "$LCC_ROOT"' EXIT
bash scripts/site.sh start "$LCC_ROOT" "$LCC_PACKAGES" || exit 1
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/Tests.dll -parallel none -xml "$out/result.xml" &
runner=$!
# 结果文件写出后，Mono 偶尔在退出时挂住：最多再等 30 秒
while kill -0 $runner 2>/dev/null && [ ! -s "$out/result.xml" ]; do sleep 1; done
for i in $(seq 1 30); do kill -0 $runner 2>/dev/null || break; sleep 1; done
kill $runner 2>/dev/null
[ -s "$out/result.xml" ] || { echo "0 passed, 1 failed"; exit 1; }
python3 - "$out/result.xml" <<'PY'
import sys, xml.etree.ElementTree as E
a = E.parse(sys.argv[1]).getroot().find('assembly')
print(f"{a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed")
sys.exit(1 if int(a.get('failed')) + int(a.get('errors', 0)) or a.get('passed') == '0' else 0)
PY
