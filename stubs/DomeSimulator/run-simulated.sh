#!/usr/bin/env bash
# Stand-in for plugged-in Pellefen devices: starts simulated ones (DomeSimulator) on pseudo-terminals linked as
# /dev/ttyUSB0, 1, ..., puts the udevadm stand-in first on PATH, then runs the program with the given arguments.
#   run-simulated.sh [--rotation VER] [--mk2 VER] [--shutter2 VER] [--shutter3 VER] [--update-version VER] [-- ARGS]
# (default: one rotation unit at 1.04). As root, in a private mount namespace: /dev is an overlay holding the
# links and /sys/class/tty lists only them, so SerialPort.GetPortNames() finds them. PELLEFEN_DLL=path.dll runs
# that build of the program instead of `dotnet run`.
set -e
here=$(cd "$(dirname "$0")" && pwd)
if [ -z "$DOME_SIM_NS" ]; then
    DOME_SIM_NS=1 exec unshare --mount --propagation private "$here/run-simulated.sh" "$@"
fi

devices=() update=1.0
while [ $# -gt 0 ]; do
    case $1 in
        --rotation|--mk2|--shutter2|--shutter3) devices+=("${1#--} $2"); shift 2 ;;
        --update-version) update=$2; shift 2 ;;
        --) shift; break ;;
        *) break ;;
    esac
done
[ ${#devices[@]} -gt 0 ] || devices=("rotation 1.04")

tmp=$(mktemp -d /tmp/dome-sim.XXXXXX)
pids=()
cleanup() {
    kill "${pids[@]}" 2>/dev/null || true
    wait "${pids[@]}" 2>/dev/null || true
    umount /sys/class/tty /dev/pts /dev/shm /dev 2>/dev/null || true
    rm -rf "$tmp"
}
trap cleanup EXIT
trap 'exit 1' INT TERM

art=${DOME_SIM_ARTIFACTS:-/tmp/art-dome-sim}
dotnet build "$here/DomeSimulator.csproj" --artifacts-path "$art" --nologo -v q >&2

mkdir -p "$tmp/state" "$tmp/upper" "$tmp/work" "$tmp/pts" "$tmp/shm"
mount --bind /dev/pts "$tmp/pts"
mount --bind /dev/shm "$tmp/shm"
mount -t overlay overlay -o "lowerdir=/dev,upperdir=$tmp/upper,workdir=$tmp/work" /dev
mount --move "$tmp/pts" /dev/pts
mount --move "$tmp/shm" /dev/shm
mount -t tmpfs tmpfs /sys/class/tty

n=0
for device in "${devices[@]}"; do
    read -r kind version <<< "$device"
    mkdir -p "/sys/class/tty/ttyUSB$n/device/tty"
    dotnet "$art/bin/DomeSimulator/debug/DomeSimulator.dll" --kind "$kind" --version "$version" \
        --update-version "$update" --port "/dev/ttyUSB$n" --state "$tmp/state" &
    pids+=($!)
    n=$((n + 1))
done
for ((i = 0; i < n; i++)); do
    for _ in $(seq 50); do [ -e "$tmp/state/ttyUSB$i" ] && break; sleep 0.2; done
done

export PATH="$here:$PATH" DOME_SIM_STATE="$tmp/state"
if [ -n "$PELLEFEN_DLL" ]; then
    dotnet "$PELLEFEN_DLL" "$@"
else
    dotnet run --project "$here/../../src/Pellefen/Pellefen.csproj" -- "$@"
fi
