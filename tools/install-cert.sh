#!/usr/bin/env bash
# Puts a self-signed certificate for localhost, with its private key, into Mono's machine store,
# where UcmaConnector looks for the application server's certificate (session parameters
# AppServer.FQDN=localhost and AppServer.CertIssuer=localhost). Does nothing when one is there.
set -euo pipefail
store=/usr/share/.mono/certs
if ls "$store/MY"/*.cer >/dev/null 2>&1; then exit 0; fi
work=$(mktemp -d)
# Mono pads each private-key component to full size, and BoringSSL refuses a non-minimal integer, so take a key without a short one.
while :; do
  openssl genrsa -traditional -out "$work/key.pem" 2048 2>/dev/null
  read -r -a len <<<"$(openssl asn1parse -in "$work/key.pem" | sed -n 's/.* l= *\([0-9]*\) prim: INTEGER.*/\1/p' | tr '\n' ' ')"
  if (( len[3] >= 256 && len[4] >= 128 && len[5] >= 128 && len[6] >= 128 && len[7] >= 128 && len[8] >= 128 )); then break; fi
done
openssl req -x509 -new -key "$work/key.pem" -out "$work/cert.pem" -days 3650 -subj "/CN=localhost"
# Mono reads a PFX only with the legacy encryption.
openssl pkcs12 -export -in "$work/cert.pem" -inkey "$work/key.pem" -out "$work/cert.pfx" -passout pass:uccproxy \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c -m -p uccproxy My "$work/cert.pfx" >/dev/null
# X509Store(StoreLocation.LocalMachine) opens the store named MY, certmgr writes to My.
mkdir -p "$store/MY"
openssl x509 -in "$work/cert.pem" -outform DER -out "$store/MY/localhost.cer"
rm -rf "$work"
