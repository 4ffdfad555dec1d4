#!/usr/bin/env bash
# Stand-in for the product's installer (not in this repo): lays out the installed folders under
# "/Program Files", copies the built site and plug-in there, and copies the sample state of the
# stand-ins in stubs/ to $STUBS_DATA. Run it after `dotnet build`.
set -euo pipefail
: "${STUBS_DATA:?set STUBS_DATA to a folder of your own}"
repo=$(cd "$(dirname "$0")/.." && pwd)
root="/Program Files"
site="$root/BRIREVEX/TicketManager/TicketM"
plugins="$root/Microsoft Team Foundation Server 11.0/Application Tier/Web Services/bin/Plugins"
mkdir -p "$site/Configuration" "$root/BRIREVEX/Logs" "$plugins"
rm -rf "$STUBS_DATA" && mkdir -p "$STUBS_DATA"
for sample in "$repo"/stubs/*/sample; do cp -r "$sample"/. "$STUBS_DATA"/; done
cp "$repo"/003_TicketM/Configuration/TicketProcessingService.exe.config "$site/Configuration/"
plugin="$repo/001_CustomEventHandler/bin/Debug/net48"
cp "$plugin"/TicketNotification.dll "$plugin"/Microsoft.Exchange.WebServices.dll "$plugin"/Stubs.Directory.dll "$plugins/"
cp -r "$repo"/003_TicketM/{Web.config,Global.asax,TicketRouting.aspx,App_Data,Reports,bin} "$site/"
