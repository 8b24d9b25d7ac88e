#!/usr/bin/env bash
# Builds the assistant, launcher and Uninstall for net48, makes Setup's payloads from them, builds Setup and lays
# out the installed tree in out/: ValsaVio.exe (launcher), runtime/ (assistant and its libraries), Uninstall.exe, Setup.exe.
set -euo pipefail
cd "$(dirname "$0")"
VERSION=0.3.77
for program in assistant launcher uninstall; do dotnet build build/$program -c Release -nologo -v q; done
app=build/assistant/bin/Release payload=build/setup/obj/payload
rm -rf "$payload" out && mkdir -p "$payload/app/runtime" "$payload/runtime/runtime" out
cp build/launcher/bin/Release/ValsaVio.exe "$payload/app/" && cp "$app/ValsaVio.exe" "$payload/app/runtime/"
(cd "$app" && find . -type f ! -name ValsaVio.exe ! -name '*.pdb' ! -name '*.xml' -printf '%P\n') | while read -r f; do
  mkdir -p "$(dirname "$payload/runtime/runtime/$f")" && cp "$app/$f" "$payload/runtime/runtime/$f"; done
(cd "$payload/app" && python3 -m zipfile -c ../appPayload *) && (cd "$payload/runtime" && python3 -m zipfile -c ../runtimePayload *)
cp build/uninstall/bin/Release/Uninstall.exe "$payload/uninstaller"
printf 'GarsaNia.Assistant\nValsaVio.exe\n%s\n' "$VERSION" > "$payload/manifest"
files=$(cd "$payload/runtime" && find runtime -type f | sort | while read -r f; do printf '"%s":"%s",' "$f" "$(sha256sum "$f" | cut -c1-64)"; done)
printf '{"version":"%s","url":"","sha256":"%s","size":%s,"files":{%s},"microsoft":[]}\n' "$VERSION" \
  "$(sha256sum "$payload/runtimePayload" | cut -c1-64)" "$(stat -c %s "$payload/runtimePayload")" "${files%,}" > "$payload/runtimeManifest"
dotnet build build/setup -c Release -nologo -v q
cp -r "$payload/app/." "$payload/runtime/." out/ && cp build/uninstall/bin/Release/Uninstall.exe build/setup/bin/Release/Setup.exe out/
