#!/usr/bin/env bash
# Stands in for the management server's certificate: makes a self-signed certificate for 127.0.0.1 (SAN IP:127.0.0.1),
# has the system (update-ca-certificates) and Mono (cert-sync) trust it, and writes the PEM pair the server loads
# (stubs/KodoServer/cert/server.crt and server.key). Idempotent: an existing valid certificate is kept.
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/cert"
crt="$dir/server.crt"; key="$dir/server.key"
trusted=/usr/local/share/ca-certificates/kodo-stub-127.0.0.1.crt
machine=/usr/local/share/kodo-stub-cert
mkdir -p "$dir"
# One pair per machine, so that checkouts side by side do not replace each other's trusted certificate.
if [ -s "$machine/server.crt" ] && [ -s "$machine/server.key" ] && ! cmp -s "$machine/server.crt" "$crt"; then
    cp "$machine/server.crt" "$machine/server.key" "$dir/"
fi
if ! [ -s "$crt" ] || ! [ -s "$key" ] || ! openssl x509 -in "$crt" -noout -checkend 86400 >/dev/null 2>&1; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout "$key" -out "$crt" \
        -subj "/CN=127.0.0.1" -addext "subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=digitalSignature,keyEncipherment,keyCertSign" \
        -addext "extendedKeyUsage=serverAuth" >/dev/null 2>&1
    chmod 644 "$key"
fi
mkdir -p "$machine" && cp "$crt" "$key" "$machine/"
if ! cmp -s "$crt" "$trusted"; then
    mkdir -p "$(dirname "$trusted")"
    cp "$crt" "$trusted"
    update-ca-certificates >/dev/null
fi
if command -v cert-sync >/dev/null; then
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
fi
echo "$crt"
