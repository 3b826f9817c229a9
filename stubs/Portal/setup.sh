#!/usr/bin/env bash
# Makes the portal stand-in reachable as https://pridatro.example on this machine; run as root once.
# Needs openssl and, for Mono to trust the certificate, Debian's ca-certificates-mono.
set -euo pipefail
crt=/usr/local/share/ca-certificates/pridatro.example.crt
key=/etc/ssl/private/pridatro.example.key
mkdir -p "$(dirname "$key")"
if [ ! -f "$crt" ] || [ ! -f "$key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=pridatro.example" \
    -addext "subjectAltName=DNS:pridatro.example" -keyout "$key" -out "$crt"
  update-ca-certificates
fi
# The setting that points the client's fixed origin at this machine.
grep -q "[[:space:]]pridatro\.example\([[:space:]]\|$\)" /etc/hosts || echo "127.0.0.1 pridatro.example" >> /etc/hosts
