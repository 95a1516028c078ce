#!/usr/bin/env bash
# Builds, tests and starts the service.
#   bash run.sh build            build the service and the stand-ins
#   bash run.sh test             build, start the host on a fresh data folder, run the tests
#   bash run.sh start DATA_DIR   build if needed, then serve http://127.0.0.1:8080 until interrupted
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
pids=()
run=""

build() {
  dotnet build "$here/src/inPICountService.csproj" -nologo -v q
  dotnet build "$here/stubs/SqlServer/SqlServer.csproj" -nologo -v q
}

stop() {
  for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
  for pid in "${pids[@]}"; do wait "$pid" 2>/dev/null || true; done
}

# serve DATA_DIR: the SQL Server stand-in on 127.0.0.1:14330, fastcgi-mono-server4 on 127.0.0.1:9000
# running src/ as the application /, and nginx on 127.0.0.1:8080 passing every request to it.
serve() {
  local data
  data=$(cd "$1" && pwd)
  run=$(mktemp -d)
  trap 'stop; rm -rf "$run"' EXIT
  trap 'exit 130' INT TERM

  mono "$here/stubs/SqlServer/bin/SqlServer.exe" "$data" 14330 &
  pids+=($!)
  MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$here/src" /socket=tcp:127.0.0.1:9000 /printlog=false &
  pids+=($!)
  cat > "$run/nginx.conf" <<EOF
worker_processes 1;
daemon off;
pid $run/nginx.pid;
error_log $run/error.log;
events { worker_connections 64; }
http {
  access_log off;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  client_max_body_size 100m;
  large_client_header_buffers 8 64k;
  fastcgi_read_timeout 300s;
  server {
    listen 127.0.0.1:8080;
    root $here/src;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
EOF
  nginx -c "$run/nginx.conf" -p "$run" &
  pids+=($!)

  for _ in $(seq 1 120); do
    if curl -sf -o /dev/null "http://127.0.0.1:8080/get_inPICount.asmx/getMainMenu"; then
      echo "serving http://127.0.0.1:8080 on data folder $data"
      return 0
    fi
    sleep 1
  done
  echo "the host did not answer on http://127.0.0.1:8080" >&2
  return 1
}

case "${1:-}" in
  build)
    build
    ;;
  test)
    build
    dotnet build "$here/tests/ServiceTests.csproj" -nologo -v q
    data=$(mktemp -d)
    serve "$data"
    status=0
    DATA_DIR="$data" SITE_DIR="$here/src" dotnet test "$here/tests/ServiceTests.csproj" --no-build -nologo > "$data/test.out" 2>&1 || status=$?
    cat "$data/test.out"
    # the plain closing line: N passed, N failed
    sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/\2 passed, \1 failed/p' "$data/test.out" | tail -n 1
    exit "$status"
    ;;
  start)
    [ -n "${2:-}" ] || { echo "usage: bash run.sh start DATA_DIR" >&2; exit 2; }
    [ -f "$here/src/bin/inPICountService.dll" ] && [ -f "$here/stubs/SqlServer/bin/SqlServer.exe" ] || build
    serve "$2"
    wait
    ;;
  *)
    echo "usage: bash run.sh build | test | start DATA_DIR" >&2
    exit 2
    ;;
esac
