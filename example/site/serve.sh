#!/bin/bash
# The host's part for the two web parts: serves Default.aspx on 127.0.0.1 through nginx and mono-fastcgi-server4,
# on the installed site's port, with the install's SHAREPOINT_ROOT. Usage: example/site/serve.sh [port]; Ctrl-C stops both.
set -e
site=$(cd "$(dirname "$0")" && pwd)
port=${1:-8080}
command -v nginx >/dev/null && command -v fastcgi-mono-server4 >/dev/null ||
  { apt-get update && apt-get install -y nginx mono-fastcgi-server4; }
for part in 002_BrochuresApplications 003_SelroTor; do dotnet build "$site/../../$part" -o "$site/bin"; done
export SHAREPOINT_ROOT=${SHAREPOINT_ROOT:-${TMPDIR:-/tmp}/SharePoint}
run=$(mktemp -d)
cat > "$run/nginx.conf" <<EOF
daemon off;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $run;
  fastcgi_temp_path $run;
  server {
    listen 127.0.0.1:$port;
    root $site;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$((port + 1000));
    }
  }
}
EOF
trap 'kill $(jobs -p) 2>/dev/null' EXIT
trap exit INT TERM
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$((port + 1000)) &
nginx -c "$run/nginx.conf" &
echo "Serving http://127.0.0.1:$port/Default.aspx"
wait
