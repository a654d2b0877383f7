#!/bin/bash
# 地図更新ツールを代替のデバイス・コマンド・サーバーで起動する (README 参照)。
#   見本 (stubs/sample) が無ければ作り、代替サーバーが動いていなければ裏で起動する。
#   MAPUPDATE_SDCARDS を指定すればそのカード一覧を使う。
here=$(cd "$(dirname "$0")" && pwd)
sample=$here/sample
[ -f "$sample/cards.txt" ] || "$here/make_sample.sh" "$sample"
export MAPUPDATE_SDCARDS=${MAPUPDATE_SDCARDS:-$sample/cards.txt}
if ! (exec 3<>/dev/tcp/127.0.0.1/18080) 2>/dev/null; then
    dotnet "$here/MapServer/bin/MapServer.dll" --data "$sample/data" --volume 256k > "$sample/server.log" 2>&1 &
    for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/18080) 2>/dev/null && break; sleep 0.2; done
fi
export PATH=$here:$PATH LD_PRELOAD=$here/bin/libuname.so LD_LIBRARY_PATH=$here/bin
# macOS (Xamarin.Mac) と同じく「書類」の特殊フォルダをホームにする (ツールは /Documents を付けて一時フォルダにする)
export XDG_DOCUMENTS_DIR=$HOME
mkdir -p "$HOME/Documents"
exec "$here/../src/bin/MapUpdate.app/Contents/MacOS/MapUpdate" "$@"
