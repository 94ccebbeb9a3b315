#!/bin/sh
# Makes the generated parts of the stand-in editor install in stubs/editor (not committed):
# the bundletool jar, the engine's static libraries, rsp files, symbols and note, and the
# protect tool's runtime libraries. Idempotent; run from anywhere.
# Debian packages needed: clang lld llvm p7zip-full default-jdk-headless python3
set -eu
S=$(cd "$(dirname "$0")" && pwd)
A=$S/editor/Editor/Data/PlaybackEngines/AndroidPlayer
for t in clang ld.lld llvm-ar llvm-objcopy llvm-strip llvm-symbolizer 7za python3 \
         /usr/lib/jvm/default-java/bin/javac /usr/lib/jvm/default-java/bin/jar; do
  command -v "$t" >/dev/null || { echo "setup.sh: missing $t (apt-get install -y clang lld llvm p7zip-full default-jdk-headless python3)" >&2; exit 1; }
done
T=$(mktemp -d); trap 'rm -rf "$T"' EXIT
J=$A/Tools/bundletool-all-0.0.0.jar
if [ ! "$J" -nt "$S/bundletool/BundleTool.java" ]; then
  /usr/lib/jvm/default-java/bin/javac -d "$T/classes" "$S/bundletool/BundleTool.java"
  /usr/lib/jvm/default-java/bin/jar cfe "$J" BundleTool -C "$T/classes" .
fi
CC="clang --target=aarch64-linux-android21 -fPIC -g -O1"
SO="-shared -nostdlib -fuse-ld=lld -Wl,--build-id"
for f in runtime external protect_runtime; do $CC -c "$S/engine/$f.c" -o "$T/$f.o"; done
llvm-ar rcs "$T/libunityruntime.a" "$T/runtime.o"
llvm-ar rcs "$T/libunityexternal.a" "$T/external.o"
$CC $SO "$T/runtime.o" "$T/external.o" -o "$T/libunity.so"
$CC $SO "$T/protect_runtime.o" -o "$T/libprotectruntime.so"
# ELF note: namesz=5, descsz=4, type=1, "Host\0" padded to 8, desc = 1
printf '\005\000\000\000\004\000\000\000\001\000\000\000Host\000\000\000\000\001\000\000\000' > "$T/note_unity"
for b in mono il2cpp; do
  V=$A/Variations/$b
  mkdir -p "$V/CommonStaticLibs/arm64-v8a"
  cp "$T/libunityexternal.a" "$V/CommonStaticLibs/arm64-v8a/"
  cp "$T/note_unity" "$V/CommonStaticLibs/"
  for c in Development Release; do
    mkdir -p "$V/$c/StaticLibs/arm64-v8a" "$V/$c/Libs/arm64-v8a" "$V/$c/Symbols/arm64-v8a"
    cp "$T/libunityruntime.a" "$V/$c/StaticLibs/arm64-v8a/"
    printf '%s\n' --target=aarch64-linux-android21 -fPIC -g -O1 -ffunction-sections \
      '-I"$(UNITY_LIBS)"' > "$V/$c/StaticLibs/arm64-v8a/compile.rsp"
    printf '%s\n' --target=aarch64-linux-android21 $SO '-L"$(UNITY_COMMONSTATICLIBS)"' \
      > "$V/$c/StaticLibs/arm64-v8a/link.rsp"
    cp "$T/libunity.so" "$V/$c/Symbols/arm64-v8a/libunity.dbg.so"
    cp "$T/libunity.so" "$V/$c/Symbols/arm64-v8a/libunity.sym.so"
  done
done
for r in IL2cpp MonoBleedingEdge Mono; do
  R=$S/editor/Editor/Data/Tools/SecurityTools/runtime/$r/arm64-v8a
  mkdir -p "$R" && cp "$T/libprotectruntime.so" "$R/"
done
echo "setup.sh: stand-in editor ready in $S/editor"
