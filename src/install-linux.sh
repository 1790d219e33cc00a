#!/bin/bash
# LANVEDOR Radio auf Debian, Ubuntu oder Raspberry Pi OS einrichten oder aktualisieren (als root).
# Liest "werte" (PORT, DOMAIN, SSL) und glxradio-server.tgz neben diesem Skript.
set -e
cd "$(dirname "$0")"
. ./werte
ZIEL=/var/www/lanvedor-radio
export DEBIAN_FRONTEND=noninteractive

echo "== Pakete installieren"
PAKETE="apache2 libapache2-mod-php php-curl"
if [ -n "$DOMAIN" ] && [ -n "$SSL" ]; then PAKETE="$PAKETE certbot python3-certbot-apache"; fi
apt-get install -y -q $PAKETE || { apt-get update -q && apt-get install -y -q $PAKETE; }

echo "== Dateien einspielen"
NEU=$(mktemp -d)
trap 'rm -rf "$NEU"' EXIT
tar -xzf glxradio-server.tgz -C "$NEU"
QUELLE=$NEU
if [ ! -f "$QUELLE/index.php" ] && [ -d "$QUELLE/glxradio-server" ]; then QUELLE=$NEU/glxradio-server; fi
mkdir -p "$ZIEL/daten" "$ZIEL/logos"
# Daten (bis auf daten/.htaccess) und vorhandene Logos bleiben, wie sie sind.
if [ -d "$QUELLE/daten" ]; then find "$QUELLE/daten" -mindepth 1 -maxdepth 1 ! -name .htaccess -exec rm -rf {} +; fi
for f in "$QUELLE"/logos/*; do
    if [ -e "$f" ] && [ -e "$ZIEL/logos/${f##*/}" ]; then rm -f "$f"; fi
done
cp -a "$QUELLE/." "$ZIEL/"
chown -R www-data:www-data "$ZIEL/daten" "$ZIEL/logos"
echo "Version: $(sed -n "s/.*GLXR_VERSION = '\([^']*\)'.*/\1/p" "$ZIEL/lib.php")"

echo "== Apache einrichten"
LISTEN="Listen $PORT"
if grep -qsx "Listen $PORT" /etc/apache2/ports.conf; then LISTEN=""; fi
{
    echo "$LISTEN"
    echo "<VirtualHost *:$PORT>"
    echo "    DocumentRoot $ZIEL"
    echo "</VirtualHost>"
    if [ -n "$DOMAIN" ]; then
        echo "<VirtualHost *:80>"
        echo "    ServerName $DOMAIN"
        echo "    DocumentRoot $ZIEL"
        echo "</VirtualHost>"
    fi
    echo "<Directory $ZIEL>"
    echo "    AllowOverride All"
    echo "    Require all granted"
    echo "</Directory>"
} > /etc/apache2/sites-available/lanvedor-radio.conf
a2enmod -q rewrite >/dev/null
a2ensite -q lanvedor-radio >/dev/null
apache2ctl configtest
if service apache2 status >/dev/null 2>&1; then service apache2 reload; else service apache2 start; fi

ADRESSE="http://$(hostname -I 2>/dev/null | awk '{print $1}'):$PORT/"
if [ -n "$DOMAIN" ]; then ADRESSE="http://$DOMAIN/"; fi
if [ -n "$DOMAIN" ] && [ -n "$SSL" ]; then
    echo "== Zertifikat für $DOMAIN"
    certbot --apache -n --agree-tos -m "$SSL" -d "$DOMAIN" --redirect
    ADRESSE="https://$DOMAIN/"
fi

echo "== Prüfen"
for i in $(seq 1 20); do
    ANTWORT=$( { exec 3<>/dev/tcp/127.0.0.1/$PORT && printf 'GET /status.php HTTP/1.0\r\nHost: localhost\r\n\r\n' >&3 && cat <&3; } 2>/dev/null || true)
    case "$ANTWORT" in *'"ok":true'*) break ;; esac
    sleep 1
done
case "$ANTWORT" in
    *'"ok":true'*) echo "LANVEDOR Radio läuft." ;;
    *) echo "status.php antwortet nicht auf Port $PORT."; exit 1 ;;
esac
case "$ANTWORT" in *'"schreibbar":false'*) echo "Achtung: PHP darf $ZIEL/daten nicht beschreiben." ;; esac
echo "__URL__$ADRESSE"
