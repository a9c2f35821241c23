#!/usr/bin/env bash
# Starts the real servers that the upload tests use, on loopback, installing what is missing; it can run twice.
#   sftp: OpenSSH's sshd on 127.0.0.1:2222, with the local test user sydaro-test (password sydaro-test)
#   S3:   the npm package s3rver on 127.0.0.1:4568, with the bucket sydaro-test
#   ftp:  Debian's python3-pyftpdlib on 127.0.0.1:2121, serving /home/sydaro-test read-only to anonymous users
set -euo pipefail
cd "$(dirname "$0")"
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

missing=()
[ -x /usr/sbin/sshd ] || missing+=(openssh-server)
[ -f /usr/lib/python3/dist-packages/pyftpdlib/__init__.py ] || missing+=(python3-pyftpdlib)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi
id sydaro-test >/dev/null 2>&1 || useradd -m -s /bin/bash sydaro-test
echo 'sydaro-test:sydaro-test' | chpasswd
if ! listening 2222; then
  mkdir -p /run/sshd
  ssh-keygen -A >/dev/null
  /usr/sbin/sshd -p 2222 -o ListenAddress=127.0.0.1 -o PasswordAuthentication=yes -o UsePAM=no
fi

if ! listening 2121; then
  nohup /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -d /home/sydaro-test >/dev/null 2>&1 &
fi

[ -d node_modules/s3rver ] || npm ci --no-audit --no-fund >/dev/null
if ! listening 4568; then
  mkdir -p "${TMPDIR:-/tmp}/s3rver"
  nohup npx s3rver -d "${TMPDIR:-/tmp}/s3rver" -a 127.0.0.1 -p 4568 -s --configure-bucket sydaro-test >/dev/null 2>&1 &
fi
for _ in $(seq 50); do listening 2222 && listening 4568 && listening 2121 && exit 0; sleep 0.2; done
echo "start-servers: sshd, s3rver or the ftp server did not start" >&2
exit 1
