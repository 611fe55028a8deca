#!/usr/bin/env bash
# Starts FruitSync on this machine as a site runs it: MariaDB, the demo database, the stub server for
# the outside servers, the install (through the stand-in install host), then the service under
# mono-service in the foreground. Everything a run writes goes under run/ (RUN=... moves it).
#   UPDATE=1 (or 2) turns the auto-update on; the stub serves run/updates/fruitsync(test)/.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
RUN=${RUN:-$ROOT/run}
PORT=${PORT:-8080}
DB=${DB:-fruit_1}
export MONO_IOMAP=all MONO_REGISTRY_PATH=$RUN/registry MONO_EVENTLOG_TYPE=local:$RUN/eventlog

dotnet build -v q -nologo | grep -E " error |rror\(s\)" || true
bash sql/mariadb.sh
mysql -h127.0.0.1 -uetterem -pDB_PASSWORD -e "DROP DATABASE IF EXISTS $DB; CREATE DATABASE $DB"
cat sql/fruit.sql sql/demo.sql | mysql -h127.0.0.1 -uetterem -pDB_PASSWORD "$DB"

rm -rf "$RUN/app" "$RUN/registry" "$RUN/eventlog"
mkdir -p "$RUN/app" "$RUN/updates/fruitsync" "$RUN/updates/fruitsynctest"
cp -r src/bin/Debug/net48/. "$RUN/app/"
for ch in fruitsync fruitsynctest; do cp stubs/FruitSyncUpd/bin/Debug/net48/FruitSyncUpd.exe "$RUN/updates/$ch/"; done

# Mono keeps the registry in files: HKLM\<key> is $MONO_REGISTRY_PATH/LocalMachine/<key>/values.xml.
reg() { # key name value
  local dir="$RUN/registry/LocalMachine/$(echo "$1" | tr 'A-Z\\' 'a-z/')"
  mkdir -p "$dir"
  [ -f "$dir/values.xml" ] || echo "<values>" > "$dir/values.xml"
  sed -i "/^<\/values>$/d" "$dir/values.xml"
  printf '<value name="%s"\ntype="string">%s</value>\n</values>\n' "$2" "$3" >> "$dir/values.xml"
}
reg 'Software\CydaRel\FruitServer' DBname "$DB"
reg 'Software\FruitSync' Szerver "http://127.0.0.1:$PORT"
reg 'Software\FruitSync' update "${UPDATE:-0}"

mono stubs/StubServer/bin/Debug/net48/StubServer.exe "http://127.0.0.1:$PORT/" stubs/demo-seed.json "$RUN/updates" > "$RUN/stub.log" 2>&1 &
STUB=$!
trap 'kill $STUB 2>/dev/null' EXIT
for i in $(seq 30); do grep -q listening "$RUN/stub.log" && break; sleep 1; done

mono stubs/InstallHost/bin/Debug/net48/InstallHost.exe "$RUN/app/FruitSync.exe" \
  /EDITC1=demo /EDITC2="$DB" /EDITC3=60 /EDITC4=5 /CHECKBOXC1=0 /CHECKBOXC2=0 || true

echo "FruitSync runs; event log: $RUN/eventlog/Application/, stub output: $RUN/stub.log; Ctrl-C stops it"
mono-service --no-daemon -l:"$RUN/fruitsync.lock" -d:"$RUN/app" "$RUN/app/FruitSync.exe"
