#!/usr/bin/env bash
# Sets up this machine in place of the outside world the helper needs; run as root, as often as
# wanted: the packages, the portal's two host names pointed at this machine, a test CA and server
# certificate that Mono trusts, CUPS with the receipt printer's stand-in queue "Bonprinter"
# (cups-pdf: printed tickets land in ~/PDF), and the print-portal stand-in on https://127.0.0.1:443.
set -euo pipefail
cd "$(dirname "$0")"

packages=(mono-complete libgdiplus cups printer-driver-cups-pdf xvfb openssl curl ca-certificates)
if ! dpkg -s "${packages[@]}" >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update
  apt-get install -y "${packages[@]}"
fi

for host in test.print-portal.example print-portal.example; do
  grep -Eq "^127\.0\.0\.1[[:space:]]+$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done

# The certificates live outside the repository; the CA joins the system store, and
# update-ca-certificates hands it on to Mono's store as well.
certs=/etc/evvaria-print-portal
if [ ! -f "$certs/server.crt" ]; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=EvvaRia test CA" \
    -keyout "$certs/ca.key" -out "$certs/ca.crt"
  openssl req -newkey rsa:2048 -nodes -subj "/CN=print-portal.example" \
    -keyout "$certs/server.key" -out "$certs/server.csr"
  printf 'subjectAltName=DNS:print-portal.example,DNS:test.print-portal.example\nextendedKeyUsage=serverAuth\n' > "$certs/server.ext"
  openssl x509 -req -in "$certs/server.csr" -CA "$certs/ca.crt" -CAkey "$certs/ca.key" -CAcreateserial \
    -days 825 -extfile "$certs/server.ext" -out "$certs/server.crt"
fi
if ! cmp -s "$certs/ca.crt" /usr/local/share/ca-certificates/evvaria-test-ca.crt; then
  cp "$certs/ca.crt" /usr/local/share/ca-certificates/evvaria-test-ca.crt
  update-ca-certificates
fi

pgrep -x cupsd >/dev/null || cupsd
until lpstat -r >/dev/null 2>&1; do sleep 0.5; done
lpadmin -p Bonprinter -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd

dotnet build PrintPortal -c Release -o PrintPortal/bin/portal
pkill -f PrintPortal/bin/portal/PrintPortal.dll || true
ASPNETCORE_Kestrel__Certificates__Default__Path="$certs/server.crt" \
ASPNETCORE_Kestrel__Certificates__Default__KeyPath="$certs/server.key" \
  setsid nohup dotnet "$PWD/PrintPortal/bin/portal/PrintPortal.dll" --urls https://127.0.0.1:443 \
  > /tmp/print-portal.log 2>&1 < /dev/null &
for _ in $(seq 60); do
  curl -sf https://test.print-portal.example/counter/agents >/dev/null && exit 0
  sleep 1
done
echo "The print-portal stand-in did not answer; see /tmp/print-portal.log" >&2
exit 1
