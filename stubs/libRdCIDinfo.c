/* 代替カードリーダー: libRdCIDinfo (SDカード枚数とCIDの取得)。
 * カード一覧は環境変数 MAPUPDATE_SDCARDS のファイル、1行1枚:
 *   <デバイス> <CID 16進32桁> <s1のマウントポイント> <s2のマウントポイント> */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* n枚目 (1から) のカードの行を読む。無ければ 0 */
static int read_card(int n, char *dev, char *cid)
{
    const char *path = getenv("MAPUPDATE_SDCARDS");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[4096];
    int i = 0, found = 0;
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "%255s %32s", dev, cid) != 2) continue;
        if (++i == n) { found = 1; break; }
    }
    fclose(f);
    return found;
}

/* "dev1:dev2:…:" を書き、枚数を返す */
int scan_ATPCards(char *paths)
{
    char dev[256], cid[33];
    int n = 0;
    paths[0] = '\0';
    while (read_card(n + 1, dev, cid)) {
        strcat(paths, dev);
        strcat(paths, ":");
        n++;
    }
    return n;
}

/* n枚目のカードのCID 16バイトを書き、1を返す (カードが無ければ 0) */
int ATPSDCid(int disknum, unsigned char *cid, unsigned int *retryCnt, char *controller)
{
    char dev[256], hex[33];
    if (!read_card(disknum, dev, hex) || strlen(hex) != 32) return 0;
    for (int i = 0; i < 16; i++) {
        unsigned int b;
        sscanf(hex + 2 * i, "%2x", &b);
        cid[i] = (unsigned char)b;
    }
    return 1;
}
