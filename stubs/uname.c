/* 代替ホスト: uname の release を Darwin 20.6.0 (macOS 11) として返す (LD_PRELOAD) */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <sys/utsname.h>

int uname(struct utsname *buf)
{
    int (*real)(struct utsname *) = (int (*)(struct utsname *))dlsym(RTLD_NEXT, "uname");
    int ret = real(buf);
    if (ret == 0) strcpy(buf->release, "20.6.0");
    return ret;
}
