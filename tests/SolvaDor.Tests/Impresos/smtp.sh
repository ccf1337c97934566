#!/usr/bin/env bash
# Servidor SMTP de verdad (OpenSMTPD, de los paquetes de Debian) en 127.0.0.1:2525 para las pruebas
# de correo: todo lo que recibe lo entrega en el Maildir $SOLVADOR_SMTP_MAILDIR (por defecto
# /tmp/solvador-smtp/Maildir), de donde la prueba lo vuelve a leer. Lo llama .ci/run.
set -euo pipefail

PUERTO="${SOLVADOR_SMTP_PORT:-2525}"
MAILDIR="${SOLVADOR_SMTP_MAILDIR:-/tmp/solvador-smtp/Maildir}"
CONF=/tmp/solvador-smtp/smtpd.conf

if ! command -v smtpd >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get install -y -qq --no-install-recommends opensmtpd >/dev/null 2>&1 \
    || { apt-get update -qq && apt-get install -y -qq --no-install-recommends opensmtpd >/dev/null; }
fi

# smtpd no entrega a root: el buzón es de un usuario del sistema para esto.
id solvadorcorreo >/dev/null 2>&1 || useradd --system --no-create-home --shell /usr/sbin/nologin solvadorcorreo
mkdir -p "$MAILDIR"/{new,cur,tmp}
chown -R solvadorcorreo "$MAILDIR"
cat > "$CONF" <<CONF
listen on 127.0.0.1 port $PUERTO
table todos { "@" = "solvadorcorreo" }
action "buzon" maildir "$MAILDIR" virtual <todos>
match from any for any action "buzon"
CONF
chmod 600 "$CONF"

smtpd -n -f "$CONF" >/dev/null 2>&1
# Si ya hay uno escuchando en el puerto, se deja.
if ! (exec 3<>"/dev/tcp/127.0.0.1/$PUERTO") 2>/dev/null; then
  smtpd -f "$CONF"
  for _ in $(seq 1 50); do
    (exec 3<>"/dev/tcp/127.0.0.1/$PUERTO") 2>/dev/null && break
    sleep 0.1
  done
fi
echo "SMTP de pruebas en 127.0.0.1:$PUERTO, buzón $MAILDIR"
