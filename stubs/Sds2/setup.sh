#!/usr/bin/env bash
# Setup step for the SDS2 stand-in (see Sds2Api.cs): makes a stand-in SDS2 install and registers it
# where Sds2Link looks, HKLM\SOFTWARE\Design Data\SDS2\<version>\SDS2_BINDIR, in Mono's registry.
#
#   stubs/Sds2/setup.sh [install folder] [version]      (defaults: ~/sds2-standin, 2025)
#
# The install is <folder>/<version>/bin (the stand-in API) and <folder>/<version>/data, the default
# data directory, with the example job. Prints the bin folder to set as Sds2.BinDirectory.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(mkdir -p "${1:-$HOME/sds2-standin}" && cd "${1:-$HOME/sds2-standin}" && pwd)
version="${2:-2025}"
bin="$root/$version/bin"

dotnet build "$here/DesignData.SDS2.csproj" -nologo -v q -o "$bin" >/dev/null
mkdir -p "$root/$version/data"
cp -r "$here/data/." "$root/$version/data/"
csharp -e "using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\Design Data\\SDS2\\$version\")) k.SetValue(\"SDS2_BINDIR\", \"$bin\");"
echo "SDS2 stand-in $version registered: $bin"
