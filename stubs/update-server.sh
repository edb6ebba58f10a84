#!/usr/bin/env bash
# Stand-in for the update server behind UpdateEngine.Origin: points the Origin's host at this
# machine, makes (once, outside the repo) a local CA and a certificate for that host, trusts the
# CA for Mono, then builds and runs stubs/UpdateServer on the given release folder.
set -euo pipefail
[ $# -eq 1 ] || { echo "usage: $0 <release-folder>" >&2; exit 2; }
release=$(realpath "$1")
here=$(cd "$(dirname "$0")" && pwd)
host=$(sed -n 's|.*const string Origin = "https://\([^"/:]*\)".*|\1|p' "$here/../src/UpdateEngine.cs")
certs="$HOME/.update-server/$host"
mkdir -p "$certs"
cd "$certs"
if [ ! -f server.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Update stand-in CA" -keyout ca.key -out ca.crt
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$host" -keyout server.key -out server.csr
  printf 'subjectAltName=DNS:%s\nextendedKeyUsage=serverAuth\n' "$host" > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -extfile server.ext -out server.crt
  # Mono 6.8 cannot read OpenSSL 3's default PKCS#12 encryption.
  openssl pkcs12 -export -legacy -passout pass: -inkey server.key -in server.crt -out server.pfx
fi
cert-sync --user ca.crt
grep -qE "^127\.0\.0\.1[[:space:]]+$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
dotnet build "$here/UpdateServer/UpdateServer.csproj" -nologo -v q
exec mono "$here/UpdateServer/bin/Debug/net48/UpdateServer.exe" "$release" "$certs/server.pfx"
