#!/usr/bin/env bash
# Starts the RenviTec server stand-in on https://localhost:PORT (default 5443). The first time, it
# makes a self-signed certificate for localhost and adds it to this machine's trusted certificates
# (ca-certificates-mono passes it on to Mono).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-5443}
if [ ! -f "$here/localhost.pem" ]; then
  # Mono finds a trusted certificate by its subject, so each new one gets a subject of its own.
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/O=RenviTec server stand-in $(date +%s)/CN=localhost" -addext subjectAltName=DNS:localhost \
    -keyout "$here/localhost.key" -out "$here/localhost.pem" 2>/dev/null
  cp "$here/localhost.pem" /usr/local/share/ca-certificates/renvitec-localhost.crt
  update-ca-certificates >/dev/null
fi
exec dotnet run --project "$here" -- "$port" "$here/localhost.pem" "$here/localhost.key"
