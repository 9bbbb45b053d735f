#!/usr/bin/env bash
# Starts the service's hosts on loopback: Postfix (SMTP, port 25) and Dovecot (POP3, port 110)
# for the mail domain helpdesk.test, and the SQL Server stand-in (stubs/SqlServer, port 1433).
# Installs what is missing. Mail lands in /var/mail/helpdesk.test/<mailbox>/ (Maildir).
set -eu
cd "$(dirname "$0")/.."
MAILDIR=/var/mail/helpdesk.test
PASSWORD=helpdesk   # the password in App.config

if ! command -v postfix >/dev/null || ! command -v dovecot >/dev/null; then
  apt-get update
  echo "postfix postfix/main_mailer_type select No configuration" | debconf-set-selections
  DEBIAN_FRONTEND=noninteractive apt-get install -y postfix dovecot-pop3d
fi

mkdir -p $MAILDIR
chown mail:mail $MAILDIR
printf '%s\n' helpdesk support alice bob | sed 's|.*|&@helpdesk.test &/|' > /etc/postfix/helpdesk_mailboxes
cat > /etc/postfix/main.cf <<CF
compatibility_level = 3.6
myhostname = mail.helpdesk.test
inet_interfaces = loopback-only
inet_protocols = ipv4
mydestination =
mynetworks = 127.0.0.0/8
virtual_mailbox_domains = helpdesk.test
virtual_mailbox_base = $MAILDIR
virtual_mailbox_maps = texthash:/etc/postfix/helpdesk_mailboxes
virtual_uid_maps = static:8
virtual_gid_maps = static:8
virtual_minimum_uid = 8
maillog_file = /var/log/postfix.log
CF
postfix stop >/dev/null 2>&1 || true
postfix start > /var/log/postfix-start.log 2>&1

cat > /etc/dovecot/helpdesk.conf <<CF
protocols = pop3
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
first_valid_uid = 8
mail_location = maildir:$MAILDIR/%n
log_path = /var/log/dovecot.log
passdb {
  driver = static
  args = password=$PASSWORD
}
userdb {
  driver = static
  args = uid=mail gid=mail home=$MAILDIR/%n
}
CF
pkill -x dovecot || true
while pgrep -x dovecot >/dev/null; do sleep 0.2; done
dovecot -c /etc/dovecot/helpdesk.conf > /var/log/dovecot-start.log 2>&1

dotnet build stubs/SqlServer -v q -nologo
pkill -f SqlServer.dll || true
while pgrep -f SqlServer.dll >/dev/null; do sleep 0.2; done
nohup dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 1433 src/MonitorEmail_PopSmtp/MonitorEmail_PopSmtp/helpdesk.sql \
  > /var/log/helpdesk-sqlserver.log 2>&1 &

for port in 25 110 1433; do
  for i in $(seq 60); do
    (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break
    [ $i = 60 ] && { echo "hosts: port $port does not answer"; exit 1; }
    sleep 1
  done
done
echo "hosts: SMTP 25, POP3 110 and SQL Server stand-in 1433 on 127.0.0.1"
