#!/bin/sh
# 全体のビルド (代替デバイス、代替macOS、アプリ、代替サーバー) とテスト
set -e
cd "$(dirname "$0")"
mkdir -p stubs/bin
gcc -shared -fPIC -o stubs/bin/libRdCIDinfo.so stubs/libRdCIDinfo.c
gcc -shared -fPIC -o stubs/bin/libNavCX.so stubs/libNavCX.c
gcc -shared -fPIC -o stubs/bin/libuname.so stubs/uname.c -ldl
dotnet build src/MapUpdate.csproj
dotnet build stubs/MapServer/MapServer.csproj
if [ "$1" != "--no-test" ]; then dotnet test tests; fi
