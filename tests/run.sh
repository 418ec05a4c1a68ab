#!/usr/bin/env bash
# Runs the tests inside a network namespace made for them (as root): the app namespace holds the tests
# with loopback up and a veth to a test-host namespace on 10.77.0.0/24, where avahi-daemon publishes a
# name and a service and a web server listens on port 80. Scans reach nothing else. Torn down on exit.
set -euo pipefail
cd "$(dirname "$0")/.."

APP=perceptron-app HOST=perceptron-host
APP_IP=10.77.0.1 HOST_IP=10.77.0.2 HOST_MAC=02:77:00:00:00:02
pids=()
work=

cleanup() {
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null && wait "$pid" 2>/dev/null || true; done
    ip netns del "$APP" 2>/dev/null || true
    ip netns del "$HOST" 2>/dev/null || true
    rm -rf "/etc/netns/$APP" "/etc/netns/$HOST" ${work:+"$work"}
    rmdir /etc/netns 2>/dev/null || true
}
cleanup
trap cleanup EXIT
work=$(mktemp -d)

# Build outside: restoring needs the network, which the namespaces do not have.
dotnet build tests/Perceptron.Tests -v q -nologo -clp:ErrorsOnly

ip netns add "$APP"
ip netns add "$HOST"
ip link add pcp-app netns "$APP" type veth peer name pcp-host netns "$HOST"
ip -n "$HOST" link set pcp-host address "$HOST_MAC"
ip -n "$APP" addr add "$APP_IP/24" dev pcp-app
ip -n "$HOST" addr add "$HOST_IP/24" dev pcp-host
for ns in "$APP" "$HOST"; do ip -n "$ns" link set lo up; done
ip -n "$APP" link set pcp-app up
ip -n "$HOST" link set pcp-host up
# mDNS, SSDP, SDDP and LLMNR send to 224.0.0.0/4; without a route every send fails.
ip -n "$APP" route add 224.0.0.0/4 dev pcp-app
ip -n "$HOST" route add 224.0.0.0/4 dev pcp-host

# `ip netns exec` binds /etc/netns/NS/* over /etc: reverse DNS of the test host comes from the app's
# hosts file, and any other name lookup goes to 127.0.0.1 inside the namespace.
mkdir -p "/etc/netns/$APP" "/etc/netns/$HOST/avahi/services"
printf '127.0.0.1 localhost\n%s testhost.lan\n' "$HOST_IP" >"/etc/netns/$APP/hosts"
echo 'nameserver 127.0.0.1' >"/etc/netns/$APP/resolv.conf"
cat >"/etc/netns/$HOST/avahi/avahi-daemon.conf" <<EOF
[server]
host-name=perceptron-testhost
use-ipv6=no
allow-interfaces=pcp-host
enable-dbus=no
EOF
cat >"/etc/netns/$HOST/avahi/services/web.service" <<EOF
<?xml version="1.0" standalone='no'?>
<!DOCTYPE service-group SYSTEM "avahi-service.dtd">
<service-group>
  <name>Perceptron Test Web</name>
  <service><type>_http._tcp</type><port>80</port><txt-record>path=/status</txt-record></service>
</service-group>
EOF

ip netns exec "$HOST" avahi-daemon --no-drop-root --no-chroot --no-rlimits >"$work/avahi.log" 2>&1 &
pids+=($!)
mkdir "$work/www" "$work/data"
ip netns exec "$HOST" python3 -m http.server 80 --bind "$HOST_IP" --directory "$work/www" >"$work/http.log" 2>&1 &
pids+=($!)
# avahi probes its names for about a second before it answers.
for _ in $(seq 50); do grep -q 'successfully established' "$work/avahi.log" && break; sleep 0.2; done

PERCEPTRON_TEST_HOST=$HOST_IP PERCEPTRON_TEST_MAC=$HOST_MAC XDG_DATA_HOME="$work/data" \
    ip netns exec "$APP" dotnet test tests/Perceptron.Tests --no-build "$@"
