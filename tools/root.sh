#!/bin/bash
# Makes (once, cached under /var/cache) a Debian 13 minbase root with the GTK 4 / libadwaita /
# WebKitGTK 6.0 / GtkSourceView 5 runtime, and runs a command inside it under dbus and Xvfb.
# The machine's own apt sources are never changed; its .NET is bind-mounted read-only.
# Usage: sudo tools/root.sh [--setup] COMMAND...   (env: MDR_ROOT, MIRROR, DISPLAY_SIZE, MDR_SHARED)
# The work tree is bind-mounted at its own path inside the root; mounts are removed at exit, once
# no other process runs inside the root. With MDR_SHARED=1 every call shares one X display (:99)
# and one session bus, so a program started by one call can be driven by the next (xdotool,
# import -window root) and a second launch reaches the first.
set -euo pipefail

R=${MDR_ROOT:-/var/cache/markdown-reader/root}
MIRROR=${MIRROR:-$(awk '/^URIs:/ {print $2; exit}' /etc/apt/sources.list.d/*.sources 2>/dev/null || true)}
[ -n "$MIRROR" ] || MIRROR=$(awk '/^deb / {print $2; exit}' /etc/apt/sources.list)
DOTNET_DIR=$(dirname "$(readlink -f "$(command -v dotnet)")")
REPO=$(cd "$(dirname "$0")/.." && pwd)
PKGS="libadwaita-1-0 libgtk-4-1 libgtksourceview-5-0 libwebkitgtk-6.0-4 xvfb xauth dbus dbus-user-session
  adwaita-icon-theme librsvg2-common fonts-dejavu-core poppler-utils libicu76 ca-certificates libssl3t64 libstdc++6 zlib1g xdotool imagemagick"
STAMP="$R/.mdr-packages"

in_root() {
  chroot "$R" /usr/bin/env -i PATH=/usr/sbin:/usr/bin:/sbin:/bin HOME=/root LANG=C.UTF-8 \
    DEBIAN_FRONTEND=noninteractive DOTNET_ROOT=/usr/share/dotnet DOTNET_CLI_TELEMETRY_OPTOUT=1 \
    DOTNET_NOLOGO=1 GTK_A11Y=none ${MDR_ENV:-} "$@"
}
mount_all() {
  mountpoint -q "$R" || mount --bind "$R" "$R"   # bubblewrap (WebKit's sandbox) needs / as a mount point
  mountpoint -q "$R/proc" || mount -t proc proc "$R/proc"
  mountpoint -q "$R/sys" || mount -t sysfs sysfs "$R/sys"
  mountpoint -q "$R/dev" || mount --bind /dev "$R/dev"
  mountpoint -q "$R/dev/pts" || mount --bind /dev/pts "$R/dev/pts"
  mountpoint -q "$R/dev/shm" || mount --bind /dev/shm "$R/dev/shm"
  mkdir -p "$R/usr/share/dotnet" "$R$REPO"
  if ! mountpoint -q "$R/usr/share/dotnet"; then
    mount --bind "$DOTNET_DIR" "$R/usr/share/dotnet"; mount -o remount,bind,ro "$R/usr/share/dotnet"
  fi
  ln -sf /usr/share/dotnet/dotnet "$R/usr/bin/dotnet"
  # Bound once; bound again only when the mount no longer shows the work tree (a mount left from a
  # work tree since removed), so a program started by an earlier call keeps its working folder.
  if ! mountpoint -q "$R$REPO" || [ "$(stat -c %d:%i "$REPO")" != "$(stat -c %d:%i "$R$REPO" 2>/dev/null)" ]; then
    mountpoint -q "$R$REPO" && umount -l "$R$REPO"
    mount --bind "$REPO" "$R$REPO"
  fi
}
others() {   # another process still runs inside the root
  for p in /proc/[0-9]*; do [ "$(readlink "$p/root" 2>/dev/null)" = "$R" ] && return 0; done
  return 1
}
umount_all() {
  others && return 0
  for _ in 1 2 3 4 5; do mountpoint -q "$R" || return 0; umount -R "$R" 2>/dev/null && return 0; sleep 1; done
  umount -R -l "$R" || true
}

if [ ! -f "$STAMP" ] || [ "$(cat "$STAMP")" != "$PKGS" ]; then
  command -v debootstrap >/dev/null || { apt-get update -qq; apt-get install -y -qq debootstrap >/dev/null; }
  if [ ! -x "$R/usr/bin/apt-get" ]; then
    rm -rf "$R"; mkdir -p "$R"
    debootstrap --variant=minbase trixie "$R" "$MIRROR" > "$R.debootstrap.log" 2>&1 \
      || { tail -20 "$R.debootstrap.log"; exit 1; }
  fi
  trap umount_all EXIT
  mount_all
  cp /etc/resolv.conf "$R/etc/resolv.conf"
  in_root apt-get update -qq
  in_root apt-get install -y -qq --no-install-recommends $PKGS > "$R.apt.log" 2>&1 || { tail -20 "$R.apt.log"; exit 1; }
  in_root apt-get clean
  echo "$PKGS" > "$STAMP"
fi
[ "${1:-}" = --setup ] && { shift; [ $# -gt 0 ] || exit 0; }
trap umount_all EXIT
mount_all
cmd=$(printf '%q ' "$@")
if [ "${MDR_SHARED:-}" = 1 ]; then
  if ! [ -S "$R/tmp/.X11-unix/X99" ]; then
    in_root sh -c "Xvfb :99 -screen 0 ${DISPLAY_SIZE:-1280x800x24} -nolisten tcp >/tmp/xvfb.log 2>&1 &"
    for _ in $(seq 50); do [ -S "$R/tmp/.X11-unix/X99" ] && break; sleep 0.1; done
  fi
  if ! [ -S "$R/tmp/mdr-bus" ]; then
    in_root sh -c "dbus-daemon --session --address=unix:path=/tmp/mdr-bus --fork --nopidfile >/dev/null 2>&1"
    for _ in $(seq 50); do [ -S "$R/tmp/mdr-bus" ] && break; sleep 0.1; done
  fi
  MDR_ENV="DISPLAY=:99 DBUS_SESSION_BUS_ADDRESS=unix:path=/tmp/mdr-bus ${MDR_ENV:-}" \
    in_root sh -c "cd $(printf %q "$REPO") && $cmd"
  exit
fi
in_root dbus-run-session -- xvfb-run -a -s "-screen 0 ${DISPLAY_SIZE:-1280x800x24}" sh -c "cd $(printf %q "$REPO") && $cmd"
