#!/usr/bin/env bash
# One-time setup for the bridge stand-in (run as root): Debian's OpenSSH server, *.localhost
# name resolution, a local CA that this machine trusts, and the stand-in's SSH host key.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data="$here/.local"
# One CA per checkout, trusted under its own name, so that several checkouts on one machine
# (a clean clone for CI beside a working copy) keep their stand-ins trusted.
id=$(echo "$here" | md5sum | cut -c1-8)
mkdir -p "$data" /run/sshd

if [ ! -x /usr/sbin/sshd ] || ! grep -q myhostname /etc/nsswitch.conf; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends openssh-server libnss-myhostname >/dev/null
fi
# libnss-myhostname resolves <name>.localhost to loopback; add it where the package did not.
grep -q '^hosts:.*myhostname' /etc/nsswitch.conf || sed -i 's/^hosts:\s*files/& myhostname/' /etc/nsswitch.conf

if [ ! -f "$data/ca.key" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$data/ca.key" -out "$data/ca.crt" \
        -subj "/CN=Bridge Stand-in Local CA $id" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
fi
cp "$data/ca.crt" "/usr/local/share/ca-certificates/bridge-standin-ca-$id.crt"
update-ca-certificates >/dev/null

[ -f "$data/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N "" -f "$data/ssh_host_ed25519_key"
echo "Stand-in setup done: $data"
