/* Stand-in for Windows' kernel32.dll, loaded into mono with LD_PRELOAD: MoveFileExW prints the move it
   was asked for (a null target with flag 4, MOVEFILE_DELAY_UNTIL_REBOOT, deletes at restart) and
   reports success. */
#include <stdint.h>
#include <stdio.h>

static void put(const uint16_t *text)
{
    for (; *text; text++)
        if (*text < 0x80) putchar(*text);
        else if (*text < 0x800) printf("%c%c", 0xc0 | *text >> 6, 0x80 | (*text & 0x3f));
        else printf("%c%c%c", 0xe0 | *text >> 12, 0x80 | (*text >> 6 & 0x3f), 0x80 | (*text & 0x3f));
}

int MoveFileExW(const uint16_t *from, const uint16_t *to, int flags)
{
    printf("MoveFileEx: ");
    put(from);
    if (!to && flags == 4) printf(" is deleted at restart\n");
    else { printf(" to "); if (to) put(to); printf(" (flags %d)\n", flags); }
    fflush(stdout);
    return 1;
}
