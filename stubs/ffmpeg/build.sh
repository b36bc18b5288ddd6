#!/usr/bin/env bash
# Stands in for the FFmpeg 7.1 native libraries the program's H.264 decoder loads through FFmpeg.AutoGen 7.1.1
# (libavcodec.so.61, libavutil.so.59): Debian 12 ships only FFmpeg 5.1, so this builds them from Debian's ffmpeg 7.1
# source package (trixie's). The source comes through a private apt configuration under the cache folder (its own
# sources list holding only trixie's deb-src line, its own lists and cache), never the machine's own sources. Only
# the H.264 decoder and parser are built. The result is kept in the cache folder, so a second run only copies it.
#
# Usage: stubs/ffmpeg/build.sh [OUTDIR]
#   OUTDIR            where libavcodec.so.61 and libavutil.so.59 are put (default: stubs/ffmpeg/out, which the
#                     program's build copies to platform-tools/linux/ffmpeg/)
#   UT2_FFMPEG_CACHE  the cache folder (default: ${XDG_CACHE_HOME:-~/.cache}/UndergroundTool2/ffmpeg-7.1)
#   UT2_DEBIAN_MIRROR the archive the deb-src line names (default: the host of the machine's own Debian sources)
# Needs: apt-get, dpkg-dev (dpkg-source, patch, xz), gcc, make.
set -euo pipefail

here="$(cd "$(dirname "$0")" && pwd)"
out="${1:-$here/out}"
cache="${UT2_FFMPEG_CACHE:-${XDG_CACHE_HOME:-$HOME/.cache}/UndergroundTool2/ffmpeg-7.1}"
libs=(libavcodec.so.61 libavutil.so.59)

built() {
    local lib
    for lib in "${libs[@]}"; do [ -s "$cache/lib/$lib" ] || return 1; done
}

if ! built; then
    # The archive the machine already reaches: the first Debian archive URI of its own apt sources.
    mirror="${UT2_DEBIAN_MIRROR:-$(grep -rhoE 'https?://[^ ]+/debian/?( |$)' /etc/apt/sources.list /etc/apt/sources.list.d/ 2>/dev/null \
        | head -n1 | tr -d ' ' || true)}"
    if [ -z "$mirror" ]; then
        echo "build.sh: the machine's apt sources name no Debian archive; set UT2_DEBIAN_MIRROR to one" >&2
        exit 1
    fi

    apt="$cache/apt"
    mkdir -p "$apt/etc/sources.list.d" "$apt/etc/preferences.d" "$apt/lists/partial" "$apt/cache/archives/partial" "$cache/src"
    echo "deb-src [signed-by=/usr/share/keyrings/debian-archive-keyring.gpg] ${mirror%/} trixie main" > "$apt/etc/sources.list"
    aptopts=(
        -o Dir::Etc::SourceList="$apt/etc/sources.list"
        -o Dir::Etc::SourceParts="$apt/etc/sources.list.d"
        -o Dir::Etc::Preferences="$apt/etc/preferences"
        -o Dir::Etc::PreferencesParts="$apt/etc/preferences.d"
        -o Dir::State="$apt"
        -o Dir::State::Lists="$apt/lists"
        -o Dir::Cache="$apt/cache"
        -o Dir::Cache::pkgcache=""
        -o Dir::Cache::srcpkgcache=""
        -o APT::Sandbox::User="$(id -un)"
    )
    apt-get "${aptopts[@]}" update
    rm -rf "$cache/src" && mkdir -p "$cache/src"
    (cd "$cache/src" && apt-get "${aptopts[@]}" source ffmpeg)

    srcdir="$(find "$cache/src" -mindepth 1 -maxdepth 1 -type d -name 'ffmpeg-*' | head -n1)"
    case "$(basename "$srcdir")" in
        ffmpeg-7.1*) ;;
        *) echo "build.sh: trixie's ffmpeg source is $(basename "$srcdir"), not 7.1 (libavcodec.so.61)" >&2; exit 1 ;;
    esac

    cd "$srcdir"
    ./configure --prefix="$cache/install" \
        --disable-everything --enable-decoder=h264 --enable-parser=h264 --disable-programs --disable-doc --enable-shared \
        --disable-static --disable-avformat --disable-avdevice --disable-avfilter --disable-swscale --disable-swresample \
        --disable-network --disable-x86asm
    make -j"$(nproc)"
    make install
    mkdir -p "$cache/lib"
    for lib in "${libs[@]}"; do cp -L "$cache/install/lib/$lib" "$cache/lib/$lib"; done
    built
fi

mkdir -p "$out"
for lib in "${libs[@]}"; do cp "$cache/lib/$lib" "$out/$lib"; done
echo "FFmpeg 7.1 libraries in $out: ${libs[*]}"
