#!/bin/sh
# Stand-in for the appliance's network script that NICUtil.setNICInformation runs through sudo
# as $ZALDENOR_DIR/host/changeip.sh: it records the flags it was given, one call a line, in
# changeip.log beside itself, and changes nothing on this machine.
echo "$*" >> "$(dirname "$0")/changeip.log"
