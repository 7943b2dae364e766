#!/bin/sh
# Starts the EtherCAT slave-segment stand-in (ecatseg.py) for 002_FCAT, as root: a veth pair whose
# end "fcat" stays here for FCAT (LanName) and whose peer end sits in a network namespace of its own,
# where the stand-in answers FCAT's frames. Runs in the foreground; Ctrl+C or a kill ends it.
#   run-segment.sh [SLAVES]   SLAVES: comma list of hub,y,x,io,drive,eoe (default the first five)
#   run-segment.sh down       removes the namespace and the pair
# LAN, PEER and NS name the card, its peer and the namespace (fcat, fcatpeer, fcatseg).
LAN=${LAN:-fcat}; PEER=${PEER:-fcatpeer}; NS=${NS:-fcatseg}
if [ "$1" = down ]; then
    ip netns del "$NS" 2>/dev/null; ip link del "$LAN" 2>/dev/null; exit 0
fi
ip netns list | grep -qw "$NS" || ip netns add "$NS" || exit 1
if ! ip netns exec "$NS" ip link show "$PEER" >/dev/null 2>&1; then
    ip link show "$PEER" >/dev/null 2>&1 || { ip link del "$LAN" 2>/dev/null; ip link add "$LAN" type veth peer name "$PEER"; } || exit 1
    ip link set "$PEER" netns "$NS" || exit 1
fi
ip link set "$LAN" up && ip netns exec "$NS" ip link set "$PEER" up || exit 1
exec ip netns exec "$NS" python3 -u "$(dirname "$0")/ecatseg.py" "$PEER" ${1:-hub,y,x,io,drive}
