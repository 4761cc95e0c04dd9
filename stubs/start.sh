#!/usr/bin/env bash
# Starts the stand-ins for the official service (https://app.service-host.example) and a custom OpenAI-compatible
# API (stubs/service), after installing what they need, trusting their certificate and mapping the host name to
# 127.0.0.1. Run as root; running it again restarts the service. Log, pid and certificate live in stubs/service/run/.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=$here/service/run
host=app.service-host.example
port=5055
key=sk-standin-test-key

missing=()
for package in openssl ca-certificates ca-certificates-mono curl mono-devel; do
  dpkg-query -W -f='${Status}' "$package" 2>/dev/null | grep -q "ok installed" || missing+=("$package")
done
if ((${#missing[@]})); then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

# A small authority signs the host's certificate; system and Mono trust the authority (ca-certificates-mono syncs it).
mkdir -p "$run"
if [ ! -f "$run/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=TranslatorTool stand-in CA" \
    -keyout "$run/ca.key" -out "$run/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$host" -keyout "$run/server.key" -out "$run/server.csr" 2>/dev/null
  openssl x509 -req -in "$run/server.csr" -CA "$run/ca.crt" -CAkey "$run/ca.key" -CAcreateserial -days 825 -out "$run/server.crt" \
    -extfile <(printf 'subjectAltName=DNS:%s\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' "$host") 2>/dev/null
fi
trusted=/usr/local/share/ca-certificates/translatortool-standin.crt
if ! cmp -s "$run/ca.crt" "$trusted"; then
  # Mono's store files an authority under its subject, which a renewed one shares: within one sync, dropping the earlier
  # authority deletes the renewed one's file, so the earlier one goes in a sync of its own first.
  rm -f "$trusted"
  update-ca-certificates >/dev/null 2>&1
  cp "$run/ca.crt" "$trusted"
  update-ca-certificates >/dev/null 2>&1
fi
grep -Eq "^127\.0\.0\.1[[:space:]]+$host\$" /etc/hosts || echo "127.0.0.1 $host" >>/etc/hosts

# Stop the previous instance, checking the pid is still ours.
if [ -f "$run/service.pid" ]; then
  old=$(cat "$run/service.pid")
  if grep -qs ServiceStandIn "/proc/$old/cmdline"; then
    kill "$old"
    while kill -0 "$old" 2>/dev/null; do sleep 0.2; done
  fi
  rm -f "$run/service.pid"
fi

# The installer that the update stand-in serves: a managed program, which Mono starts as Windows would start setup.exe.
mcs -nologo -out:"$here/service/data/setup.exe" "$here/installer/Installer.cs"
dotnet build "$here/service/ServiceStandIn.csproj" -c Release -o "$run/bin" --nologo -v q >"$run/build.log" 2>&1 || { cat "$run/build.log"; exit 1; }
setsid nohup dotnet "$run/bin/ServiceStandIn.dll" --data "$here/service/data" --cert "$run/server.crt" --cert-key "$run/server.key" \
  --port "$port" --api-key "$key" >"$run/service.log" 2>&1 </dev/null &
pid=$!
echo "$pid" >"$run/service.pid"

for _ in $(seq 120); do
  if curl -sf -o /dev/null "https://$host/notices.php" &&
    [ "$(curl -s -o /dev/null -w '%{http_code}' -X POST "http://127.0.0.1:$port/v1/chat/completions")" = 401 ]; then
    echo "Official service stand-in: https://$host (data: $here/service/data, log: $run/service.log)"
    echo "Custom API stand-in: http://127.0.0.1:$port/v1  key: $key"
    exit 0
  fi
  kill -0 "$pid" 2>/dev/null || break
  sleep 0.5
done
echo "The stand-in service did not answer; its log:" >&2
tail -n 40 "$run/service.log" >&2
exit 1
