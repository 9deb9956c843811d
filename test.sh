#!/usr/bin/env bash
# Builds every part and runs every test under Mono, with an X display for the WinForms parts.
# Mono keeps HKCU under $HOME/.mono/registry and HKLM under $MONO_REGISTRY_PATH: the tests get
# a temporary folder for both; the NuGet cache stays where it was. The test projects run one
# after another: several of them serve the pipe "Analytic-Process" and share the registry.
set -euo pipefail
cd "$(dirname "$0")"
if [ -z "${TEST_SH_DISPLAY:-}" ]; then
  export NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}" DOTNET_CLI_HOME="${DOTNET_CLI_HOME:-$HOME}"
  export HOME="$(mktemp -d)" MONO_REGISTRY_PATH="$(mktemp -d)" TEST_SH_DISPLAY=1
  exec xvfb-run -a "$0" "$@"
fi
# A system tray on the display: the tray icon of part 003 is then really embedded, as on a desktop.
trayer > /dev/null 2>&1 &
dotnet build BelneVanClient.slnx
dotnet test BelneVanClient.slnx --no-build -m:1 "$@"
