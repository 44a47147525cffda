#!/usr/bin/env bash
# Stand-in for the Windows file server behind SMBFileHandler: a private Samba (smbd) on 127.0.0.1:445
# with one writable share, for local runs and tests. Its config and all its state live under
# SMB_BASE (default /tmp/loader-samba), so the system's Samba config is left untouched.
#   stubs/samba.sh start   writes smb.conf, adds the user, (re)starts smbd, waits for port 445
#   stubs/samba.sh stop    stops that smbd
# Settings (environment): SMB_USER (loader), SMB_PASSWORD (Loader-Pass-1), SMB_SHARE (loader),
# SMB_BASE (/tmp/loader-samba), SMB_FOLDER (the shared folder, default $SMB_BASE/share).
# Needs root. Installs Debian's samba package when smbd is missing.
set -euo pipefail

SMB_USER="${SMB_USER:-loader}"
SMB_PASSWORD="${SMB_PASSWORD:-Loader-Pass-1}"
SMB_SHARE="${SMB_SHARE:-loader}"
SMB_BASE="${SMB_BASE:-/tmp/loader-samba}"
SMB_FOLDER="${SMB_FOLDER:-$SMB_BASE/share}"
CONF="$SMB_BASE/smb.conf"
PID_FILE="$SMB_BASE/run/smbd.pid"

port_open() { (exec 3<>/dev/tcp/127.0.0.1/445) 2>/dev/null; }

running_pid() {
    local pid
    pid="$(cat "$PID_FILE" 2>/dev/null || true)"
    if [[ -n "$pid" ]] && kill -0 "$pid" 2>/dev/null; then echo "$pid"; fi
}

stop() {
    local pid
    pid="$(running_pid)"
    if [[ -z "$pid" ]]; then echo "samba.sh: smbd is not running"; return 0; fi
    # smbd -D is a session leader, so its group holds its workers as well.
    kill -TERM -- "-$pid" 2>/dev/null || kill -TERM "$pid" 2>/dev/null || true
    for _ in $(seq 1 50); do
        kill -0 "$pid" 2>/dev/null || break
        sleep 0.2
    done
    if kill -0 "$pid" 2>/dev/null; then kill -KILL -- "-$pid" 2>/dev/null || kill -KILL "$pid" 2>/dev/null || true; fi
    rm -f "$PID_FILE"
    echo "samba.sh: smbd stopped"
}

start() {
    if [[ "$(id -u)" != 0 ]]; then echo "samba.sh: run as root" >&2; exit 1; fi
    if ! command -v smbd >/dev/null 2>&1 && [[ ! -x /usr/sbin/smbd ]]; then
        apt-get update
        DEBIAN_FRONTEND=noninteractive apt-get install -y samba
    fi
    export PATH="$PATH:/usr/sbin:/sbin"

    # Restart so that changed settings take effect.
    if [[ -n "$(running_pid)" ]]; then stop; fi
    if port_open; then
        echo "samba.sh: something else already listens on 127.0.0.1:445 (the system's smbd? try: systemctl stop smbd)" >&2
        exit 1
    fi

    mkdir -p "$SMB_BASE"/{private,lock,state,cache,run,ncalrpc,log} "$SMB_FOLDER"
    chmod 755 "$SMB_BASE"
    chmod 700 "$SMB_BASE/private"

    cat > "$CONF" <<EOF
# Stand-in for the loader's Windows file share: written by stubs/samba.sh, do not edit.
[global]
    server role = standalone server
    workgroup = WORKGROUP
    interfaces = lo
    bind interfaces only = yes
    smb ports = 445
    disable netbios = yes
    server min protocol = SMB2_02
    passdb backend = tdbsam:$SMB_BASE/private/passdb.tdb
    private dir = $SMB_BASE/private
    lock directory = $SMB_BASE/lock
    state directory = $SMB_BASE/state
    cache directory = $SMB_BASE/cache
    pid directory = $SMB_BASE/run
    ncalrpc dir = $SMB_BASE/ncalrpc
    log file = $SMB_BASE/log/smbd.log
    max log size = 1000
    log level = 1
    map to guest = never
    load printers = no
    printing = bsd
    printcap name = /dev/null
    disable spoolss = yes

[$SMB_SHARE]
    path = $SMB_FOLDER
    valid users = $SMB_USER
    read only = no
    browseable = yes
    create mask = 0664
    directory mask = 0775
EOF

    if ! id "$SMB_USER" >/dev/null 2>&1; then
        useradd --no-create-home --shell /usr/sbin/nologin "$SMB_USER"
    fi
    chown -R "$SMB_USER": "$SMB_FOLDER"
    # smbpasswd chatters on stderr about converting a new passdb; kept in setup.log.
    if ! { printf '%s\n%s\n' "$SMB_PASSWORD" "$SMB_PASSWORD" | smbpasswd -c "$CONF" -s -a "$SMB_USER" \
            && smbpasswd -c "$CONF" -e "$SMB_USER"; } >"$SMB_BASE/log/setup.log" 2>&1; then
        cat "$SMB_BASE/log/setup.log" >&2
        exit 1
    fi

    smbd --daemon --configfile="$CONF"
    for _ in $(seq 1 100); do
        if port_open && [[ -n "$(running_pid)" ]]; then
            echo "samba.sh: smbd listening on 127.0.0.1:445, share \\\\localhost\\$SMB_SHARE -> $SMB_FOLDER (user $SMB_USER)"
            return 0
        fi
        sleep 0.2
    done
    echo "samba.sh: smbd did not start; see $SMB_BASE/log/smbd.log" >&2
    tail -n 20 "$SMB_BASE/log/smbd.log" >&2 2>/dev/null || true
    exit 1
}

case "${1:-}" in
    start) start ;;
    stop) stop ;;
    restart) stop; start ;;
    *) echo "usage: $0 start|stop|restart" >&2; exit 2 ;;
esac
