#!/usr/bin/env bash
# Stand-in for what Windows itself holds in HKEY_LOCAL_MACHINE on a finished machine, for a run under
# Mono: seeds the values the service and Torritix.Core read from Windows (setup image state and OOBE,
# the OOBE end time stamp, the installed .NET Framework) into Mono's registry files
# (MONO_REGISTRY_PATH, else /etc/mono/registry). The values come from this machine: the OOBE end time
# is when its base system was installed, the .NET version is the newest 4.x profile Mono provides.
# Usage: stubs/seed-registry.sh   (run again at any time; it replaces only the values it writes)
set -euo pipefail
root="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine"

# set_value 'KEY\PATH' name type data - type and data as Mono writes them: string, int, bytearray (base64).
set_value() {
  local dir
  dir="$root/$(printf '%s' "$1" | tr '\\' '/' | tr '[:upper:]' '[:lower:]')"
  mkdir -p "$dir"
  [ -f "$dir/values.xml" ] || printf '<values>\n</values>\n' > "$dir/values.xml"
  NAME="$2" TYPE="$3" DATA="$4" perl -0pi -e '
    my ($n, $t, $d) = map { (my $v = $_) =~ s/&/&amp;/g; $v =~ s/</&lt;/g; $v =~ s/"/&quot;/g; $v } @ENV{qw(NAME TYPE DATA)};
    s{<value\s+name="\Q$n\E"\s+type="[^"]*">.*?</value>\s*}{}s;
    s{</values>}{<value name="$n"\ntype="$t">$d</value>\n</values>};' "$dir/values.xml"
  echo "HKLM\\$1 $2 = $4 ($3)"
}

# Windows setup has finished: not audit mode, OOBE not running.
set_value 'SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State' ImageState string IMAGE_STATE_COMPLETE
set_value 'SYSTEM\Setup' OOBEInProgress int 0

# OOBE end time as a SYSTEMTIME (eight little-endian 16-bit fields, UTC): when this system was set up.
installed=$(stat -c %W / 2>/dev/null || echo 0)
for f in /var/lib/dpkg/info/base-files.list /etc/machine-id /etc/hostname; do
  [ "$installed" -gt 0 ] || installed=$(stat -c %Y "$f" 2>/dev/null || echo 0)
done
[ "$installed" -gt 0 ] || installed=$(date +%s)
stamp=$(perl -e 'print pack("v8", @ARGV)' $(date -u -d "@$installed" '+%Y %m %w %d %H %M %S') 0 | base64 -w0)
set_value 'SOFTWARE\Microsoft\Windows\CurrentVersion\OOBE\Stats' EndTimeStamp bytearray "$stamp"

# The .NET Framework 4.x that programs run on here: the newest reference profile of this Mono.
mono_lib="$(dirname "$(command -v mono)")/../lib/mono"
net=$(ls "$mono_lib" 2>/dev/null | sed -n 's/^\(4\.[0-9.]*\)-api$/\1/p' | sort -V | tail -1)
if [ -n "$net" ]; then
  set_value 'SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full' Install int 1
  set_value 'SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full' Version string "$net"
fi

# The product's uninstall entry, as its Windows Installer package writes it on install: the service looks
# for its display name (k.AppDisplayName) there when it stops and reports an uninstall when it is gone.
set_value 'SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TorritixDigitalDelivery' DisplayName string 'Torritix Digital Delivery'
