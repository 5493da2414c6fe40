#!/usr/bin/env bash
# The agent's jobs through the program itself: its published Windows build under Wine (which sees
# / as Z:), on temporary folders. Each case checks what the run left on disk and in the logs.
set -u
agent=$(realpath "${1:-out/agent/NasSync.Agent.exe}")
work=$(mktemp -d)
win() { printf 'Z:%s' "${1//\//\\}"; }
export WINEPREFIX=$work/prefix WINEDEBUG=-all
# The hash list's feed is a local folder, so no run reaches out.
mkdir -p "$work/feed" && touch "$work/feed/year.csv" "$work/feed/sha256.txt"
export NASSYNC_PROTECT_FEED=$(win "$work/feed")
wineboot -i >/dev/null 2>&1
passed=0 failed=0
check() {
    if eval "$2"; then passed=$((passed + 1)); echo "ok: $1"
    else failed=$((failed + 1)); echo "FAILED: $1"; fi
}
# 1. --engine A B, the end of stdin being the end of the run: kept open while it lasts.
engine() { wine "$agent" --engine "$@" < <(sleep 120) > "$work/engine.out" 2>&1; echo $?; }
mkdir -p "$work/a" "$work/b"
echo only-a > "$work/a/only-a.txt"; echo only-b > "$work/b/only-b.txt"
echo first > "$work/a/changed.txt"; echo gone > "$work/a/deleted.txt"; echo same > "$work/a/both.txt"
rc=$(engine "$(win "$work/a")" "$(win "$work/b")")
check "engine: files only on one side cross" '[ "$rc" = 0 ] && [ -f "$work/b/only-a.txt" ] && [ -f "$work/a/only-b.txt" ] && [ -f "$work/b/deleted.txt" ]'
sleep 2
echo second > "$work/a/changed.txt"; rm "$work/b/deleted.txt"
echo left-a > "$work/a/both.txt"; echo right-b > "$work/b/both.txt"
rc=$(engine "$(win "$work/a")" "$(win "$work/b")")
check "engine: a change crosses, a deletion crosses, a change on both sides is a conflict" \
    '[ "$rc" = 1 ] && [ "$(cat "$work/b/changed.txt")" = second ] && [ ! -e "$work/a/deleted.txt" ] &&
     [ "$(cat "$work/a/both.txt")" = left-a ] && [ "$(cat "$work/b/both.txt")" = right-b ] && grep -q "both.txt" "$work/engine.out"'
# 2. A Move pair's next run (the arguments PairRunner gives it) leaves the file moved off this PC alone.
mkdir -p "$work/m/pc" "$work/m/nas"
echo old > "$work/m/pc/old.bin"; echo young > "$work/m/pc/young.txt"
move=(-force "$(win "$work/m/pc")" -nodeletion "$(win "$work/m/nas")")
rc=$(engine "${move[@]}" "$(win "$work/m/pc")" "$(win "$work/m/nas")")
rm "$work/m/pc/old.bin"; echo old.bin > "$work/m/moved"
rc=$(engine "${move[@]}" -moved "$(win "$work/m/moved")" "$(win "$work/m/pc")" "$(win "$work/m/nas")")
check "engine: a Move pair's moved file stays on the NAS, with no skip" \
    '[ "$rc" = 0 ] && [ -f "$work/m/nas/old.bin" ] && grep -qF "\"Skipped\":[]" "$work/engine.out"'

# The headless agent on a data folder of its own, until a condition holds; then --stop.
headless() {
    local data=$1
    NASSYNC_DATA_DIR=$(win "$data") wine "$agent" --headless > "$data/agent.out" 2>&1 &
    local pid=$!
    local seen=1
    for _ in $(seq 60); do eval "$2" && { seen=0; break; }; sleep 1; done
    NASSYNC_DATA_DIR=$(win "$data") wine "$agent" --stop; local stopped=$?
    for _ in $(seq 30); do kill -0 $pid 2>/dev/null || break; sleep 1; done
    ! kill -0 $pid 2>/dev/null && [ $seen = 0 ] && [ $stopped = 0 ]
}
# Writes a data folder's settings.json with these settings besides "configured".
settings() { mkdir -p "$1"; printf '{"configured": true, %s}' "$2" > "$1/settings.json"; }
# A folder as a JSON string, and a pair of two folders as JSON (the folders are made).
json() { printf '"%s"' "$(win "$1" | sed 's/\\/\\\\/g')"; }
pair() { mkdir -p "$2" "$3"; printf '{"id": "%s", "local": %s, "nas": %s%s}' "$1" "$(json "$2")" "$(json "$3")" "${4:+, $4}"; }

# 3. --headless syncs its pair at start; --stop answers 0 and the agent is gone.
settings "$work/d2" "\"fileSync\": {\"pairs\": [$(pair p1 "$work/h/pc" "$work/h/nas")]}"
echo pc > "$work/h/pc/pc.txt"
check "headless: the pair syncs at start, then --stop ends the agent" 'headless "$work/d2" "[ -f \"$work/h/nas/pc.txt\" ]"'

# 4. Notes Sync with a vault and a NAS folder syncs by itself at start.
mkdir -p "$work/vault" "$work/notes"; echo note > "$work/vault/note.md"
settings "$work/d3" "\"notes\": {\"vault\": $(json "$work/vault"), \"nas\": $(json "$work/notes")}"
check "headless: Notes Sync syncs at start" 'headless "$work/d3" "[ -f \"$work/notes/note.md\" ]"'

# 5. Fill & Spill: a two-way pair over its 1 GB limit spills its oldest file, 1.1 GB and five days old (both sides
# hold it, as holes on disk), to the NAS at start; a new file then starts the next run, which leaves the NAS copy
# in place and the file off this PC.
settings "$work/d5" "\"fileSync\": {\"pairs\": [$(pair p1 "$work/s/pc" "$work/s/nas" '"limit": "1:0"')]}"
for side in pc nas; do truncate -s 1100M "$work/s/$side/old-big.bin"; touch -d '5 days ago' "$work/s/$side/old-big.bin"; done
echo new > "$work/s/pc/new.txt"
runs() { cat "$work/d5/Logs/"*.log 2>/dev/null | grep -c "finished (exit"; }
synced_again() { [ "$(runs)" -ge 1 ] && { [ -e "$work/s/pc/later.txt" ] || echo later > "$work/s/pc/later.txt"; } && [ -f "$work/s/nas/later.txt" ]; }
check "Fill & Spill: a spilled file stays on the NAS and off this PC after the next run" \
    'headless "$work/d5" synced_again && [ -f "$work/s/nas/old-big.bin" ] && [ ! -e "$work/s/pc/old-big.bin" ] &&
     grep -qx old-big.bin "$work/d5/Pairs/p1.moved" && grep -q old-big.bin "$work/d5/Logs/spilled_to_nas.log"'

# 6. Under Basic (the trial began eight days ago) only the free pair syncs. Last, as the trial's
# copy in the Wine prefix keeps that start.
settings "$work/d4" "\"fileSync\": {\"freePair\": \"p2\", \"pairs\": [$(pair p1 "$work/c/pc1" "$work/c/nas1"), $(pair p2 "$work/c/pc2" "$work/c/nas2")]}"
echo "{\"trial\": $(( $(date +%s) - 8 * 86400 ))}" > "$work/d4/license.json"
echo one > "$work/c/pc1/one.txt"; echo two > "$work/c/pc2/two.txt"
check "Basic: only the free pair syncs" \
    'headless "$work/d4" "[ -f \"$work/c/nas2/two.txt\" ] && grep -q \"Waiting for Pro: pc1\" \"$work/d4/Logs/\"*.log" && [ ! -e "$work/c/nas1/one.txt" ]'

wineserver -k 2>/dev/null
rm -rf "$work"
echo "wine: $passed passed, $failed failed"
[ $failed = 0 ]
