#!/usr/bin/env bash
# Stands in for the user's card reader: installs pcscd and vsmartcard-vpcd (Debian) when missing and
# starts pcscd when it is not running. vpcd gives the readers "Virtual PCD 00 00" and "Virtual PCD 00 01";
# the card in the first one is stubs/tarjeta_virtual.py, connected to 127.0.0.1:35963.
set -e
if ! command -v pcscd >/dev/null || [ ! -e /usr/lib/pcsc/drivers/serial/libifdvpcd.so ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y pcscd vsmartcard-vpcd
fi
if ! pgrep -x pcscd >/dev/null; then
  pcscd
fi
