#!/usr/bin/env bash
# Builds the service and serves it on 127.0.0.1: ASP.NET under fastcgi-mono-server4 behind nginx.
#   bash tools/start.sh          the server mode (UcmaConnector on the in-memory server stand-in)
#   bash tools/start.sh mock     the mock mode (OcsMock)
#   bash tools/start.sh stop     stops both
# PORT (default 8080) is where nginx listens; the SOAP endpoint is http://127.0.0.1:$PORT/UccProxy.asmx
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run="$root/run"
port=${PORT:-8080}
stop() {
  for pid in "$run"/*.pid; do
    [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
    rm -f "$pid"
  done
}
stop
[ "${1:-}" = stop ] && exit 0
mode=ucma
[ "${1:-}" = mock ] && mode=mock

bash "$root/tools/install-cert.sh"
dotnet build "$root/src/UccProxyWS.csproj" -c Release -o "$run/app/bin" -nologo -v q
cp "$root/src/UccProxyWS/UccProxy.asmx" "$run/app/"
sed -e "s|key=\"executionMode\" value=\"[^\"]*\"|key=\"executionMode\" value=\"$mode\"|" \
    -e "s|\${UCCPROXY_LOG}|$run/uccproxy.log|" "$root/src/UccProxyWS/Web.config" > "$run/app/Web.config"

cat > "$run/nginx.conf" <<CONF
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
  access_log off;
  client_body_temp_path $run/nginx-body;
  fastcgi_temp_path $run/nginx-fastcgi;
  server {
    listen 127.0.0.1:$port;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME $run/app\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$((port + 1));
    }
  }
}
CONF
MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$run/app" /socket=tcp:127.0.0.1:$((port + 1)) \
  > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
nginx -c "$run/nginx.conf"

for _ in $(seq 60); do
  if curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/UccProxy.asmx?wsdl" | grep -q 200; then
    echo "UccProxy ($mode mode) serves http://127.0.0.1:$port/UccProxy.asmx"
    exit 0
  fi
  sleep 1
done
echo "UccProxy did not start; see $run/fastcgi.log" >&2
exit 1
