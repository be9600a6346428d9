#!/bin/bash
# Starts Debian's OpenSSH server on 127.0.0.1:22 for sshmate and its tests, with the user
# "sshmate" and the password "sshmate-test", and lists its host key in the caller's
# ~/.ssh/known_hosts. Run as root; running it again does no harm.
set -e
dir=/var/lib/sshmate-sshd
id sshmate >/dev/null 2>&1 || useradd -m -s /bin/bash sshmate
echo sshmate:sshmate-test | chpasswd
mkdir -p /run/sshd "$dir"
[ -f "$dir/host_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/host_ed25519"
cat > "$dir/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port 22
HostKey $dir/host_ed25519
PasswordAuthentication yes
PidFile $dir/sshd.pid
CONF
(exec 3<>/dev/tcp/127.0.0.1/22) 2>/dev/null || /usr/sbin/sshd -f "$dir/sshd_config"
mkdir -p ~/.ssh
known="127.0.0.1 $(cut -d' ' -f1,2 "$dir/host_ed25519.pub")"
grep -qxF "$known" ~/.ssh/known_hosts 2>/dev/null || echo "$known" >> ~/.ssh/known_hosts
