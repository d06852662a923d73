#!/bin/bash
# Starts the program: MariaDB with the schema (setup.sh), the build, the sample configuration where
# FTSettings reads it (<user application data>/Configuration, only when none is there), then
# DraraNia.exe under Mono (under Xvfb when there is no display). Arguments go to the program.
set -e
cd "$(dirname "$0")/.."
bash tools/setup.sh
dotnet build DraraNia/DraraNia.csproj -v q -nologo
config="${XDG_CONFIG_HOME:-$HOME/.config}/DraraNia/DraraNia/Configuration"
if [ ! -d "$config" ]; then
  mkdir -p "$(dirname "$config")"
  cp -r DraraNia/bin/Debug/Configuration "$config"
fi
# the sample's remote subscription is served by the stand-in web services
grep -qs webService "$config"/Subscriptions/*.xml && bash tools/webservices.sh
export DRARANIA_OUTLOOK_STORE="${DRARANIA_OUTLOOK_STORE:-${XDG_CONFIG_HOME:-$HOME/.config}/DraraNia/Outlook}"
export MONO_IOMAP=all
if [ -n "$DISPLAY" ]; then
  exec mono DraraNia/bin/Debug/DraraNia.exe "$@"
else
  # Nobody can answer the agreement dialog on a virtual display: record the answer its OK records.
  agreed="$HOME/.mono/registry/CurrentUser/software/drarania/drarania/subscriptions"
  if [ ! -f "$agreed/values.xml" ]; then
    mkdir -p "$agreed"
    printf '<values>\n<value name="Sample"\ntype="int">1</value>\n<value name="Remote"\ntype="int">1</value>\n</values>\n' > "$agreed/values.xml"
  fi
  exec xvfb-run -a -s "-screen 0 1024x768x24" mono DraraNia/bin/Debug/DraraNia.exe "$@"
fi
