#!/usr/bin/env bash
# Arranca (o crea) un clúster UTF-8 de PostgreSQL 15 que escucha en 127.0.0.1:5432, con
# confianza para 127.0.0.1: las pruebas entran como "postgres" sin contraseña (BBDD.txt, README).
set -euo pipefail
if ! pg_lsclusters -h 2>/dev/null | grep -q '^15 main'; then
  pg_createcluster --locale C.UTF-8 --encoding UTF8 15 main >/dev/null
fi
conf=/etc/postgresql/15/main
grep -q '^host all all 127.0.0.1/32 trust' "$conf/pg_hba.conf" || \
  sed -i '1i host all all 127.0.0.1/32 trust' "$conf/pg_hba.conf"
sed -i "s/^#\?listen_addresses.*/listen_addresses = '127.0.0.1'/" "$conf/postgresql.conf"
pg_ctlcluster 15 main status >/dev/null 2>&1 && pg_ctlcluster 15 main reload || pg_ctlcluster 15 main start
for _ in $(seq 1 30); do pg_isready -h 127.0.0.1 -p 5432 -q && exit 0; sleep 1; done
echo "PostgreSQL no arranca" >&2; exit 1
