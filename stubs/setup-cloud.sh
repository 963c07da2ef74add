#!/usr/bin/env bash
# One-time machine setup for the cloud services stand-in (stubs/CloudServer), run as root:
# maps the services' host names to 127.0.0.1, makes a certificate for them with Mono's makecert
# where Mono's HttpListener looks for port 443, and trusts it system-wide and in Mono's store.
# Running it again changes nothing.
set -euo pipefail
for host in cloud.services.example sit.services.example; do
    grep -qE "^127\.0\.0\.1[[:space:]]+$host\b" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
dir="$HOME/.config/.mono/httplistener"
if [ ! -f "$dir/443.cer" ] || [ ! -f "$dir/443.pvk" ]; then
    mkdir -p "$dir"
    # A 2048-bit key made first (makecert's own is 1024-bit, which OpenSSL clients such as curl refuse).
    openssl genrsa 2048 2>/dev/null | openssl rsa -outform PVK -pvk-none -out "$dir/443.pvk" 2>/dev/null
    makecert -r -n "CN=*.services.example" -sv "$dir/443.pvk" "$dir/443.cer" >/dev/null
fi
crt=/usr/local/share/ca-certificates/torritix-cloud-standin.crt
if ! cmp -s <(openssl x509 -inform DER -in "$dir/443.cer") "$crt"; then
    openssl x509 -inform DER -in "$dir/443.cer" -out "$crt"
    update-ca-certificates >/dev/null 2>&1
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
