#!/usr/bin/env bash
# Builds the service and serves it on 127.0.0.1 with a MariaDB of its own and the stand-ins of stubs/.
#   bash run.sh          serve until Ctrl-C, at http://127.0.0.1:8080/Service.svc
#   bash run.sh test     serve on a new database, run the tests, stop; prints "N passed, N failed"
set -u
cd "$(dirname "$0")"
TOP=$PWD
MODO=${1:-start}
RUN=$TOP/.run
DB_PORT=3307; WEB_PORT=8080; FCGI_PORT=9000
URL=http://127.0.0.1:$WEB_PORT/Service.svc
mkdir -p "$RUN"
pids=()
stop() { [ ${#pids[@]} -eq 0 ] || kill "${pids[@]}" 2>/dev/null; wait 2>/dev/null; }
trap stop EXIT
trap 'exit 130' INT TERM

espera() { # $1: what, then a command that succeeds when it is up
  local que=$1; shift
  for _ in $(seq 1 120); do "$@" >/dev/null 2>&1 && return 0; sleep 1; done
  echo "$que did not start; see $RUN/*.log" >&2; exit 1
}

proyectos="src/Service.csproj stubs/Stubs.csproj"
[ "$MODO" = test ] && proyectos="$proyectos tests/Tests.csproj"
for p in $proyectos; do dotnet build "$p" -nologo -v q -clp:ErrorsOnly || exit 1; done

# MariaDB: a data folder of the project's own; the test run starts from a new one.
DATOS=$RUN/db-$MODO
[ "$MODO" = test ] && rm -rf "$DATOS"
nueva=0
if [ ! -d "$DATOS/mysql" ]; then
  mariadb-install-db --datadir="$DATOS" --user=root >"$RUN/db-install.log" 2>&1 || { cat "$RUN/db-install.log"; exit 1; }
  nueva=1
fi
mariadbd --user=root --datadir="$DATOS" --socket="$RUN/db.sock" --port=$DB_PORT --bind-address=127.0.0.1 \
  --lower-case-table-names=1 >"$RUN/db.log" 2>&1 &
pids+=($!)
espera MariaDB mariadb-admin --socket="$RUN/db.sock" -uroot ping
if [ $nueva = 1 ]; then
  mariadb --socket="$RUN/db.sock" -uroot -e "CREATE DATABASE tienda; CREATE USER 'tienda'@'127.0.0.1' IDENTIFIED BY 'tienda';
    GRANT ALL ON tienda.* TO 'tienda'@'127.0.0.1';" || exit 1
  cat db/schema.sql stubs/notaventa.sql | mariadb --socket="$RUN/db.sock" -uroot tienda || exit 1
fi

# Stand-ins for the sales-note and licence services (ports as in src/Web.config).
mono stubs/bin/Stubs.exe 8091 8092 >"$RUN/stubs.log" 2>&1 &
pids+=($!)
espera Stand-ins grep -q listening "$RUN/stubs.log"

# The web site src/: fastcgi-mono-server4 behind nginx.
cat >"$RUN/nginx.conf" <<NGINX
user root;
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
  access_log off;
  client_body_temp_path $RUN/nginx-body;
  server {
    listen 127.0.0.1:$WEB_PORT;
    location / {
      root $TOP/src;
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
NGINX
fastcgi-mono-server4 /applications=/:"$TOP/src/" /socket=tcp:127.0.0.1:$FCGI_PORT >"$RUN/fastcgi.log" 2>&1 &
pids+=($!)
nginx -c "$RUN/nginx.conf" >"$RUN/nginx.log" 2>&1 &
pids+=($!)
espera "The service" curl -sf "$URL?wsdl"

if [ "$MODO" != test ]; then
  echo "Service: $URL (SOAP 1.1, basicHttpBinding; WSDL at $URL?wsdl). Ctrl-C stops it."
  wait
  exit 0
fi

export SERVICE_URL=$URL
export TIENDA_DB="server=127.0.0.1;port=$DB_PORT;database=tienda;uid=tienda;pwd=tienda;SslMode=None;"
RUNNER=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
mono "$RUNNER" tests/bin/Tests.dll -noshadow | tee "$RUN/tests.log"
linea=$(grep -E 'Total: [0-9]+' "$RUN/tests.log" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$linea"); fallas=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$linea")
errores=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$linea"); omitidas=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$linea")
[ -n "$linea" ] || { echo "0 passed, 1 failed"; exit 1; }
fallas=$((fallas + errores))
echo "$((total - fallas - omitidas)) passed, $fallas failed"
[ "$fallas" = 0 ] && [ "$total" -gt 0 ]
