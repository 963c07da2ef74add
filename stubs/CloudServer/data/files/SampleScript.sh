#!/bin/sh
# Sample package with a custom script (it tells the service to skip the registry confirmation).
echo "SampleScript installed by $0" >> "${TMPDIR:-/tmp}/torritix-installs.log"
