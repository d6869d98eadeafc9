#!/bin/bash
# Builds the library and this example, starts redis-server if it is not running, and serves the
# example at http://127.0.0.1:8080/ through mono-fastcgi-server4 behind nginx.
#   bash example/run.sh        start (returns once the site answers)
#   bash example/run.sh stop   stop what it started
set -euo pipefail
cd "$(dirname "$0")"
run="${TMPDIR:-/tmp}/webstorage-example"
mkdir -p "$run"

stop() {
    [ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null || true
    for name in fastcgi redis; do
        [ -f "$run/$name.pid" ] && kill "$(cat "$run/$name.pid")" 2>/dev/null || true
        rm -f "$run/$name.pid"
    done
}
if [ "${1:-}" = stop ]; then stop; exit 0; fi
stop

dotnet build Example.csproj -nologo -v q

if ! (echo > /dev/tcp/127.0.0.1/6379) 2>/dev/null; then
    redis-server --bind 127.0.0.1 --port 6379 --save "" --appendonly no > "$run/redis.log" 2>&1 &
    echo $! > "$run/redis.pid"
fi

fastcgi-mono-server4 /applications=/:"$PWD" /socket=tcp:127.0.0.1:9000 > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"

cat > "$run/nginx.conf" <<CONF
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:8080;
        root $PWD;
        location / {
            fastcgi_pass 127.0.0.1:9000;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
nginx -c "$run/nginx.conf"

for _ in $(seq 60); do
    curl -sf -o /dev/null http://127.0.0.1:8080/ && { echo "Serving http://127.0.0.1:8080/ (stop: bash example/run.sh stop)"; exit 0; }
    sleep 1
done
echo "The example did not answer; see $run/fastcgi.log" >&2
exit 1
