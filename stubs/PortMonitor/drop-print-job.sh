#!/usr/bin/env bash
# Stands in for the Windows port monitor LanneTecPortMonitor.dll (port "LanneTec Printer Port"), which cannot run
# here: it drops one print job into the print output folder the way the port monitor does, and the way 007
# PrintJobManager and the 004 print monitor read it:
#   <base>.started.json            when the job starts            {"JobId":..,"DocumentName":..,"XpsName":..}
#   <base>.temp.xps -> <xps>       the document while it spools, renamed when it is complete
#   <base>.completed.json          when the job ends              (same fields)
#   <base>.aborted.json            instead, when the job is aborted (same fields and "Reason"); no .xps is left
#
# Usage: drop-print-job.sh [options]
#   --folder DIR       the print output folder; default: $IXRARIA_PRINT_OUTPUT, else
#                      ${XDG_CONFIG_HOME:-$HOME/.config}/IxraRia/print/Output (IxraRiaData.AppDataPrintOutputDir)
#   --name NAME        the printed document's name (default: "Sample document")
#   --job-id N         the spooler's job id (default: a random one)
#   --xps FILE         the document to drop (default: sample.xps beside this script)
#   --empty            drop an empty document (the printer produced nothing)
#   --no-xps           drop no document at all
#   --abort [REASON]   end the job as aborted, with REASON (default: "cancelled")
#   --started-only     write the started marker only (the job stays open)
#   --delay SECONDS    pause between the started marker and the job's end (default: 1)
set -euo pipefail

script_dir="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
folder="${IXRARIA_PRINT_OUTPUT:-${XDG_CONFIG_HOME:-$HOME/.config}/IxraRia/print/Output}"
name="Sample document"
job_id=""
xps="$script_dir/sample.xps"
content="file"
end="completed"
reason=""
delay=1

while [ $# -gt 0 ]; do
  case "$1" in
    --folder) folder="$2"; shift 2 ;;
    --name) name="$2"; shift 2 ;;
    --job-id) job_id="$2"; shift 2 ;;
    --xps) xps="$2"; shift 2 ;;
    --empty) content="empty"; shift ;;
    --no-xps) content="none"; shift ;;
    --abort)
      end="aborted"; reason="cancelled"; shift
      if [ $# -gt 0 ] && [ "${1#--}" = "$1" ]; then reason="$1"; shift; fi ;;
    --started-only) end="none"; shift ;;
    --delay) delay="$2"; shift 2 ;;
    -h|--help) sed -n '2,24p' "$0"; exit 0 ;;
    *) echo "unknown option: $1" >&2; exit 2 ;;
  esac
done

[ -n "$job_id" ] || job_id=$(( RANDOM + 1 ))
base="job_${job_id}_$(date +%Y%m%d%H%M%S)_$$"
xps_name="$base.xps"
mkdir -p "$folder"

# JSON string escaping for the document name (backslash and double quote).
json_name=$(printf '%s' "$name" | sed -e 's/\\/\\\\/g' -e 's/"/\\"/g')

write_json() { # <file> [reason]: created in place, as the watchers only see files created in the folder
  local file="$1" extra=""
  if [ $# -gt 1 ]; then extra=$(printf ',"Reason":"%s"' "$2"); fi
  printf '{"JobId":%s,"DocumentName":"%s","XpsName":"%s"%s}\n' "$job_id" "$json_name" "$xps_name" "$extra" > "$folder/$file"
  echo "dropped $folder/$file"
}

write_json "$base.started.json"

case "$content" in
  file) cp "$xps" "$folder/$base.temp.xps" ;;
  empty) : > "$folder/$base.temp.xps" ;;
  none) ;;
esac

[ "$end" = "none" ] && exit 0
sleep "$delay"

if [ "$end" = "aborted" ]; then
  rm -f "$folder/$base.temp.xps"
  write_json "$base.aborted.json" "$reason"
else
  if [ "$content" != "none" ]; then
    mv "$folder/$base.temp.xps" "$folder/$xps_name"
    echo "dropped $folder/$xps_name"
  fi
  write_json "$base.completed.json"
fi
