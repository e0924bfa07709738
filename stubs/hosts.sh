#!/bin/bash
# Installs from Debian what the library, its tests and the example need, and starts on this
# machine the hosts that stand in for its servers. Safe to run twice.
set -e
export DEBIAN_FRONTEND=noninteractive
need=""
for p in locales openssl ca-certificates mono-complete subversion libsqlite3-0 mariadb-server rabbitmq-server openssh-server python3-aiosmtpd; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update -qq
  apt-get install -y -qq $need >/dev/null
fi
# Runs use LANG=zh_CN.UTF-8: Mono takes the charset of a process's output from that locale.
if ! locale -a | grep -qi '^zh_CN.utf8$'; then
  sed -i 's/^# *zh_CN.UTF-8 UTF-8/zh_CN.UTF-8 UTF-8/' /etc/locale.gen
  locale-gen >/dev/null
fi

hosts=/tmp/svnlib-hosts
mkdir -p "$hosts"
cd "$(dirname "$0")/.."

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() {
  for _ in $(seq 1 120); do answers "$1" && return 0; sleep 0.5; done
  echo "$2 did not answer on port $1" >&2; return 1
}

# SQL Server (ReleaseDB): the TDS stand-in on a SQLite file.
if ! answers 1433; then
  dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q
  setsid nohup mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 1433 "$hosts/ReleaseDB.db" sql/ReleaseDB.sql \
    </dev/null >"$hosts/sqlserver.log" 2>&1 &
  wait_for 1433 "SQL Server stand-in"
fi

# MySQL (MonitorDB): MariaDB with the schema sql/MonitorDB.sql.
if ! answers 3306; then
  service mariadb start >/dev/null
  wait_for 3306 MariaDB
fi
mysql -e "CREATE DATABASE IF NOT EXISTS MonitorDB; CREATE USER IF NOT EXISTS 'monitor'@'%' IDENTIFIED BY 'monitor'; GRANT ALL ON MonitorDB.* TO 'monitor'@'%';"
mysql MonitorDB < sql/MonitorDB.sql

# RabbitMQ: vhost svnrelease and user svn with the password RabbitMQClient.GetConfig uses.
if ! answers 5672; then
  service rabbitmq-server start >/dev/null
  wait_for 5672 RabbitMQ
fi
rabbitmqctl -q add_vhost svnrelease 2>/dev/null || true
rabbitmqctl -q add_user svn '<password>' 2>/dev/null || true
rabbitmqctl -q set_permissions -p svnrelease svn '.*' '.*' '.*'

# The Linux core host: OpenSSH on port 22 with a password user.
id svncore >/dev/null 2>&1 || useradd -m svncore
echo 'svncore:svncore' | chpasswd
if ! answers 22; then
  mkdir -p /run/sshd
  /usr/sbin/sshd
  wait_for 22 OpenSSH
fi

# SMTP: EmailUtil's server name points here; mail lands in the maildir $hosts/mail. It asks for
# STARTTLS with a certificate for that name, which the system and Mono's store trust, and for AUTH
# with the account whose password is the MailPassword setting.
grep -q 'smtp.ym.163.com' /etc/hosts || echo '127.0.0.1 smtp.ym.163.com' >> /etc/hosts
tls=/etc/ssl/svnlib-smtp
if [ ! -f "$tls/smtp.key" ]; then
  mkdir -p "$tls"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=smtp.ym.163.com \
    -addext subjectAltName=DNS:smtp.ym.163.com -keyout "$tls/smtp.key" -out "$tls/smtp.crt" 2>/dev/null
  cp "$tls/smtp.crt" /usr/local/share/ca-certificates/svnlib-smtp.crt
  # cert-sync adds but never replaces: drop the copy of an earlier certificate first.
  rm -f /usr/share/.mono/new-certs/Trust/"$(openssl x509 -noout -subject_hash -in "$tls/smtp.crt")".*
  update-ca-certificates >/dev/null 2>&1
fi
if ! answers 25; then
  setsid nohup /usr/bin/python3 stubs/smtp.py 127.0.0.1 25 "$hosts/mail" "$tls/smtp.crt" "$tls/smtp.key" \
    release@mail.example '<mail-password>' </dev/null >"$hosts/smtp.log" 2>&1 &
  wait_for 25 SMTP
fi

# cmd.exe and MSBuild.exe, started by Windows path: Mono looks the literal name up on PATH, then
# opens it with '/' for '\'. $hosts/bin goes first on PATH.
mkdir -p "$hosts/bin"
for tool in 'C:\Windows\system32\cmd.exe' 'C:\Windows\Microsoft.NET\Framework\v4.0.30319\MSBuild.exe'; do
  unix="${tool//\\//}"
  script="$PWD/stubs/$(basename "$unix")"
  mkdir -p "$hosts/bin/$(dirname "$unix")"
  ln -sf "$script" "$hosts/bin/$tool"
  ln -sf "$script" "$hosts/bin/$unix"
done
