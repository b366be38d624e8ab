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

# PostgreSQL for the NHibernate tests (#11).
need_apt postgresql

if [ ${#apt_packages[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${apt_packages[@]}"
fi

# The services the tests use, on 127.0.0.1.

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
