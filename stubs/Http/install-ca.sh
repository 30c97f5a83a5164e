#!/bin/sh
# Makes this machine trust the HTTP stand-in's certificate authority (ca/rccp-standin-ca.crt, made on
# the stand-in's first start, or here with --ca-only): copies it to /usr/local/share/ca-certificates/
# and runs update-ca-certificates, whose ca-certificates-mono hook syncs Mono's store. Run as root.
set -e
here=$(cd "$(dirname "$0")" && pwd)
crt="$here/ca/rccp-standin-ca.crt"
if [ ! -f "$crt" ]; then
  dotnet "$here/bin/Debug/net10.0/Http.dll" --ca-only
fi
cp "$crt" /usr/local/share/ca-certificates/rccp-standin-ca.crt
update-ca-certificates --fresh
