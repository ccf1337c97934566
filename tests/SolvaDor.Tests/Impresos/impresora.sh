#!/usr/bin/env bash
# Impresora de pruebas: CUPS con cups-pdf (paquetes de Debian). La cola "PDF" deja cada trabajo
# como PDF en $HOME/PDF del usuario que imprime; la prueba de impresión directa (lp) lo lee de ahí.
# Lo llama .ci/run.
set -euo pipefail

export DEBIAN_FRONTEND=noninteractive
faltan=()
for p in cups cups-client printer-driver-cups-pdf; do
  dpkg -s "$p" >/dev/null 2>&1 || faltan+=("$p")
done
if [ ${#faltan[@]} -gt 0 ]; then
  apt-get install -y -qq --no-install-recommends "${faltan[@]}" >/dev/null 2>&1 \
    || { apt-get update -qq && apt-get install -y -qq --no-install-recommends "${faltan[@]}" >/dev/null; }
fi

# lpstat -r sale con 0 aunque el planificador no corra: se mira lo que dice.
corre() { lpstat -r 2>/dev/null | grep -q "is running"; }
if ! corre; then
  /usr/sbin/cupsd
  for _ in $(seq 1 50); do corre && break; sleep 0.1; done
fi
if ! lpstat -p PDF >/dev/null 2>&1; then
  lpadmin -p PDF -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_noopt.ppd -E 2>/dev/null
fi
echo "Impresora de pruebas: cola PDF (cups-pdf), salida en \$HOME/PDF"
