#!/usr/bin/env bash
# Stand-in for the game's status server: setup on this machine (run as root).
# Makes a certificate for the host in ServerStatusClient.Endpoint, adds it to the system and Mono
# trust stores (update-ca-certificates, cert-sync) and maps the host to 127.0.0.1 in /etc/hosts.
# Safe to run again: each step says whether it changed anything.
set -euo pipefail

host=status.gameserver.example
dir=/var/lib/gartenix-status-stand-in
trusted=/usr/local/share/ca-certificates/gartenix-status-stand-in.crt

mkdir -p "$dir"
if [[ -f $dir/cert.pem && -f $dir/key.pem ]] \
    && openssl x509 -in "$dir/cert.pem" -noout -checkend 86400 -ext subjectAltName \
        | grep -Eq "DNS:$host(,|\$)"; then
    echo "unchanged: certificate $dir/cert.pem for $host"
else
    openssl req -x509 -newkey rsa:2048 -sha256 -days 365 -nodes -subj "/CN=$host" \
        -addext "subjectAltName=DNS:$host" -addext "extendedKeyUsage=serverAuth" \
        -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
    chmod 600 "$dir/key.pem"
    echo "created: certificate $dir/cert.pem and key $dir/key.pem for $host"
fi

if cmp -s "$dir/cert.pem" "$trusted"; then
    echo "unchanged: $trusted"
else
    cp "$dir/cert.pem" "$trusted"
    echo "added: $trusted (system trust store)"
    update-ca-certificates
fi
# Debian's ca-certificates-mono hook already runs cert-sync; this run covers machines without it.
# cert-sync makes Mono's store match the list it is given, so it gets the whole system bundle.
echo "Mono trust store (cert-sync):"
cert-sync /etc/ssl/certs/ca-certificates.crt

if grep -Eq "^[[:space:]]*127\.0\.0\.1[[:space:]]+([^#]*[[:space:]])?$host([[:space:]]|$)" /etc/hosts; then
    echo "unchanged: /etc/hosts maps $host to 127.0.0.1"
elif grep -Eq "^[^#]*[[:space:]]$host([[:space:]]|$)" /etc/hosts; then
    echo "refused: /etc/hosts already maps $host elsewhere; remove that line and run again" >&2
    exit 1
else
    [[ -z $(tail -c 1 /etc/hosts) ]] || echo >> /etc/hosts
    echo "127.0.0.1 $host" >> /etc/hosts
    echo "added: '127.0.0.1 $host' to /etc/hosts"
fi
