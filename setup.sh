#!/bin/sh
# Host setup, run as root and safe to run again: Mono, Xvfb, MariaDB with its ODBC connector,
# the robotics database and DSN, and the pty modem-line stand-in.
set -e
cd "$(dirname "$0")"
apt-get update -qq
DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel libmono-system-windows-forms4.0-cil \
  libmono-system-data4.0-cil xvfb xauth mariadb-server odbc-mariadb unixodbc >/dev/null
service mariadb start
mysql -e "CREATE DATABASE IF NOT EXISTS robotics;
  CREATE USER IF NOT EXISTS 'robot'@'localhost' IDENTIFIED BY 'robot';
  GRANT ALL PRIVILEGES ON robotics.* TO 'robot'@'localhost';"
grep -q '^\[MySQL ODBC 5.1 Driver\]' /etc/odbcinst.ini || printf '\n[MySQL ODBC 5.1 Driver]\nDriver=libmaodbc.so\n' >> /etc/odbcinst.ini
grep -q '^\[robotics\]' /etc/odbc.ini || printf '\n[robotics]\nDriver=MySQL ODBC 5.1 Driver\nServer=localhost\nPort=3306\nDatabase=robotics\n' >> /etc/odbc.ini
gcc -shared -fPIC -O2 -o stubs/ptymodem.so stubs/ptymodem.c -ldl
