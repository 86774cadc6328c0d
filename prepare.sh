#!/bin/sh
# Readies this machine for HermesServer: maps the test host's name to this machine, starts
# MariaDB with the table-name setting that the server's SQL needs and loads the schema.
set -e
cd "$(dirname "$0")"
grep -q 'test-host-1.example' /etc/hosts || echo '127.0.0.1 test-host-1.example' >> /etc/hosts
cnf=/etc/mysql/mariadb.conf.d/60-hermes.cnf
if [ ! -f $cnf ]
then
	printf '[mysqld]\nlower_case_table_names=1\n' > $cnf
	mariadb-admin shutdown 2>/dev/null || true
fi
if ! mariadb -e '' 2>/dev/null
then
	mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
	mysqld_safe < /dev/null > /dev/null 2>&1 &
	for i in $(seq 60); do mariadb -e '' 2>/dev/null && break; sleep 1; done
fi
mariadb < db/schema.sql
