/*
 * Stand-in for Windows' kernel32 (CreateFile, SetFilePointer, ReadFile, WriteFile, CloseHandle)
 * together with the Fenbevel USB programmator board that the project reaches through them.
 * Neither Windows nor the board is on this machine; this library lets the project's own
 * Sector classes run unchanged. It is not the real kernel32 and not the board's firmware:
 * it is written from what the drivers in Ralrono and ProgMemory send and read.
 *
 * The board sits on \\.\PHYSICALDRIVE<FENBEVEL_DRIVE> (default 1); \\.\PHYSICALDRIVE0 is otherwise the
 * machine's own disk (it opens, and carries no board ID); every other drive does not open. GetProcessHandleCount
 * counts the handles CreateFile has opened and CloseHandle has not closed.
 * Sector 7 (byte 0xE00) carries commands and replies, sectors from 0x800 are the memory window.
 * Byte 0x23 of a command names the driver's dialect, and so the chip that answers:
 *   1 - lib1636 RR2/RR4 driver: a 1636RR4, 16 blocks of 128 KiB          (file 1636rr4.bin)
 *   2 - Programmator1636PP5:    a 1636PP5, 128 KiB in 2 sectors          (file 1636pp5.bin)
 *   3 - Programmator1636RR6:    a 1636RR6, 8 MiB in 16 sectors, 64 windows (file 1636rr6.bin)
 *   4 - Programmator5576RT1:    a 5576RT1 OTP chip with its test rows    (file 5576rt1.bin)
 *
 * Settings (environment variables, read at every call):
 *   FENBEVEL_DRIVE   drive number of the board, "none" = no board plugged in
 *   FENBEVEL_DIR     folder of the chip files (default: the current folder); absent file = blank chip
 *   FENBEVEL_NO_3V3  "1" = the board's 3.3 V supply is gone (reply bit 0 of 0x31 clear)
 *   FENBEVEL_5576RT1 "1M" = a 1 Mbit 5576RT1, else a 768 Kbit one
 *   FENBEVEL_PP5_STUCK  address of a 1636PP5 byte that no erase reaches (a worn cell)
 *   FENBEVEL_EMPTY   "1" = no chip in the 1636PP5/1636RR6 socket: SPI reads FFh
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SECTOR 512
#define CMD_POS 0xE00
#define WINDOW_POS (0x800 * SECTOR)
#define BOARD ((void *)0x1636)
#define DISK ((void *)0x2306)
#define INVALID ((void *)(long)-1)

#define PP5_SIZE 0x20000
#define RR4_SIZE (16 * 0x20000)
#define RR6_SIZE (8 * 1024 * 1024)
#define RT1_ROWS 512
#define RT1_ROW 128
#define RT1_TEST (RT1_ROWS * RT1_ROW)

static const char ID[] = "Fenbevel USB Programmator 1636RR*";

static unsigned long pos;
static unsigned handles; /* open handles */
static unsigned char reply[SECTOR];
static int dialect;  /* dialect of the open window */
static int window;   /* window number */

/* chip state */
static int pp5_power, pp5_wel, pp5_epe, pp5_rste, pp5_prot[2];
static int rr4_power;
static int rr6_power, rr6_wel, rr6_epe, rr6_prot[16];
static int rt1_power, rt1_tune_time, rt1_tune_reg;

static const char *setting(const char *name, const char *def)
{
    const char *v = getenv(name);
    return v && *v ? v : def;
}

static int supply_ok(void) { return strcmp(setting("FENBEVEL_NO_3V3", "0"), "1") != 0; }

static long rt1_size(void) { return strcmp(setting("FENBEVEL_5576RT1", "768K"), "1M") == 0 ? 131072 : 98304; }

/* chip files: name, size, blank value */
static FILE *chip_open(const char *name, long size, int blank, int create)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", setting("FENBEVEL_DIR", "."), name);
    FILE *f = fopen(path, "r+b");
    if (!f && create) {
        f = fopen(path, "w+b");
        if (!f) return NULL;
        unsigned char buf[SECTOR];
        memset(buf, blank, sizeof buf);
        for (long i = 0; i < size; i += SECTOR) fwrite(buf, 1, SECTOR, f);
        if (strcmp(name, "5576rt1.bin") == 0) { /* the test rows: revision and size marks */
            unsigned char rev = 9, big = rt1_size() == 131072 ? 0xFF : 0x00;
            fseek(f, size - RT1_TEST + 0x12 * RT1_ROW + 1, SEEK_SET); fwrite(&rev, 1, 1, f);
            fseek(f, size - RT1_TEST + 0x1FF * RT1_ROW + 1, SEEK_SET); fwrite(&big, 1, 1, f);
        }
    }
    return f;
}

static void chip_read(const char *name, long size, int blank, long off, unsigned char *buf, long len)
{
    memset(buf, blank, len);
    if (off >= size) return;
    if (off + len > size) len = size - off;
    FILE *f = chip_open(name, size, blank, strcmp(name, "5576rt1.bin") == 0); /* a blank 5576RT1 has its test rows */
    if (!f) return;
    fseek(f, off, SEEK_SET);
    if (fread(buf, 1, len, f) != (size_t)len) { /* a short file reads as blank */ }
    fclose(f);
}

/* op: 'w' write, '&' flash program (bits go 1 -> 0), '|' OTP program (bits go 0 -> 1), 'e' erase to blank */
static void chip_write(const char *name, long size, int blank, long off, const unsigned char *data, long len, char op)
{
    if (off >= size) return;
    if (off + len > size) len = size - off;
    FILE *f = chip_open(name, size, blank, 1);
    if (!f) return;
    unsigned char *old = malloc(len);
    fseek(f, off, SEEK_SET);
    if (fread(old, 1, len, f) != (size_t)len) memset(old, blank, len);
    for (long i = 0; i < len; i++) {
        if (op == '&') old[i] &= data[i];
        else if (op == '|') old[i] |= data[i];
        else if (op == 'e') old[i] = (unsigned char)blank;
        else old[i] = data[i];
    }
    if (op == 'e' && strcmp(name, "1636pp5.bin") == 0) {
        long stuck = strtol(setting("FENBEVEL_PP5_STUCK", "-1"), NULL, 0);
        if (stuck >= off && stuck < off + len) { fseek(f, stuck, SEEK_SET); if (fread(&old[stuck - off], 1, 1, f) != 1) {} }
    }
    fseek(f, off, SEEK_SET);
    fwrite(old, 1, len, f);
    fclose(f);
    free(old);
}

static long addr24(const unsigned char *p) { return ((long)p[1] << 16) | ((long)p[2] << 8) | p[3]; }

/* 1636PP5: one SPI command; busy = an erase earlier in this transaction */
static void pp5_spi(unsigned char *p, int n, int *busy)
{
    unsigned char st = (unsigned char)((*busy ? 0x01 : 0) | (pp5_wel ? 0x02 : 0) | (pp5_epe ? 0x20 : 0) | (pp5_rste ? 0x40 : 0));
    int sec = n >= 4 ? (addr24(p) >= 0x10000) : 0;
    switch (p[0]) {
    case 0x9F:
        for (int i = 1; i < n; i++) p[i] = 0;
        if (n >= 3) { p[n - 2] = 0x01; p[n - 1] = 0xC8; }
        break;
    case 0x05: for (int i = 1; i < n; i++) p[i] = st; break;
    case 0x06: pp5_wel = 1; break;
    case 0x04: pp5_wel = 0; break;
    case 0x36: case 0x39:
        if (pp5_wel && n >= 4) pp5_prot[sec] = p[0] == 0x36;
        pp5_wel = 0;
        break;
    case 0x3C: for (int i = 4; i < n; i++) p[i] = pp5_prot[sec] ? 0xFF : 0x00; break;
    case 0xD8: case 0x60:
        pp5_epe = !pp5_wel || (p[0] == 0xD8 ? n < 4 || pp5_prot[sec] : (pp5_prot[0] || pp5_prot[1]));
        if (!pp5_epe) {
            if (p[0] == 0xD8) chip_write("1636pp5.bin", PP5_SIZE, 0xFF, sec * 0x10000L, NULL, 0x10000, 'e');
            else chip_write("1636pp5.bin", PP5_SIZE, 0xFF, 0, NULL, PP5_SIZE, 'e');
            *busy = 1;
        }
        pp5_wel = 0;
        break;
    case 0x01:
        if (pp5_wel && n >= 2) pp5_rste = (p[1] & 0x40) != 0;
        pp5_wel = 0;
        break;
    case 0xF0:
        if (n >= 2 && p[1] == 0xD0 && pp5_rste) { pp5_wel = 0; pp5_epe = 0; pp5_rste = 0; }
        break;
    }
}

/* 1636RR6: one SPI command, word addresses (sector n from 0x40000*n) */
static void rr6_spi(unsigned char *p, int n)
{
    unsigned char st = (unsigned char)((rr6_wel ? 0x02 : 0) | (rr6_epe ? 0x20 : 0));
    long a = n >= 4 ? addr24(p) : 0;
    int sec = (int)((a / 0x40000) & 0x0F);
    switch (p[0]) {
    case 0x9F:
        for (int i = 1; i < n; i++) p[i] = 0;
        if (n > 1) p[1] = 0x06;
        if (n > 2) p[2] = 0xEF;
        if (n > 3) p[3] = 0xB6;
        break;
    case 0x05: for (int i = 1; i < n; i++) p[i] = st; break;
    case 0x06: rr6_wel = 1; break;
    case 0x04: rr6_wel = 0; break;
    case 0x36: case 0x39:
        if (rr6_wel && n >= 4) rr6_prot[sec] = p[0] == 0x36;
        rr6_wel = 0;
        break;
    case 0x3C: for (int i = 4; i < n; i++) p[i] = rr6_prot[sec] ? 0xFF : 0x00; break;
    case 0xD8: case 0x23:
        rr6_epe = !rr6_wel || rr6_prot[sec];
        if (!rr6_epe) {
            if (p[0] == 0xD8) chip_write("1636rr6.bin", RR6_SIZE, 0xFF, sec * 0x80000L, NULL, 0x80000, 'e');
            else chip_write("1636rr6.bin", RR6_SIZE, 0xFF, (a & ~0x3FFL) * 2, NULL, 2048, 'e');
        }
        rr6_wel = 0;
        break;
    case 0x03:
        if (n > 4) chip_read("1636rr6.bin", RR6_SIZE, 0xFF, a * 2, p + 4, n - 4);
        break;
    case 0x02: case 0xB2:
        rr6_epe = !rr6_wel || rr6_prot[sec];
        if (!rr6_epe && n > 4) chip_write("1636rr6.bin", RR6_SIZE, 0xFF, a * 2, p + 4, n - 4, '&');
        rr6_wel = 0;
        break;
    }
}

/* a command written to sector 7 */
static void command(const unsigned char *cmd)
{
    int d = cmd[0x23], c = cmd[0x22], blk = cmd[0x24];
    int bad = 0, err = 0, busy = 0;
    unsigned char spi[SECTOR];
    memset(reply, 0, sizeof reply);
    memcpy(reply, ID, sizeof ID - 1);
    reply[0x20] = cmd[0x20];
    reply[0x21] = cmd[0x21];

    if (d == 1) {                    /* RR2/RR4 */
        switch (c) {
        case 2: case 3: rr4_power = supply_ok(); break;
        case 4: rr4_power = 0; break;
        case 6: case 7:
            if (blk >= 16) { bad = 1; break; }
            if (!rr4_power) { err = 1; break; }
            if (c == 6) chip_write("1636rr4.bin", RR4_SIZE, 0xFF, blk * 0x20000L, NULL, 0x20000, 'e');
            else { dialect = 1; window = blk; }
            break;
        default: bad = 1;
        }
    } else if (d == 2 || d == 3) {   /* PP52 and RR6 boards */
        int *power = d == 2 ? &pp5_power : &rr6_power;
        int len = cmd[0x26] + cmd[0x27] + cmd[0x28];
        if (d == 3 && c >= 11) len = cmd[0x26] | (cmd[0x27] << 8);
        switch (c) {
        case 0: case 1: case 9: break;
        case 2: case 3:
            *power = supply_ok();
            if (d == 2) { pp5_prot[0] = pp5_prot[1] = 1; pp5_wel = 0; }
            else { for (int i = 0; i < 16; i++) rr6_prot[i] = 1; rr6_wel = 0; }
            break;
        case 4: *power = 0; break;
        case 7:
            if (!*power) { err = 1; break; }
            if (d == 3 && blk >= 64) { bad = 1; break; }
            dialect = d; window = d == 3 ? blk : 0;
            break;
        case 8: case 11: case 12: case 13:
            if ((c != 8 && d == 2) || len > SECTOR - 0x32) { bad = 1; break; }
            if (!*power) { err = 1; break; }
            memcpy(spi, cmd + 0x32, len);
            if (strcmp(setting("FENBEVEL_EMPTY", "0"), "1") == 0) {
                memset(spi, 0xFF, len);
            } else if (d == 2) {
                int parts[3] = { cmd[0x26], cmd[0x27], cmd[0x28] }, at = 0;
                for (int i = 0; i < 3; i++) if (parts[i]) { pp5_spi(spi + at, parts[i], &busy); at += parts[i]; }
            } else if (c == 8) {
                int parts[3] = { cmd[0x26], cmd[0x27], cmd[0x28] }, at = 0;
                for (int i = 0; i < 3; i++) if (parts[i]) { rr6_spi(spi + at, parts[i]); at += parts[i]; }
            } else {
                rr6_spi(spi, len);  /* the packet, then the supply is cut after the pause */
                rr6_power = 0;
            }
            memcpy(reply + 0x32, spi, len);
            break;
        default: bad = 1;
        }
    } else if (d == 4) {             /* 5576RT1 */
        long size = rt1_size(), row = cmd[0x24] | (cmd[0x25] << 8);
        switch (c) {
        case 0: case 1: case 9: break;
        case 2: case 3: rt1_power = supply_ok(); break;
        case 4: rt1_power = 0; break;
        case 7: case 10: case 11: case 12:
            if (!rt1_power) { err = 1; break; }
            if ((c == 11 || c == 12) && row >= RT1_ROWS) { bad = 1; break; }
            if (c == 7) { dialect = 4; window = 0; }
            else if (c == 10) { rt1_tune_time = cmd[0x24]; rt1_tune_reg = cmd[0x25]; }
            else if (c == 11) chip_read("5576rt1.bin", size + RT1_TEST, 0, size + row * RT1_ROW, reply + 0x32, RT1_ROW);
            else chip_write("5576rt1.bin", size + RT1_TEST, 0, size + row * RT1_ROW, cmd + 0x32, 1, '|');
            break;
        default: bad = 1;
        }
    } else {
        bad = 1;
    }
    reply[0x30] = 0x03;
    reply[0x31] = (unsigned char)((bad ? 0x80 : 0) | (err ? 0x40 : 0) | (supply_ok() ? 0x01 : 0));
}

/* the memory window: sectors from 0x800 */
static void window_rw(unsigned char *buf, long off, long len, int write)
{
    int err = 0;
    switch (dialect) {
    case 1:
        if (write) chip_write("1636rr4.bin", RR4_SIZE, 0xFF, window * 0x20000L + off, buf, len, '&');
        else chip_read("1636rr4.bin", RR4_SIZE, 0xFF, window * 0x20000L + off, buf, len);
        break;
    case 2:
        if (write) {
            for (long i = 0; i < len && !err; i++) err = !pp5_power || pp5_prot[(off + i) >= 0x10000];
            if (!err) chip_write("1636pp5.bin", PP5_SIZE, 0xFF, off, buf, len, '&');
        } else chip_read("1636pp5.bin", PP5_SIZE, 0xFF, off, buf, len);
        break;
    case 3: {
        long base = window * 0x20000L;
        if (write) {
            err = !rr6_power || rr6_prot[base / 0x80000];
            if (!err) chip_write("1636rr6.bin", RR6_SIZE, 0xFF, base + off, buf, len, '&');
        } else chip_read("1636rr6.bin", RR6_SIZE, 0xFF, base + off, buf, len);
        break;
    }
    case 4: {
        long size = rt1_size(), l = off >= size ? 0 : (off + len > size ? size - off : len);
        if (write) {
            err = !rt1_power;
            if (!err) chip_write("5576rt1.bin", size + RT1_TEST, 0, off, buf, l, '|');
        } else {
            memset(buf, 0, len);
            chip_read("5576rt1.bin", size + RT1_TEST, 0, off, buf, l);
        }
        break;
    }
    default:
        if (!write) memset(buf, 0, len);
        err = write;
    }
    if (write) reply[0x31] = (unsigned char)((reply[0x31] & ~0x40) | (err ? 0x40 : 0));
}

static int is_board(void *h) { return h == BOARD && strcmp(setting("FENBEVEL_DRIVE", "1"), "none") != 0; }

void *CreateFile(const char *name, unsigned access, unsigned share, unsigned sa, unsigned disp, unsigned flags, int tmpl)
{
    char want[64];
    snprintf(want, sizeof want, "\\\\.\\PHYSICALDRIVE%s", setting("FENBEVEL_DRIVE", "1"));
    void *h = !name ? INVALID : strcmp(name, want) == 0 ? BOARD : strcmp(name, "\\\\.\\PHYSICALDRIVE0") == 0 ? DISK : INVALID;
    if (h != INVALID) handles++;
    return h;
}

int SetFilePointer(void *h, unsigned low, unsigned *high, unsigned method)
{
    if (!is_board(h)) return 0;
    pos = ((unsigned long)(high ? *high : 0) << 32) | low;
    return 1;
}

int ReadFile(void *h, void *buf, int n, int *done, int ov)
{
    if (!is_board(h) || n <= 0) return 0;
    unsigned char *b = buf;
    if (pos == CMD_POS) {
        memcpy(reply, ID, sizeof ID - 1);  /* the board's ID string answers detection */
        reply[0x31] = (unsigned char)((reply[0x31] & ~0x01) | (supply_ok() ? 0x01 : 0));
        memcpy(b, reply, n < SECTOR ? n : SECTOR);
        if (n > SECTOR) memset(b + SECTOR, 0, n - SECTOR);
    } else if (pos >= WINDOW_POS) {
        window_rw(b, (long)(pos - WINDOW_POS), n, 0);
    } else {
        memset(b, 0, n);
    }
    if (done) *done = n;
    pos += n;
    return 1;
}

int WriteFile(void *h, const void *buf, int n, int *done, int ov)
{
    if (!is_board(h) || n <= 0) return 0;
    if (pos == CMD_POS && n >= SECTOR) command(buf);
    else if (pos >= WINDOW_POS) window_rw((unsigned char *)buf, (long)(pos - WINDOW_POS), n, 1);
    if (done) *done = n;
    pos += n;
    return 1;
}

int CloseHandle(void *h)
{
    if ((h != BOARD && h != DISK) || handles == 0) return 0;
    handles--;
    return 1;
}

int GetProcessHandleCount(void *process, unsigned *count)
{
    *count = handles;
    return 1;
}
