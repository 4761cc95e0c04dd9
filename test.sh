#!/usr/bin/env bash
# The test command (as root: it installs packages, writes /etc/hosts and serves port 443): installs what is missing,
# starts the stand-ins, builds, and runs the tests on a private X display.
set -euo pipefail
cd "$(dirname "$0")"
packages=(mono-devel libgdiplus xvfb xauth fvwm tesseract-ocr tesseract-ocr-eng tesseract-ocr-chi-sim
  fonts-wqy-microhei fonts-thai-tlwg ca-certificates-mono openssl gcc curl)
missing=()
for package in "${packages[@]}"; do
  dpkg-query -W -f='${Status}' "$package" 2>/dev/null | grep -q "ok installed" || missing+=("$package")
done
if ((${#missing[@]})); then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi
bash stubs/start.sh
# The default UI language follows the system's; SelfTest and PhraseForm's checks expect the Chinese default.
export LC_ALL=C.UTF-8
# Settings and the device identity the tests make stay out of the user's own.
XDG_DATA_HOME=$(mktemp -d) .ci/xrun dotnet test tests/TranslatorTool.Tests
