#!/usr/bin/env bash
# Builds the library and runs all its tests.
# Installs what the tests need when it is missing, starts the services they use on 127.0.0.1,
# runs `dotnet test` over the solution, stops the services it started and exits non-zero when a test fails.
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)

apt_packages=()
started=()

need_apt() {
  for p in "$@"; do dpkg -s "$p" >/dev/null 2>&1 || apt_packages+=("$p"); done
}

stop_services() {
  for stop in "${started[@]}"; do eval "$stop" >/dev/null 2>&1 || true; done
}
trap stop_services EXIT

# What the tests call from outside.

# Word templates and PDF (#3): LibreOffice converts Word to PDF, Chromium prints HTML, poppler-utils reads the PDFs.
need_apt libreoffice-writer-nogui chromium poppler-utils

# Azure blob storage (issue 5): Node.js and npm, which install Azurite from stubs/package.json.
command -v npm >/dev/null || need_apt nodejs npm

# OpenID Connect sign-in (issue 7): curl waits for the identity-provider stand-in.
need_apt curl

# PostgreSQL for the NHibernate tests (#11).
need_apt postgresql

# CSV/Excel import-export (#4): LibreOffice Calc for stubs/excelcnv.exe and for the tests' .xls workbook.
need_apt libreoffice-calc-nogui

if [ ${#apt_packages[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${apt_packages[@]}"
fi

# The services the tests use, on 127.0.0.1.

# Word templates and PDF (#3): PuppeteerSharp launches Debian's chromium; as root it needs --no-sandbox,
# which Debian's launcher reads from /etc/chromium.d/.
export PUPPETEER_EXECUTABLE_PATH=/usr/bin/chromium
if [ "$(id -u)" = 0 ] && [ ! -f /etc/chromium.d/no-sandbox ]; then
  echo 'export CHROMIUM_FLAGS="$CHROMIUM_FLAGS --no-sandbox"' > /etc/chromium.d/no-sandbox
fi

# Azure blob storage (issue 5): Azurite's blob service on 127.0.0.1:10000, where UseDevelopmentStorage=true points.
[ -x stubs/node_modules/.bin/azurite-blob ] || npm ci --prefix stubs --no-audit --no-fund
azurite_data=$(mktemp -d)
stubs/node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$azurite_data" \
  --disableTelemetry >"$azurite_data.log" 2>&1 &
started+=("kill $!; rm -rf $azurite_data $azurite_data.log")
for _ in $(seq 60); do (: >/dev/tcp/127.0.0.1/10000) 2>/dev/null && break; sleep 0.5; done
(: >/dev/tcp/127.0.0.1/10000) 2>/dev/null || { cat "$azurite_data.log"; echo "Azurite did not start" >&2; exit 1; }

# OpenID Connect sign-in (issue 7): the identity-provider stand-in stubs/OidcProvider, over HTTPS with a certificate
# it makes at start; SSL_CERT_DIR adds that certificate to the system's trusted ones for the tests' HTTP clients.
oidc_dir=$(mktemp -d) && mkdir "$oidc_dir/trust"
dotnet build stubs/OidcProvider/OidcProvider.csproj -c Release -o "$oidc_dir/bin" -v q -nologo
oidc_port=$(( 20000 + RANDOM % 20000 ))
while (echo > "/dev/tcp/127.0.0.1/$oidc_port") 2>/dev/null; do oidc_port=$(( 20000 + RANDOM % 20000 )); done
dotnet "$oidc_dir/bin/OidcProvider.dll" "$oidc_port" "$oidc_dir/trust" > "$oidc_dir/stub.log" 2>&1 &
oidc_pid=$!
started+=("kill $oidc_pid" "rm -rf $oidc_dir")
export OIDC_STUB_URL="https://127.0.0.1:$oidc_port"
for i in $(seq 60); do
  curl -sf --cacert "$oidc_dir/trust/oidc-stub.pem" "$OIDC_STUB_URL/.well-known/openid-configuration" >/dev/null 2>&1 && break
  if [ "$i" = 60 ] || ! kill -0 "$oidc_pid" 2>/dev/null; then cat "$oidc_dir/stub.log"; exit 1; fi
  sleep 1
done
export SSL_CERT_DIR="$oidc_dir/trust:${SSL_CERT_DIR:-/etc/ssl/certs}"

# PostgreSQL for the NHibernate tests (#11): a throw-away cluster in a temp folder, run as the postgres user.
pg_bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
pg_dir=$(mktemp -d)
chown postgres "$pg_dir"
started+=("runuser -u postgres -- '$pg_bin/pg_ctl' -D '$pg_dir/data' -m fast -w stop; rm -rf '$pg_dir'")
runuser -u postgres -- "$pg_bin/initdb" -D "$pg_dir/data" -A trust -U postgres >/dev/null
runuser -u postgres -- "$pg_bin/pg_ctl" -D "$pg_dir/data" -l "$pg_dir/log" -w -o "-h 127.0.0.1 -p 55432 -k $pg_dir" start >/dev/null
runuser -u postgres -- "$pg_bin/createdb" -h 127.0.0.1 -p 55432 quarador_tests
export QUARADOR_TEST_POSTGRES="Host=127.0.0.1;Port=55432;Database=quarador_tests;Username=postgres"

dotnet test QuaraDor.Practices.slnx
