#!/bin/sh
# Stand-in for the addon's release packaging: zips stubs/addon/MELTATO the way the addon server publishes it and writes
# addon-latest.json (schema 1, size and sha256 of the zip and of every file) into stubs/exports/addon. stubs/server
# serves that folder on www.addon-downloads.example; the self-test reads it with MELTATO_TEST_PLUGIN_SOURCE=stubs/addon/MELTATO.
set -e
here=$(cd "$(dirname "$0")" && pwd); src=$here/addon/MELTATO; dest=$here/exports/addon
version=$(sed -n 's/^## Version:[[:space:]]*\([0-9.]*\).*/\1/p' "$src/MELTATO.toc")
zip=MELTATO-$version.zip; tmp=$(mktemp -d); names=$(cd "$src" && ls | LC_ALL=C sort)
mkdir -p "$dest"; rm -f "$dest"/*.zip
cp "$src"/* "$tmp"/; (cd "$tmp" && TZ=UTC touch -t 202001010000 $names && TZ=UTC zip -X -q -D "$dest/$zip" $names)
files=$(cd "$src" && for f in $names; do printf '%s"%s":"%s"' "$sep" "$f" "$(sha256sum "$f" | cut -c1-64)"; sep=,; done)
printf '{"schema":1,"version":"%s","minimum_assistant_version":"0.3.0","url":"https://www.addon-downloads.example/downloads/%s","sha256":"%s","size":%s,"files":{%s}}\n' \
  "$version" "$zip" "$(sha256sum "$dest/$zip" | cut -c1-64)" "$(stat -c %s "$dest/$zip")" "$files" > "$dest/addon-latest.json"
rm -rf "$tmp"; echo "$dest/addon-latest.json"
