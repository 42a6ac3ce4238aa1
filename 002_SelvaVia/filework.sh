#!/usr/bin/env bash
# Sends one framed request to the file worker (host mode) and prints the JSON of its Result frame.
# Usage: 002_SelvaVia/filework.sh stat|fetch|list|archive|listdirectories ABSOLUTE_PATH
set -euo pipefail
case ${1:-} in stat) op=0 ;; fetch) op=1 ;; list) op=2 ;; archive) op=3 ;; listdirectories) op=6 ;;
  *) echo "usage: $0 stat|fetch|list|archive|listdirectories ABSOLUTE_PATH" >&2; exit 2 ;; esac
out=${FILEWORKER_OUT:-${TMPDIR:-/tmp}/selvavia-fileworker}
worker=$out/SelvaVia.FileWorker.exe
log=$(dotnet build "$(dirname "$0")/SelvaVia.FileWorker.csproj" -o "$out" -v q --nologo 2>&1) || { echo "$log" >&2; exit 1; }
export LC_ALL=C
json=$(printf '{"version":2,"admission":{"executionMode":"host","reason":"windows_unsupported","policyRevision":0,"policyFingerprint":"manual","home":"%s","uploadRoot":""},"command":{"operation":%d,"path":"%s"}}' "$HOME" "$op" "${2:?ABSOLUTE_PATH missing}")
len=${#json}
# Frame header: magic "OCF1", kind 1 (Request), int32 little-endian length.
header=$(printf 'OCF1\\x01\\x%02x\\x%02x\\x%02x\\x%02x' $((len & 255)) $((len >> 8 & 255)) $((len >> 16 & 255)) $((len >> 24 & 255)))
{ printf "$header"; printf '%s' "$json"; } | "$worker" --stdio | tail -c +10
echo
