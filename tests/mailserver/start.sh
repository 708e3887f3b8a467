#!/bin/bash
# Installs and starts the loopback mail servers for the EmailDienst tests, with empty mailboxes:
#   Dovecot  IMAP 10143 (STARTTLS), IMAPS 10993, LMTP 10024
#   Postfix  submission 10587 (STARTTLS), SMTPS 10465, AUTH through Dovecot, delivery over LMTP
#   python3  serves the test CA's empty CRL on http://localhost:10080/ca.crl (MailKit checks revocation)
# Users alice, bob, carol and dave (password geheim-<name>) at localhost. A throwaway CA signs the
# server certificate; the tests trust it alone with SSL_CERT_FILE=$M/tls/ca.crt.
# The folder is outside the checkout so that the dovecot user can reach it when the checkout is not.
set -euo pipefail
M=${MAILTEST_DIR:-/tmp/dalmemex-mailserver}
HIER=$(cd "$(dirname "$0")" && pwd)

command -v dovecot >/dev/null && command -v postfix >/dev/null && [ -e /usr/lib/dovecot/lmtp ] || {
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends dovecot-imapd dovecot-lmtpd postfix >/dev/null
}

# Stops what an earlier run left, postfix, dovecot and the CRL server, by their pid files;
# "start.sh stop" does only that.
for pidfile in $M/spool/postfix/pid/master.pid $M/run/dovecot/master.pid $M/run/crl.pid; do
  [ -f $pidfile ] && kill "$(sed 1q $pidfile | tr -d ' ')" 2>/dev/null || true
done
for p in 10143 10993 10024 10465 10587 10080; do
  for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$p) 2>/dev/null || break; sleep 0.05; done
done
[ "${1:-}" = stop ] && exit 0
rm -rf $M
mkdir -p $M/etc $M/run $M/log $M/tls $M/spool/postfix
install -d -o 5000 -g 5000 -m 700 $M/mail
for f in dovecot.conf main.cf master.cf; do sed "s|@DIR@|$M|g" "$HIER/$f" > $M/etc/$f; done

for u in alice bob carol dave; do printf '%s:%s\n' $u "$(openssl passwd -6 geheim-$u)"; done > $M/etc/users
chmod 640 $M/etc/users; chgrp dovecot $M/etc/users

# CA with a new name each run, since .NET caches downloaded CRLs by issuer name.
cd $M/tls
openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 30 -keyout ca.key -out ca.crt \
  -subj "/CN=DalmeMex Test CA $(date +%s%N)" \
  -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
openssl req -new -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=localhost" 2>/dev/null
printf '%s\n' "basicConstraints=CA:FALSE" "keyUsage=critical,digitalSignature,keyEncipherment" \
  "extendedKeyUsage=serverAuth" "subjectAltName=DNS:localhost,IP:127.0.0.1" \
  "crlDistributionPoints=URI:http://localhost:10080/ca.crl" > server.ext
openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -sha256 -days 30 \
  -extfile server.ext -out server.crt 2>/dev/null
: > index.txt; echo 01 > crlnumber
printf '%s\n' "[ca]" "default_ca=d" "[d]" "database=index.txt" "crlnumber=crlnumber" "default_md=sha256" "default_crl_days=30" > ca.cnf
openssl ca -batch -config ca.cnf -gencrl -keyfile ca.key -cert ca.crt -out ca.crl.pem 2>/dev/null
openssl crl -in ca.crl.pem -outform DER -out ca.crl
chmod 600 ca.key server.key
/usr/bin/python3 -m http.server 10080 --bind 127.0.0.1 --directory $M/tls </dev/null >$M/log/crl.log 2>&1 &
echo $! > $M/run/crl.pid

# The daemons get no handle on this script's output, so that a caller reading it through a pipe
# sees its end.
dovecot -c $M/etc/dovecot.conf </dev/null >$M/log/start.log 2>&1 || { cat $M/log/start.log; exit 1; }
postfix -c $M/etc start </dev/null >>$M/log/start.log 2>&1 || { cat $M/log/start.log; exit 1; }
for p in 10143 10993 10024 10587 10080; do
  for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$p) 2>/dev/null && break; sleep 0.05; done
done
echo "mail servers for the tests are running in $M"
