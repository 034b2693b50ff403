#!/usr/bin/env bash
# Starts on 127.0.0.1: MariaDB (sql-mode=MSSQL) with the schema, fastcgi-mono-server4 with the site and QQ's stand-in (/qq), nginx.
set -e
cd "$(dirname "$0")"
root=$PWD
web=$root/src/myoauth/Weibo/method/OAuthWeb
mkdir -p .run
dotnet build -v q "$web/OAuthWeb.csproj"

if ! mysqladmin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql /run/mysqld
  mysqld_safe --sql-mode=MSSQL >.run/mysqld.log 2>&1 &
  timeout 60 bash -c 'until mysqladmin ping >/dev/null 2>&1; do sleep 1; done'
fi
mysql <src/schema.sql

pkill -f "fastcgi-mono-server4.exe /applications=/:" || true
pkill -f "nginx -p .* -c nginx.conf" || true
sleep 1
nohup fastcgi-mono-server4 /applications=/:"$web",/qq:"$root/stubs/QQServer" /socket=tcp:127.0.0.1:9000 >.run/fastcgi.log 2>&1 &
nohup nginx -p "$root/" -c nginx.conf >.run/nginx.log 2>&1 &
timeout 120 bash -c 'until curl -sf -o /dev/null http://127.0.0.1:8080/qq/oauth2.0/authorize; do sleep 1; done'
echo "http://127.0.0.1:8080/OAuth/QQ/QQLogin.aspx?siteid=1000"
