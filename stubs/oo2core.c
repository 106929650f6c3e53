/*
 * Stand-in for the game's oo2core_9_win64.dll (not Oodle; its format is not rebuilt): built as a
 * shared library with that name and put into the game folder a run uses. It exports the three
 * calls CobraOvl declares and compresses with a plain codec of its own: a token byte 0 is followed
 * by a 16-bit length and that many literal bytes, a token byte 1 by a 16-bit length and one byte
 * repeated that often.
 */
#include <stdint.h>
#include <string.h>

static uint8_t options[128];

void *OodleLZ_CompressOptions_GetDefault(int codec, int level)
{
    (void)codec; (void)level;
    memset(options, 0, sizeof options);
    options[12 + 2] = 4;   /* seekChunkLen 256 KiB */
    return options;
}

static int64_t token(uint8_t *dst, int64_t at, int kind, int64_t len)
{
    dst[at] = (uint8_t)kind; dst[at + 1] = (uint8_t)len; dst[at + 2] = (uint8_t)(len >> 8);
    return at + 3;
}

/* Runs shorter than 8 stay literal, so the output never exceeds 3 bytes per 65535 input bytes more. */
int64_t OodleLZ_Compress(int codec, const uint8_t *raw, int64_t rawLen, uint8_t *dst, int level,
    void *opts, void *dict, void *lrm, void *scratch, int64_t scratchSize)
{
    (void)codec; (void)level; (void)opts; (void)dict; (void)lrm; (void)scratch; (void)scratchSize;
    int64_t o = 0, lit = 0, i = 0;
    while (i <= rawLen) {
        int64_t run = 1;
        while (i < rawLen && i + run < rawLen && raw[i + run] == raw[i] && run < 65535) run++;
        int flush = i == rawLen || run >= 8 || i - lit == 65535;
        if (flush && i > lit) { o = token(dst, o, 0, i - lit); memcpy(dst + o, raw + lit, (size_t)(i - lit)); o += i - lit; lit = i; }
        if (i == rawLen) break;
        if (run >= 8) { o = token(dst, o, 1, run); dst[o++] = raw[i]; i += run; lit = i; }
        else i++;
    }
    return o;
}

/* Returns the number of bytes written, or 0 when the input is not this codec's. */
int64_t OodleLZ_Decompress(const uint8_t *src, int64_t srcLen, uint8_t *dst, int64_t dstLen,
    int fuzz, int crc, int verbosity, void *decBase, int64_t decSize, void *cb, void *cbData,
    void *mem, int64_t memSize, int phase)
{
    (void)fuzz; (void)crc; (void)verbosity; (void)decBase; (void)decSize; (void)cb; (void)cbData; (void)mem; (void)memSize; (void)phase;
    int64_t p = 0, o = 0;
    while (p < srcLen) {
        if (p + 3 > srcLen) return 0;
        int kind = src[p];
        int64_t len = src[p + 1] | (int64_t)src[p + 2] << 8;
        p += 3;
        if (o + len > dstLen) return 0;
        if (kind == 0) { if (p + len > srcLen) return 0; memcpy(dst + o, src + p, (size_t)len); p += len; }
        else if (kind == 1) { if (p >= srcLen) return 0; memset(dst + o, src[p], (size_t)len); p++; }
        else return 0;
        o += len;
    }
    return o;
}
