#!/usr/bin/env bash
# Builds everything, then runs the tests inside a private network namespace (lo and a veth pair
# with 10.77.0.1/8), so that no test traffic leaves this machine. Needs root, iproute2 and unshare.
set -eu
cd "$(dirname "$0")"
dotnet build RaldeRia.slnx
exec unshare --net --mount bash -c '
  set -eu
  mount -t sysfs sysfs /sys
  ip link set lo up
  ip link add veth0 type veth peer name veth1
  ip addr add 10.77.0.1/8 dev veth0
  ip link set veth0 up
  ip link set veth1 up
  export RALDERIA_TEST_NETNS=1
  dotnet test tests/RaldeRia.Tests --no-build'
