#!/bin/sh
# Stand-in for Keen's update site, part 2 of 2 (see serve.py). Not part of Keen.
# Makes a self-signed certificate for updates.example, points updates.example at 127.0.0.1 in
# /etc/hosts and adds the certificate to the system's trusted certificates (update-ca-certificates),
# which .NET on Linux reads. Needs root. `trust.sh --undo` takes both out again.
#   KEEN_STUB_STATE   where the key and certificate are kept (default /var/tmp/keen-update-stub)
set -eu
STATE=${KEEN_STUB_STATE:-/var/tmp/keen-update-stub}
TRUSTED=/usr/local/share/ca-certificates/keen-update-stub.crt
HOSTS_LINE="127.0.0.1 updates.example"

if [ "${1:-}" = "--undo" ]; then
    grep -vx "$HOSTS_LINE" /etc/hosts > /tmp/hosts.$$ || true
    cat /tmp/hosts.$$ > /etc/hosts && rm -f /tmp/hosts.$$
    rm -f "$TRUSTED"
    update-ca-certificates --fresh > /dev/null
    exit 0
fi

mkdir -p "$STATE"
if [ ! -f "$STATE/updates.example.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=updates.example" \
        -addext "subjectAltName=DNS:updates.example,IP:127.0.0.1" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -keyout "$STATE/updates.example.key" -out "$STATE/updates.example.crt" 2> /dev/null
fi

# /etc/hosts is often a bind mount in containers, so it is appended to rather than replaced.
grep -qx "$HOSTS_LINE" /etc/hosts || echo "$HOSTS_LINE" >> /etc/hosts
cp "$STATE/updates.example.crt" "$TRUSTED"
update-ca-certificates > /dev/null
echo "updates.example -> 127.0.0.1, certificate trusted: $STATE/updates.example.crt"
