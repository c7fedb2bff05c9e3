#!/usr/bin/env bash
# 构建 wintun.dll 替身(见 wintun.c)到 stubs/wintun/build/,并让 kernel32.dll 指向同一文件。
# 使用:LD_LIBRARY_PATH=stubs/wintun/build(让 NativeLibrary.TryLoad("wintun.dll") 与 DllImport 找到它),
#       PATH=stubs/wintun:$PATH(netsh 替身)。
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p build
gcc -shared -fPIC -O2 -Wall -o build/wintun.dll wintun.c
ln -sf wintun.dll build/kernel32.dll
