#!/usr/bin/env bash
# Builds the vendor-library stand-ins (see each .c file's top) into stubs/vendor-libs/lib, under the
# vendor libraries' own file names, and SDRplay's service stand-in beside them. A file already newer
# than its sources is left as it is. Put the folder on LD_LIBRARY_PATH to have the program use them.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p lib
cc=${CC:-gcc}
flags=(-O2 -Wall -Wextra -fvisibility=hidden -pthread)

build() { # build <output> <source> [-shared …]
    local out=lib/$1 source=$2
    shift 2
    if [[ -e $out && $out -nt $source && $out -nt standin.h && $out -nt airspy-family.h ]]; then return; fi
    "$cc" "${flags[@]}" "$@" -o "$out.tmp" "$source" -lm
    mv "$out.tmp" "$out"
}

library() { build "$1" "$2" -shared -fPIC -Wl,-soname,"$1"; }

library libairspy.so.0 airspy.c
library libhydrasdr.so.0 hydrasdr.c
library libairspyhf.so.1 airspyhf.c
library libhackrf.so.0 hackrf.c
library libbladeRF.so.2 bladerf.c
library libfobos.so.0 fobos.c
library libsdrplay_api.so.3 sdrplay_api.c
build sdrplay_apiService sdrplay_apiService.c
