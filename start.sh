#!/usr/bin/env bash
# Starts the back end on this machine: MariaDB (the database is created from db/schema.sql when missing),
# the SMTP sink, the stand-ins of stubs/servers, and nginx in front of fastcgi-mono-server4 serving src/.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD RUN=$PWD/.run
mkdir -p "$RUN"/maildir/{tmp,new,cur} "$RUN/nginx"
up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_port() { for _ in $(seq 60); do up "$1" && return 0; sleep 1; done; echo "port $1 did not open" >&2; return 1; }

[ -f src/bin/KravMagaMobile.dll ] || dotnet build src -nologo -v q

if ! mysqladmin ping -s >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql >/dev/null
  setsid mysqld_safe --bind-address=127.0.0.1 --port=3306 >"$RUN/mariadb.log" 2>&1 < /dev/null &
  wait_port 3306
fi
# MySql.Data 6.9 can't read the collations that MariaDB lists without an id
mysql -e "SET GLOBAL old_mode='NO_NULL_COLLATION_IDS'"
if ! mysql -e 'USE kravmaga' 2>/dev/null; then
  mysql -e "CREATE DATABASE kravmaga CHARACTER SET utf8mb4;
    CREATE USER IF NOT EXISTS kravmaga@'127.0.0.1' IDENTIFIED BY 'kravmaga';
    CREATE USER IF NOT EXISTS kravmaga@localhost IDENTIFIED BY 'kravmaga';
    GRANT ALL ON kravmaga.* TO kravmaga@localhost;
    GRANT ALL ON kravmaga.* TO kravmaga@'127.0.0.1';"
  mysql --default-character-set=utf8mb4 kravmaga < db/schema.sql
fi

# the SMTP sink, taking lines of any length as the results mail has them
if ! up 2525; then
  setsid /usr/bin/python3 -c 'import aiosmtpd.smtp, aiosmtpd.main; aiosmtpd.smtp.SMTP.line_length_limit = 1 << 20; aiosmtpd.main.main()' \
    -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$RUN/maildir" >"$RUN/smtp.log" 2>&1 < /dev/null &
fi
up 8091 || { setsid /usr/bin/python3 stubs/servers/payment_gateway.py 8091 >"$RUN/gateway.log" 2>&1 < /dev/null & }
up 8092 || { setsid /usr/bin/python3 stubs/servers/push_service.py 8092 >"$RUN/push.log" 2>&1 < /dev/null & }
if ! up 9000; then
  cd src
  MONO_IOMAP=all setsid fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:9000 >"$RUN/mono.log" 2>&1 < /dev/null &
  cd "$ROOT"
fi
if ! up 8080; then
  cat >"$RUN/nginx/nginx.conf" <<CONF
pid $RUN/nginx/nginx.pid;
error_log $RUN/nginx/error.log;
events {}
http {
  access_log $RUN/nginx/access.log;
  client_body_temp_path $RUN/nginx;
  client_max_body_size 20m;
  server {
    listen 127.0.0.1:8080;
    root $ROOT/src;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
  nginx -c "$RUN/nginx/nginx.conf" -p "$RUN/nginx" >/dev/null 2>&1 < /dev/null
fi
wait_port 2525; wait_port 8091; wait_port 8092; wait_port 9000; wait_port 8080
echo "Back end at http://127.0.0.1:8080/ (mail in $RUN/maildir)"
