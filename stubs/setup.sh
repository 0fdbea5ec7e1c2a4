#!/usr/bin/env bash
# Machine setup for building and running the launcher here, run as root and safe to run again:
# Mono and Xvfb from Debian, the two game hosts on this machine, and a self-signed certificate for
# them (kept out of git) that the system and Mono trust.
set -euo pipefail
need=""; for p in mono-devel ca-certificates-mono xvfb; do dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"; done
if [ -n "$need" ]; then apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null; fi
grep -q "dorverix.example" /etc/hosts || echo "127.0.0.1 dorverix.example s2.dorverix.example" >> /etc/hosts
crt=/usr/local/share/ca-certificates/dorverix-example.crt key=/etc/ssl/private/dorverix-example.key
if [ ! -s "$crt" ] || [ ! -s "$key" ]; then
  mkdir -p "$(dirname "$key")"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=dorverix.example" \
    -addext "subjectAltName=DNS:dorverix.example,DNS:s2.dorverix.example" -keyout "$key" -out "$crt" 2>/dev/null
  update-ca-certificates >/dev/null
fi
