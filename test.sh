#!/usr/bin/env bash
# Construit tout et lance tous les tests : une grappe PostgreSQL jetable sur un port et un dossier
# de sockets locaux, le schéma chargé dans une base neuve, puis `dotnet test` avec la chaîne de
# connexion dans GESTION_TEST_DB. Ce qui est démarré ici est arrêté à la fin, par son PID.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
WORK=$(mktemp -d /tmp/gestion-test.XXXXXX)
chmod 755 "$WORK"
PGPORT=${PGPORT:-55432}
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
export MONO_IOMAP=all
PIDS=()

cleanup() {
    for pid in "${PIDS[@]:-}"; do [ -n "$pid" ] && kill "$pid" 2>/dev/null || true; done
    if [ -f "$WORK/pg/postmaster.pid" ]; then
        kill "$(head -n 1 "$WORK/pg/postmaster.pid")" 2>/dev/null || true
    fi
    sleep 1
    rm -rf "$WORK"
}
trap cleanup EXIT

dotnet build "$ROOT/Gestion.sln" -c Release -nologo -v q

# PostgreSQL jetable (l'utilisateur postgres quand on est root)
RUNAS=()
if [ "$(id -u)" = 0 ]; then chown -R postgres "$WORK"; RUNAS=(su postgres -s /bin/sh -c); fi
run() { if [ ${#RUNAS[@]} -gt 0 ]; then "${RUNAS[@]}" "$*"; else sh -c "$*"; fi; }
run "$PGBIN/initdb -D $WORK/pg -A trust -U postgres -E UTF8 --no-locale" > "$WORK/initdb.log"
run "$PGBIN/pg_ctl -D $WORK/pg -l $WORK/pg.log -o '-p $PGPORT -k $WORK -c listen_addresses=127.0.0.1' -w start" > /dev/null
psql -q -h 127.0.0.1 -p "$PGPORT" -U postgres -c "CREATE DATABASE gestion_test" postgres
psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$PGPORT" -U postgres -f "$ROOT/sql/schema.sql" gestion_test
export GESTION_TEST_DB="Host=127.0.0.1;Port=$PGPORT;Username=postgres;Database=gestion_test"

# Le stand-in de la boutique (stubs/PrestaShop) sur 127.0.0.1, avec son dossier de données
SHOP_PORT=${SHOP_PORT:-58090}
mkdir -p "$WORK/shop"
mono "$ROOT/stubs/PrestaShop/bin/Release/net48/PrestaShopStub.exe" "$SHOP_PORT" cle-de-test "$WORK/shop" > "$WORK/shop.log" 2>&1 &
PIDS+=($!)
export GESTION_TEST_SHOP="http://127.0.0.1:$SHOP_PORT/" GESTION_TEST_SHOP_KEY=cle-de-test GESTION_TEST_SHOP_DATA="$WORK/shop"

# (impression et e-mail : file CUPS et serveur SMTP locaux, ajoutés par la partie 002)

dotnet test "$ROOT/tests/Tests.csproj" -c Release --no-build -nologo
