#!/bin/sh
# Stand-in setting for the web services DortaLia calls: points the host names the library holds
# at this machine, where stubs/GeoServices answers them, by adding one line to /etc/hosts when it
# isn't there yet (needs root).
strLine="127.0.0.1 www.google.com www.geobytes.com ws.cdyne.com checkip.dyndns.org"
grep -qxF "$strLine" /etc/hosts || echo "$strLine" >> /etc/hosts
