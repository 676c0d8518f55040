#!/bin/sh
# Stand-in for a Steam install, for the launcher's Steam discovery and launch under Mono.
# Usage: setup.sh STEAM_ROOT
# Lays out libraryfolders.vdf, the three games' appmanifest files and install folders, records
# SteamPath=STEAM_ROOT in the current user's Mono registry (HKCU\Software\Valve\Steam), and links
# STEAM_ROOT/bin/steam:/rungameid/APPID to the stand-in client ./steam for each app id.
set -eu
[ $# -eq 1 ] || { echo "Usage: setup.sh STEAM_ROOT" >&2; exit 2; }
mkdir -p "$1"
root=$(cd "$1" && pwd)
here=$(cd "$(dirname "$0")" && pwd)
apps="$root/steamapps"
mkdir -p "$apps/common" "$root/bin/steam:/rungameid"
printf '"libraryfolders"\n{\n\t"0"\n\t{\n\t\t"path"\t\t"%s"\n\t}\n}\n' "$root" > "$apps/libraryfolders.vdf"
for game in "1374490:RuneScape Dragonwilds" "251570:7 Days To Die" "1203620:Enshrouded"; do
  id=${game%%:*}
  dir=${game#*:}
  printf '"AppState"\n{\n\t"appid"\t\t"%s"\n\t"installdir"\t\t"%s"\n}\n' "$id" "$dir" > "$apps/appmanifest_$id.acf"
  mkdir -p "$apps/common/$dir"
  ln -sf "$here/steam" "$root/bin/steam:/rungameid/$id"
done
reg="$HOME/.mono/registry/CurrentUser/software/valve/steam"
mkdir -p "$reg"
printf '<values><value name="SteamPath" type="string">%s</value></values>\n' "$root" > "$reg/values.xml"
echo "Stand-in Steam laid out at $root"
