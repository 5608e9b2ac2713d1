#!/usr/bin/env bash
# Host set-up for building, running and testing CaldaVia on Linux (stand-in for the Windows PC with
# the card printer and the PC/SC encoder): installs what is missing from Debian's packages and
# starts cupsd (with the CardPrinter queue) and pcscd (with vpcd's readers), each only when not running.
set -e
need=()
for pkg in pcscd vsmartcard-vpcd libgdiplus cups cups-client cups-bsd procps; do
  dpkg -s "$pkg" >/dev/null 2>&1 || need+=("$pkg")
done
if [ ${#need[@]} -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq --no-install-recommends "${need[@]}" >/dev/null
fi

pgrep -x cupsd >/dev/null || cupsd
for _ in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
lpstat -p CardPrinter >/dev/null 2>&1 || lpadmin -p CardPrinter -E -v file:///dev/null

if ! pgrep -x pcscd >/dev/null; then
  pcscd
  sleep 1
fi
