/*
 * Stand-in for the Oodle compressor library, which cannot be had here: OodleLZ_Compress and
 * OodleLZ_Decompress with the parameter lists of PoeMod's CompFn and DecFn delegates, doing real
 * zlib compression. Built as oo2core_9_win64.dll for the payload folder; bundles made with it can
 * only be read back with it.
 */
#include <stdint.h>
#include <zlib.h>

/* Returns the compressed length, 0 on failure. The output never grows past what PoeMod.Comp
 * allocates: len plus 274 for each started 262144-byte chunk plus 64. */
int64_t OodleLZ_Compress(int32_t compressor, const uint8_t *src, int64_t srcLen, uint8_t *dst, int32_t level,
                         void *opts, void *dict, void *lrm, void *scratch, int64_t scratchSize) {
    uLongf n = (uLongf)(srcLen + 274 * ((srcLen + 262143) / 262144) + 64);
    (void)compressor; (void)level; (void)opts; (void)dict; (void)lrm; (void)scratch; (void)scratchSize;
    return compress2(dst, &n, src, (uLong)srcLen, Z_BEST_COMPRESSION) == Z_OK ? (int64_t)n : 0;
}

/* Returns the decompressed length, 0 when the data is not valid or does not fit dstLen. */
int64_t OodleLZ_Decompress(const uint8_t *src, int64_t srcLen, uint8_t *dst, int64_t dstLen, int32_t fuzz,
                           int32_t crc, int32_t verbose, uint8_t *dstBase, int64_t dstBaseSize, void *cb,
                           void *cbData, void *scratch, int64_t scratchSize, int32_t threadPhase) {
    uLongf n = (uLongf)dstLen;
    (void)fuzz; (void)crc; (void)verbose; (void)dstBase; (void)dstBaseSize; (void)cb; (void)cbData;
    (void)scratch; (void)scratchSize; (void)threadPhase;
    return uncompress(dst, &n, src, (uLong)srcLen) == Z_OK ? (int64_t)n : 0;
}
