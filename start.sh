#!/bin/bash
# Builds the site and serves it at http://127.0.0.1:$PORT/services/public (PORT defaults to 8080):
# fastcgi-mono-server4 runs the ASP.NET application in web/, nginx passes the requests to it.
set -e
cd "$(dirname "$0")"
ROOT=$(pwd)
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-$((PORT + 1000))}
RUN=${RUN_DIR:-/tmp/pulse-$PORT}

if ! command -v fastcgi-mono-server4 >/dev/null || ! command -v nginx >/dev/null || ! command -v mono >/dev/null || ! command -v rabbitmq-server >/dev/null || [ ! -e /usr/lib/libgdiplus.so ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete mono-fastcgi-server4 nginx rabbitmq-server libgdiplus
fi
# The message broker that configuration/queue connects to.
./broker.sh

dotnet build src/Pulse.Services.csproj

# The site's cache of images, videos and files, and the stand-in CDN's storage (web.config).
mkdir -p "$RUN/cache" "$RUN/cdn"
export PULSE_RUN_DIR="$RUN"
sed -e "s#@PORT@#$PORT#g" -e "s#@FASTCGI_PORT@#$FASTCGI_PORT#g" -e "s#@WEB@#$ROOT/web#g" -e "s#@RUN@#$RUN#g" nginx.conf > "$RUN/nginx.conf"

fastcgi-mono-server4 /applications=/services/public:"$ROOT/web" /socket=tcp:127.0.0.1:$FASTCGI_PORT > "$RUN/fastcgi.log" 2>&1 &
FASTCGI_PID=$!
trap 'kill $FASTCGI_PID 2>/dev/null' EXIT
echo "Serving http://127.0.0.1:$PORT/services/public"
nginx -c "$RUN/nginx.conf" -p "$RUN"
