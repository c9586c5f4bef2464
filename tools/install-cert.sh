#!/usr/bin/env bash
# Puts a self-signed certificate for localhost, with its private key, into Mono's machine store,
# where UcmaConnector looks for the application server's certificate (session parameters
# AppServer.FQDN=localhost and AppServer.CertIssuer=localhost). Does nothing when one is there.
set -euo pipefail
store=/usr/share/.mono/certs
if ls "$store/MY"/*.cer >/dev/null 2>&1; then exit 0; fi
work=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -keyout "$work/key.pem" -out "$work/cert.pem" -days 3650 -subj "/CN=localhost" 2>/dev/null
# Mono reads a PFX only with the legacy encryption.
openssl pkcs12 -export -in "$work/cert.pem" -inkey "$work/key.pem" -out "$work/cert.pfx" -passout pass:uccproxy \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c -m -p uccproxy My "$work/cert.pfx" >/dev/null
# X509Store(StoreLocation.LocalMachine) opens the store named MY, certmgr writes to My.
mkdir -p "$store/MY"
openssl x509 -in "$work/cert.pem" -outform DER -out "$store/MY/localhost.cer"
rm -rf "$work"
