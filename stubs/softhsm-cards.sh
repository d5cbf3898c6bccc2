#!/usr/bin/env bash
# Stand-in for the smart card and its vendor driver, no part of the product: SoftHSM2 (a real
# PKCS#11 token from Debian's softhsm2). Run as root, it (re)creates two tokens, ImzaKart1 and
# ImzaKart2 (user PIN 1234), each with an RSA key pair and a self-signed X.509 certificate under
# the same CKA_ID (ImzaKart2 with a second such pair, as cards that carry several), and links
# SoftHSM's library at a driver name that the service's scan probes.
set -e
lib=/usr/lib/softhsm/libsofthsm2.so
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
rm -rf /var/lib/softhsm/tokens && mkdir -p /var/lib/softhsm/tokens
for n in 1 2; do
    softhsm2-util --init-token --free --label "ImzaKart$n" --so-pin 87654321 --pin 1234
done
for pair in 1:1 2:2 2:3; do
    card=ImzaKart${pair%:*} n=${pair#*:}
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$card" \
        -keyout "$tmp/key$n.pem" -outform DER -out "$tmp/cert$n.der" 2>/dev/null
    softhsm2-util --import "$tmp/key$n.pem" --token "$card" --label "anahtar$n" --id "0$n" --pin 1234
    pkcs11-tool --module "$lib" --token-label "$card" --login --pin 1234 \
        --write-object "$tmp/cert$n.der" --type cert --id "0$n" --label "sertifika$n"
done
ln -sf "$lib" /usr/local/lib/libetpkcs11.so
