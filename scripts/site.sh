#!/usr/bin/env bash
# 网站的启动与停止：
#   bash scripts/site.sh start [根目录] [包目录]   布置安装根目录，启动替身、fastcgi-mono-server4 与 nginx
#   bash scripts/site.sh stop  [根目录]
# 根目录默认 run/root，包目录（发布服务器替身的更新包）默认 run/packages。
# 端口：网站 8088，SQL Server 替身 14330，厂商替身 18080，FastCGI 9000；可用环境变量 SITE_PORT 等改变。
set -euo pipefail
cd "$(dirname "$0")/.."
src=$(pwd)
root=$(mkdir -p "${2:-run/root}" && cd "${2:-run/root}" && pwd)
state="$root/.run"
SITE_PORT=${SITE_PORT:-8088} SQL_PORT=${SQL_PORT:-14330} VENDOR_PORT=${VENDOR_PORT:-18080} FCGI_PORT=${FCGI_PORT:-9000}

stop() {
    for f in "$state"/*.pid; do
        [ -e "$f" ] || continue
        kill "$(cat "$f")" 2>/dev/null || true
        rm -f "$f"
    done
}

if [ "${1:-}" = stop ]; then stop; exit 0; fi
[ "${1:-}" = start ] || { echo "usage: $0 start|stop [root] [packages]"; exit 2; }
packages=$(mkdir -p "${3:-run/packages}" && cd "${3:-run/packages}" && pwd)
stop
[ -f stubs/SqlServer/bin/Debug/SqlServer.exe ] || dotnet build LccUpdate.slnx -nologo -v q

# 安装根目录：<root>/web.config；<root>/WebSite；<root>/BackUp；<root>/Exec
site="$root/WebSite"
mkdir -p "$state" "$site/bin" "$site/BasePlate/#system#" "$root/BackUp" "$root/Exec/SQLCMD/x64"
[ -f "$root/web.config" ] || cp schoolUpdateSubPlate/root/web.config "$root/web.config"
cp schoolUpdateSubPlate/src/Web.config BaseGlobal/src/Global.asax "$site/"
cp -r BaseGlobal/src/GTool "$site/"
mkdir -p "$site/Sys" && cp -r schoolUpdateSubPlate/src/Sys/*.aspx schoolUpdateSubPlate/src/Sys/*.xslt schoolUpdateSubPlate/src/Sys/*.css schoolUpdateSubPlate/src/Sys/images "$site/Sys/"
cp schoolUpdateSubPlate/bin/Debug/*.dll BaseGlobal/bin/Debug/BaseGlobal.dll stubs/BasePlate/bin/Debug/BasePlate.dll "$site/bin/"
sed -i "s/127.0.0.1,14330/127.0.0.1,$SQL_PORT/g; s#127.0.0.1:18080#127.0.0.1:$VENDOR_PORT#" "$site/Web.config"
cp stubs/SqlCmd/bin/Debug/SQLCMD.exe "$root/Exec/SQLCMD/x64/SQLCMD.EXE"

export MONO_IOMAP=all
start() { # $1 名称，其余为命令
    local name=$1; shift
    nohup "$@" > "$state/$name.log" 2>&1 &
    echo $! > "$state/$name.pid"
}
start sqlserver mono "$src/stubs/SqlServer/bin/Debug/SqlServer.exe" "$SQL_PORT" "$root/sql"
start vendor mono "$src/stubs/Vendor/bin/Debug/Vendor.exe" "$VENDOR_PORT" "$packages"
start fastcgi fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$FCGI_PORT
cat > "$state/nginx.conf" <<CONF
worker_processes 1;
pid $state/nginx.pid;
error_log $state/nginx-error.log;
events { worker_connections 64; }
http {
    access_log $state/nginx-access.log;
    client_body_temp_path $state/tmp;
    fastcgi_temp_path $state/tmp;
    server {
        listen 127.0.0.1:$SITE_PORT;
        root $site;
        location = / { return 302 /Sys/LccLogin.aspx; }
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
        }
    }
}
CONF
mkdir -p "$state/tmp"
nginx -c "$state/nginx.conf" -p "$state"
for i in $(seq 1 60); do
    curl -sf -o /dev/null "http://127.0.0.1:$SITE_PORT/GTool/AntiLeech.aspx" && break
    sleep 1
done
curl -sf -o /dev/null "http://127.0.0.1:$SITE_PORT/GTool/AntiLeech.aspx" || { echo "the site did not start: see $state/*.log"; exit 1; }
echo "site: http://127.0.0.1:$SITE_PORT/Sys/LccLogin.aspx (root $root)"
