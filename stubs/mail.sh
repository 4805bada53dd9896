#!/usr/bin/env bash
# Stand-in for the mail server SCIDEmailSender sends PINs through: Debian's aiosmtpd (package python3-aiosmtpd) on
# 127.0.0.1:2525 (smtp_host/smtp_port in config.json), with STARTTLS, keeping each message in the Maildir
# /tmp/telrarix-mail/maildir (new mail in its new/ folder). Its self-signed certificate, for localhost, is made and added to
# this machine's trusted certificates here. Run as root.
set -euo pipefail
dir=/tmp/telrarix-mail
mkdir -p "$dir"
if [ ! -f /usr/local/share/ca-certificates/telrarix-mail.crt ] || [ ! -f "$dir/key.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost,IP:127.0.0.1 -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
  cp "$dir/cert.pem" /usr/local/share/ca-certificates/telrarix-mail.crt
  update-ca-certificates >/dev/null
fi
pkill -f "aiosmtpd -n -l 127.0.0.1:2525" || true
nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 --tlscert "$dir/cert.pem" --tlskey "$dir/key.pem" \
  -c aiosmtpd.handlers.Mailbox "$dir/maildir" >"$dir/server.log" 2>&1 &
for _ in $(seq 1 20); do (echo > /dev/tcp/127.0.0.1/2525) 2>/dev/null && exit 0; sleep 0.5; done
echo "mail stand-in did not start" >&2; exit 1
