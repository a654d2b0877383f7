/* 代替ナビライブラリ: libNavCX (LCINFO.KWI のコピーガードレコード)。
 * レコードは固定長 CPY_GRD_SIZE (common.CPY_GRD_SIZE と同じ):
 *   0-7 "NAVCXCG" / 8-23 CID / 24-87 地図バージョン / 残り 0 */
#include <string.h>

#define CPY_GRD_SIZE 512

int fs_nav_SDCpyGrdMak(const unsigned char *cid, const char *map_ver, unsigned char *code)
{
    memset(code, 0, CPY_GRD_SIZE);
    memcpy(code, "NAVCXCG", 7);
    memcpy(code + 8, cid, 16);
    strncpy((char *)code + 24, map_ver, 63);
    return 0;
}

/* CIDの無いレコード (未更新カードの全ゼロの LCINFO.KWI) は 0、それ以外は 1 */
int fs_nav_SDCpyGrdInitChk(const unsigned char *code)
{
    for (int i = 8; i < 24; i++)
        if (code[i] != 0) return 1;
    return 0;
}
