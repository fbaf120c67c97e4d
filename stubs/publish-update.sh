#!/usr/bin/env bash
# Stand-in for the publisher's release pipeline: turns a launcher folder into a signed update folder,
# OUT_DIR/ID.zip and OUT_DIR/manifest.json (the envelope of design.md, signed with the development
# key beside this script). Serve OUT_DIR with python3 -m http.server --bind 127.0.0.1.
# Usage: stubs/publish-update.sh LAUNCHER_DIR OUT_DIR SEQUENCE ID [ENTRY_POINT]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
launcher=$(cd "$1" && pwd)
mkdir -p "$2"
out=$(cd "$2" && pwd)
sequence=$3
id=$4
entry_point=${5:-launcher.sh}

package="$out/$id.zip"
rm -f "$package"
(cd "$launcher" && zip -qrX "$package" .)
size=$(stat -c %s "$package")
sha256=$(sha256sum "$package" | cut -d ' ' -f 1)

payload=$(printf '{"schemaVersion":1,"id":"%s","sequence":%s,"entryPoint":"%s","package":{"url":"%s.zip","size":%s,"sha256":"%s"}}' \
  "$id" "$sequence" "$entry_point" "$id" "$size" "$sha256")
signature=$(printf '%s' "$payload" | openssl dgst -sha256 -sign "$here/update-signing-key.pem" | base64 -w 0)
printf '{"keyId":"development-1","payload":"%s","signature":"%s"}\n' \
  "$(printf '%s' "$payload" | base64 -w 0)" "$signature" > "$out/manifest.json"
echo "$out/manifest.json"
