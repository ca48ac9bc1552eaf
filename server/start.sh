#!/usr/bin/env bash
# Installs prosody when missing, writes its config, registers alice, bob and carol at localhost (password
# "secret") and starts it on 127.0.0.1:5222 unless it listens.
set -e
here=$(cd "$(dirname "$0")" && pwd)
data="$here/.data"
conf="$data/prosody.cfg.lua"
listening() { (exec 3<>/dev/tcp/127.0.0.1/5222) 2>/dev/null; }
if ! command -v prosody >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq prosody >/dev/null
fi
mkdir -p "$data/certs"
cat > "$conf" <<CFG
run_as_root = true
interfaces = { "127.0.0.1" }
c2s_ports = { 5222 }
s2s_ports = { }
c2s_require_encryption = false
allow_unencrypted_plain_auth = true
authentication = "internal_plain"
modules_enabled = { "roster", "saslauth", "disco", "vcard_legacy", "pep", "ping", "presence" }
data_path = "$data"
pidfile = "$data/prosody.pid"
log = { info = "$data/prosody.log" }
VirtualHost "localhost"
CFG
for user in alice bob carol; do
  prosodyctl --config "$conf" register "$user" localhost secret
done
if ! listening; then
  nohup prosody --config "$conf" >>"$data/prosody.out" 2>&1 &
  for _ in $(seq 50); do listening && exit 0; sleep 0.2; done
  echo "prosody did not start: see $data/prosody.log" >&2
  exit 1
fi
