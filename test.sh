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

# Impression : la file CUPS « Ticket » (cups-pdf) fait de chaque travail un PDF dans $WORK/prn, que les tests
# relisent avec pdftotext ; cupsd est démarré ici s'il ne tourne pas déjà (et arrêté à la fin dans ce cas).
PRINTER=Ticket
mkdir -p "$WORK/prn" && chmod 777 "$WORK/prn"
if ! lpstat -r 2>/dev/null | grep -q "scheduler is running"; then
    cupsd -f > "$WORK/cupsd.log" 2>&1 &
    PIDS+=($!)
    for _ in $(seq 50); do lpstat -r 2>/dev/null | grep -q "scheduler is running" && break; sleep 0.2; done
fi
printf 'Out %s\nAnonDirName %s\nLabel 2\nUserUMask 0000\n' "$WORK/prn" "$WORK/prn" > "/etc/cups/cups-pdf-$PRINTER.conf"
lpadmin -p "$PRINTER" -E -v "cups-pdf:/$PRINTER" -m lsb/usr/cups-pdf/CUPS-PDF_noopt.ppd 2>/dev/null

# E-mail : le serveur SMTP local d'aiosmtpd (python3 de Debian), qui range chaque message reçu dans le Maildir $WORK/mail
SMTP_PORT=${SMTP_PORT:-58025}
/usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$SMTP_PORT" -c aiosmtpd.handlers.Mailbox "$WORK/mail" > "$WORK/smtp.log" 2>&1 &
PIDS+=($!)
for _ in $(seq 50); do (echo > "/dev/tcp/127.0.0.1/$SMTP_PORT") 2>/dev/null && break; sleep 0.2; done
export GESTION_TEST_PRINTER="$PRINTER" GESTION_TEST_PRINTER_OUT="$WORK/prn" GESTION_TEST_SMTP_PORT="$SMTP_PORT" GESTION_TEST_MAILDIR="$WORK/mail"

xvfb-run -a dotnet test "$ROOT/tests/Tests.csproj" -c Release --no-build -nologo
