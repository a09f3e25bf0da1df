#!/usr/bin/env bash
# Installiert, was die Tests brauchen (Debian-Pakete, nur wenn sie fehlen), baut alles und führt jeden Test aus.
set -euo pipefail
cd "$(dirname "$0")/.."

PAKETE=(
  openssh-server openssh-client
  dante-server tinyproxy netcat-openbsd passwd
  krb5-kdc krb5-admin-server krb5-user
  lighttpd lighttpd-mod-webdav lighttpd-mod-openssl openssl
  putty-tools
  dbus-daemon gnome-keyring libsecret-tools xdg-utils desktop-file-utils
  python3-flask-cors
  xvfb x11-utils xauth curl
  proftpd-core proftpd-mod-crypto ftp-proxy
)

fehlend=()
for paket in "${PAKETE[@]}"; do
  dpkg-query -W -f='${Status}' "$paket" 2>/dev/null | grep -q 'install ok installed' || fehlend+=("$paket")
done
if [ ${#fehlend[@]} -gt 0 ]; then
  SUDO=""; [ "$(id -u)" -eq 0 ] || SUDO="sudo"
  $SUDO apt-get update
  DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y --no-install-recommends "${fehlend[@]}"
fi

dotnet build WellavikRemote.sln -c Release
dotnet test WellavikRemote.sln -c Release --no-build --logger "console;verbosity=normal"
