#!/usr/bin/env bash
# Starts the real servers that the upload tests use, on loopback, installing what is missing; it can run twice.
#   sftp: OpenSSH's sshd on 127.0.0.1:2222, with the local test user sydaro-test (password sydaro-test)
#   S3:   the npm package s3rver on 127.0.0.1:4568, with the bucket sydaro-test
set -euo pipefail
cd "$(dirname "$0")"
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

if [ ! -x /usr/sbin/sshd ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssh-server >/dev/null
fi
id sydaro-test >/dev/null 2>&1 || useradd -m -s /bin/bash sydaro-test
echo 'sydaro-test:sydaro-test' | chpasswd
if ! listening 2222; then
  mkdir -p /run/sshd
  ssh-keygen -A >/dev/null
  /usr/sbin/sshd -p 2222 -o ListenAddress=127.0.0.1 -o PasswordAuthentication=yes -o UsePAM=no
fi

[ -d node_modules/s3rver ] || npm ci --no-audit --no-fund >/dev/null
if ! listening 4568; then
  mkdir -p "${TMPDIR:-/tmp}/s3rver"
  nohup npx s3rver -d "${TMPDIR:-/tmp}/s3rver" -a 127.0.0.1 -p 4568 -s --configure-bucket sydaro-test >/dev/null 2>&1 &
fi
for _ in $(seq 50); do listening 2222 && listening 4568 && exit 0; sleep 0.2; done
echo "start-servers: sshd or s3rver did not start" >&2
exit 1
