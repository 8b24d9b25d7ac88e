#!/bin/sh
# Stand-in setup for the outside servers: makes a certificate authority and one certificate for the stand-in host
# names, makes the system (curl) and Mono trust it, points the names at 127.0.0.1 in /etc/hosts, packs the stand-in
# addon, then builds stubs/server and starts it in the background (stubs/out/server.pid, stubs/out/server.log).
# Mono 6.8 opens a URL (Process.Start with UseShellExecute) only when the URL itself is found as a program on PATH, its
# xdg-open fallback never runs; so the sign-in page's one fixed address and the website's address are also made programs in stubs/out/bin that
# runs stubs/xdg-open. Put both folders on PATH for headless sign-in (printed at the end).
# Arguments go to the server, e.g. --version 9.9.9 (release offered), --require-assistant 9.9.9 (HTTP 426), --queue-seconds 5.
set -e
here=$(cd "$(dirname "$0")" && pwd); out=$here/out; mkdir -p "$out"
hosts="www.auction-assistant.example www.addon-downloads.example www.assistant-updates.example www.updates.example www.account-service.example www.ops-service.example"
if [ ! -f "$out/server.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=MELTATO stand-in CA" -keyout "$out/ca.key" -out "$out/ca.pem" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=www.auction-assistant.example" -keyout "$out/server.key" -out "$out/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$(echo $hosts | sed 's/\([^ ]*\)/DNS:\1/g; s/ /,/g')" > "$out/server.ext"
  openssl x509 -req -in "$out/server.csr" -CA "$out/ca.pem" -CAkey "$out/ca.key" -CAcreateserial -days 825 -sha256 -extfile "$out/server.ext" -out "$out/server.pem" 2>/dev/null
fi
cp "$out/ca.pem" /usr/local/share/ca-certificates/meltato-stand-in.crt && update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
for h in $hosts; do grep -q "[[:space:]]$h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts; done
for u in www.account-service.example/authorize www.auction-assistant.example; do
  mkdir -p "$(dirname "$out/bin/https:/$u")"; printf '#!/bin/sh\nexec "%s/xdg-open" https://%s\n' "$here" "$u" >"$out/bin/https:/$u"; chmod +x "$out/bin/https:/$u"
done
"$here/pack-addon.sh" >/dev/null
if [ -f "$out/server.pid" ] && kill "$(cat "$out/server.pid")" 2>/dev/null; then sleep 1; fi
dotnet build "$here/server" -c Release -o "$out/server" --nologo -v q >/dev/null
nohup dotnet "$out/server/StubServer.dll" --data "$out/data" --addon "$here/exports/addon" --setup "$(dirname "$here")/out/Setup.exe" \
  --cert "$out/server.pem" --key "$out/server.key" "$@" >"$out/server.log" 2>&1 &
echo $! >"$out/server.pid"
for i in $(seq 60); do curl -sf -o /dev/null https://www.auction-assistant.example/ && break; sleep 0.5; done
curl -sf -o /dev/null https://www.auction-assistant.example/ || { cat "$out/server.log"; exit 1; }
echo "stand-in servers running (pid $(cat "$out/server.pid"), log $out/server.log)"
echo "for headless sign-in: export PATH=$here:$out/bin:\$PATH"
echo "for the self-test:    export MELTATO_TEST_PLUGIN_SOURCE=$here/addon/MELTATO"
