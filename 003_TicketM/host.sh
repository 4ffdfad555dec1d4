#!/usr/bin/env bash
# Serves the installed TicketM site at http://127.0.0.1:$PORT/TicketM/, and the report server
# stand-in at /reportserver/, with Debian's fastcgi-mono-server4 behind nginx-light.
# Usage: host.sh start | host.sh stop
set -euo pipefail
port=${PORT:-8090}
run=${HOST_RUN:-/tmp/ticketm-host}
site="/Program Files/BRIREVEX/TicketManager/TicketM"
reportserver=$(cd "$(dirname "$0")/../stubs/ReportServer" && pwd)
if [ "${1:-start}" = stop ]; then
  for pid in "$run"/*.pid; do [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null; rm -f "$pid"; done
  exit 0
fi
: "${STUBS_DATA:?set STUBS_DATA to the state folder of the stand-ins}"
mkdir -p "$run"
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
  access_log off;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  proxy_temp_path $run/proxy;
  uwsgi_temp_path $run/uwsgi;
  scgi_temp_path $run/scgi;
  server {
    listen 127.0.0.1:$port;
    location / {
      fastcgi_pass 127.0.0.1:$((port + 1));
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$fastcgi_script_name;
    }
  }
}
CONF
MONO_IOMAP=all fastcgi-mono-server4 "/applications=/TicketM:$site/,/reportserver:$reportserver/" /socket=tcp:127.0.0.1:$((port + 1)) </dev/null >"$run/fastcgi.log" 2>&1 &
echo $! >"$run/fastcgi.pid"
nginx -c "$run/nginx.conf" </dev/null >"$run/nginx.log" 2>&1 &
url="http://127.0.0.1:$port/TicketM/TicketRouting.aspx"
for _ in $(seq 90); do curl -fs -o /dev/null --max-time 60 "$url" && break; sleep 1; done
echo "$url"
