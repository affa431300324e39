#!/usr/bin/env bash
# Builds the ValvaVio.Agent module and the native stand-in into the site's bin, writes the agent's
# home folder (agent.config, tracelyzer.conf) unless VALVAVIO_HOME_APM_DOTNET names one, and serves
# the site with fastcgi-mono-server4 behind nginx on 127.0.0.1 (PORT, default 8080).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
root="$here/../.."
port="${PORT:-8080}"
export VALVAVIO_HOME_APM_DOTNET="${VALVAVIO_HOME_APM_DOTNET:-$here/.valvavio}"
home="$VALVAVIO_HOME_APM_DOTNET"

make -s -C "$root/stubs/oboe"
dotnet build "$root/src/ValvaVio.Agent/ValvaVio.Agent.csproj" -o "$here/bin" -v quiet -nologo
cp "$root/stubs/oboe/liboboe_4_0_0.so" "$here/bin/"
mkdir -p "$home"
[ -f "$home/agent.config" ] || cp "$root/src/oboe.managed.core/agent.config" "$home/agent.config"
[ -f "$home/tracelyzer.conf" ] || echo "clientid=8a3b5f0e-6c1d-4e2f-9a7b-0c1d2e3f4a5b" > "$home/tracelyzer.conf"

export VALVAVIO_SERVICE_KEY="${VALVAVIO_SERVICE_KEY:-example-token:aspnet-example}"
export VALVAVIO_REPORTER=file
export VALVAVIO_COLLECTOR="${VALVAVIO_COLLECTOR:-$home/collector.json}"
# The module's core finds the native library here: ASP.NET runs shadow copies of the bin's assemblies.
export LD_LIBRARY_PATH="$here/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

run=$(mktemp -d)
socket="$run/fastcgi.sock"
cat > "$run/nginx.conf" <<CONF
# workers as this user, who may use the FastCGI socket (ignored unless started by root)
user $(id -un);
worker_processes 1;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
    access_log off;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    server {
        listen 127.0.0.1:$port;
        root $here;
        location / {
            index Default.aspx;
            fastcgi_index Default.aspx;
            fastcgi_pass unix:$socket;
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
        }
    }
}
CONF

fastcgi-mono-server4 /applications=/:"$here" /socket=unix /filename="$socket" /loglevels=Standard &
fastcgi=$!
nginx -c "$run/nginx.conf" -g "daemon off;" &
nginx=$!
trap 'kill $fastcgi $nginx 2>/dev/null; wait; rm -rf "$run"' EXIT INT TERM

echo "ValvaVio classic ASP.NET example on http://127.0.0.1:$port ; events and metrics go to $VALVAVIO_COLLECTOR"
wait
