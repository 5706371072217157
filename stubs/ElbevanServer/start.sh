#!/usr/bin/env bash
# Starts the Elbevan Server's stand-in on HTTPS with a localhost certificate that this machine
# trusts (Mono's store follows update-ca-certificates). Arguments go to the server, for example:
#   bash stubs/ElbevanServer/start.sh --urls https://localhost:5443 --invites demo --files served
set -e
here=$(cd "$(dirname "$0")" && pwd)
# Mono's store keeps certificates by subject, so each new one gets a subject of its own.
if [ ! -f "$here/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost/O=Elbevan stand-in $(date +%s%N)" \
    -addext subjectAltName=DNS:localhost -keyout "$here/key.pem" -out "$here/cert.pem" 2>/dev/null
  cp "$here/cert.pem" /usr/local/share/ca-certificates/elbevan-stand-in.crt
  update-ca-certificates >/dev/null 2>&1
fi
exec dotnet run --project "$here" -- \
  --Kestrel:Certificates:Default:Path="$here/cert.pem" --Kestrel:Certificates:Default:KeyPath="$here/key.pem" "$@"
