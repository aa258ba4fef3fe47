#!/bin/bash
# Sets this machine up for EvriTro's runs and tests under Mono; idempotent; not part of the product.
# Installs Mono and Xvfb, maps dns.example to this machine, makes a local CA and a dns.example certificate that Mono
# trusts, builds EvriTro, its tests and the stand-ins, puts the stand-ins beside each EvriTro.exe and starts the
# control stand-in on 127.0.0.1:443.
set -e
cd "$(dirname "$0")/.."
missing=""
for package in mono-devel ca-certificates-mono libgdiplus xvfb xauth openssl gcc; do dpkg -s $package >/dev/null 2>&1 || missing="$missing $package"; done
if [ -n "$missing" ]; then apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null; fi
grep -q '^127.0.0.1 dns.example$' /etc/hosts || echo '127.0.0.1 dns.example' >> /etc/hosts

out=stubs/out; mkdir -p $out
if [ ! -f $out/dns.example.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=EvriTro local test CA $(date +%s)" -keyout $out/ca.key -out $out/ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=dns.example" -keyout $out/dns.example.key -out $out/dns.example.csr 2>/dev/null
  printf 'subjectAltName=DNS:dns.example\nextendedKeyUsage=serverAuth\n' > $out/dns.example.ext
  openssl x509 -req -days 825 -in $out/dns.example.csr -CA $out/ca.crt -CAkey $out/ca.key -CAcreateserial -extfile $out/dns.example.ext -out $out/dns.example.crt 2>/dev/null
  # The same certificate for the tests' own TLS node, in the PKCS#12 form that Mono can read.
  openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:evritro -inkey $out/dns.example.key -in $out/dns.example.crt -out $out/dns.example.p12
fi
# One bundle for the machine holds every checkout's CA: cert-sync --user drops the certificates its file lacks, and
# the control stand-in on 443 may be another checkout's.
bundle=$HOME/.local/share/evritro-test-ca.crt; mkdir -p "$(dirname $bundle)"
grep -qF "$(sed -n 6p $out/ca.crt)" $bundle 2>/dev/null || cat $out/ca.crt >> $bundle
cert-sync --user $bundle >/dev/null

dotnet build -v q -nologo EvriTro.csproj
dotnet build -v q -nologo tests/EvriTro.Tests.csproj
dotnet build -v q -nologo stubs/control -o $out/control
gcc -shared -fPIC -O2 -o $out/libuser32.so stubs/user32.c
for exe in bin/*/net48/EvriTro.exe tests/bin/*/net48/EvriTro.exe; do
  folder=$(dirname "$exe"); cp $out/libuser32.so "$folder/"
  mkdir -p "$folder/engine"; cp stubs/mihomo.sh "$folder/engine/mihomo.exe"
done

if ! (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then
  nohup dotnet $out/control/Control.dll --contentRoot "$PWD/stubs/control" > $out/control.log 2>&1 &
  echo $! > $out/control.pid
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.2; done
fi
