#!/usr/bin/env bash
# Stand-in for the SQL Server host: starts this machine's MariaDB if it is not running, makes the
# database ORMaper and the user orm/orm if missing, and loads sqlserver.sql. Safe to run twice.
set -e
cd "$(dirname "$0")"
if ! mariadb-admin ping >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql >/dev/null
    (mariadbd-safe --user=mysql >/dev/null 2>&1 &)
    for i in $(seq 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS ORMaper CHARACTER SET utf8mb4; CREATE USER IF NOT EXISTS 'orm'@'%' IDENTIFIED BY 'orm'; CREATE USER IF NOT EXISTS 'orm'@'localhost' IDENTIFIED BY 'orm'; GRANT ALL ON ORMaper.* TO 'orm'@'%'; GRANT ALL ON ORMaper.* TO 'orm'@'localhost';"
mariadb ORMaper < sqlserver.sql
