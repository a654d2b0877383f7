#!/bin/sh
# 代替サーバーと代替カードの見本を作る: make_sample.sh <フォルダ>
#   <フォルダ>/data   地図データ (CMU 1つ、今年度までの4年度)
#   <フォルダ>/card   カード (s1: NAVI に2番目に古い地図と全ゼロの LCINFO.KWI、s2: NAVI2)
#   <フォルダ>/cards.txt  カード一覧 (MAPUPDATE_SDCARDS)
set -e
dir=$1
mkdir -p "$dir/data" "$dir/card/NAVI" "$dir/card/NAVI2"
dir=$(cd "$dir" && pwd)
y=$(date +%Y); [ "$(date +%m)" -ge 4 ] || y=$((y - 1))
first=$((y - 3))
for year in $first $((first + 1)) $((first + 2)) $y; do
    v=MMM4M0JP${year}001
    m=$dir/data/$v
    mkdir -p "$m"
    { head -c 424 /dev/zero; printf '%s\000' "$v"; head -c 87 /dev/zero; } > "$m/ALLDATA.KWI"
    echo "$year" > "$m/VERSION.TXT"
    head -c 3000 /dev/urandom > "$m/STATION.KWI"
    head -c 2000 /dev/urandom > "$m/TGNAME.KWI"
    head -c 700000 /dev/urandom > "$m/MAPDATA.KWI"
    echo "CMU$(echo $first | cut -c3-4) $first-$y $year $year/04" > "$dir/data/$v.info"
done
cp "$dir/data/MMM4M0JP$((first + 1))001/"* "$dir/card/NAVI/"
head -c 512 /dev/zero > "$dir/card/NAVI/LCINFO.KWI"
cid=$(od -An -tx1 -N16 /dev/urandom | tr -d ' \n' | tr a-f A-F)
echo "/dev/disk4 $cid $dir/card/NAVI $dir/card/NAVI2" > "$dir/cards.txt"
