#!/bin/bash
# Auf einem Proxmox-VE-Knoten (als root): LXC-Container für LANVEDOR Radio anlegen, oder mit
# AKTUALISIEREN=1 einen vorhandenen aktualisieren, und darin install-linux.sh ausführen.
# Liest "werte", install-linux.sh und glxradio-server.tgz neben diesem Skript.
set -e
cd "$(dirname "$0")"
. ./werte

if [ "$AKTUALISIEREN" = 1 ]; then
    echo "== Container $CTID prüfen"
    if ! pct status "$CTID" 2>/dev/null | grep -q running; then
        echo "Container $CTID gibt es nicht oder er läuft nicht."
        exit 1
    fi
else
    echo "== Vorlage suchen"
    pveam update || echo "Vorlagenliste nicht aktualisiert."
    VORLAGE=$(pveam available --section system | awk '{print $2}' | grep '^debian-12-standard_' | sort -V | tail -1)
    if [ -z "$VORLAGE" ]; then echo "Keine Debian-12-Vorlage gefunden."; exit 1; fi
    if ! pveam list "$VORLAGEN_SPEICHER" | grep -q "/$VORLAGE"; then
        echo "== Vorlage $VORLAGE laden"
        pveam download "$VORLAGEN_SPEICHER" "$VORLAGE"
    fi

    echo "== Container $CTID anlegen"
    NETZ="name=eth0,bridge=$BRUECKE,ip=dhcp"
    if [ "$IP_ART" = fest ]; then NETZ="name=eth0,bridge=$BRUECKE,ip=$IP${GATEWAY:+,gw=$GATEWAY}"; fi
    pct create "$CTID" "$VORLAGEN_SPEICHER:vztmpl/$VORLAGE" --hostname "$NAME" --cores "$KERNE" \
        --memory "$RAM" --rootfs "$SPEICHER:$PLATTE" --net0 "$NETZ" --password "$CT_PASSWORT" \
        --unprivileged 1 --features nesting=1 --onboot 1
    echo "== Container starten"
    pct start "$CTID"
fi

echo "== Netzwerk im Container"
IP_CT=""
for i in $(seq 1 60); do
    IP_CT=$(pct exec "$CTID" -- hostname -I 2>/dev/null | awk '{print $1}')
    if [ -n "$IP_CT" ]; then break; fi
    sleep 2
done
if [ -z "$IP_CT" ]; then echo "Der Container hat keine Netzwerkadresse bekommen."; exit 1; fi
echo "Adresse: $IP_CT"

echo "== Dateien in den Container"
grep -E '^(PORT|DOMAIN|SSL)=' werte > werte-ct
pct exec "$CTID" -- mkdir -p /root/lanvedor-radio-setup
pct push "$CTID" install-linux.sh /root/lanvedor-radio-setup/install-linux.sh
pct push "$CTID" glxradio-server.tgz /root/lanvedor-radio-setup/glxradio-server.tgz
pct push "$CTID" werte-ct /root/lanvedor-radio-setup/werte
rm -f werte-ct

pct exec "$CTID" -- bash /root/lanvedor-radio-setup/install-linux.sh
pct exec "$CTID" -- rm -rf /root/lanvedor-radio-setup
echo "__IP__$IP_CT"
