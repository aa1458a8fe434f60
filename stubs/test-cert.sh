#!/usr/bin/env bash
# Stand-in for the signer's USB token: a self-signed RSA certificate and key, put into
# .NET's store for StoreName.My of StoreLocation.CurrentUser on Linux. Prints its serial.
set -e
dir=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=DoiChieuTT12 Test" -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
store="$HOME/.dotnet/corefx/cryptography/x509stores/my"
mkdir -p "$store"
serial=$(openssl x509 -noout -serial -in "$dir/cert.pem" | cut -d= -f2)
openssl pkcs12 -export -inkey "$dir/key.pem" -in "$dir/cert.pem" -passout pass: -out "$store/$serial.pfx"
rm -r "$dir"
echo "$serial"
