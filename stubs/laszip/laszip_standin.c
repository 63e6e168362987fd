/* Stand-in for LASzip, the LAZ decompression library behind ConversionLazStream
   (Elrivia.PointCloud.Conversion/ConversionLazStream.cs calls it as "laszip_standin").
   No package here serves LASzip. This stand-in reads only LAZ files whose LASzip VLR
   ("laszip encoded", record 22204) declares compressor 0 (none): their point records lie raw
   after the header and VLRs. Compressors 1 (pointwise), 2 (pointwise chunked) and
   3 (layered chunked) are refused by name: it has no arithmetic decoder.
   Interface (this product's own): laz_open gives the point data offset, point count and record
   length, laz_read copies whole point records from a point index, laz_close ends. */
#define _FILE_OFFSET_BITS 64
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { FILE *file; uint64_t offset, count; uint32_t length; } laz_reader;

static uint32_t u16(const unsigned char *p) { return p[0] | (uint32_t)p[1] << 8; }
static uint32_t u32(const unsigned char *p) { return u16(p) | u16(p + 2) << 16; }
static uint64_t u64(const unsigned char *p) { return u32(p) | (uint64_t)u32(p + 4) << 32; }

static laz_reader *fail(FILE *file, char *message, int capacity, const char *text)
{
    if (file) fclose(file);
    snprintf(message, capacity, "%s", text);
    return NULL;
}

laz_reader *laz_open(const char *path, uint64_t *offset, uint64_t *count, uint32_t *length, char *message, int capacity)
{
    static const char *names[] = { "none", "pointwise", "pointwise chunked", "layered chunked" };
    unsigned char h[375] = { 0 }, v[54], z[34];
    FILE *file = fopen(path, "rb");
    if (!file) return fail(NULL, message, capacity, "cannot open the LAZ file");
    size_t got = fread(h, 1, sizeof h, file);
    if (got < 227 || memcmp(h, "LASF", 4)) return fail(file, message, capacity, "not a LAS/LAZ file");
    *offset = u32(h + 96); *length = u16(h + 105); *count = u32(h + 107);
    if (h[25] >= 4 && got >= 255 && u64(h + 247)) *count = u64(h + 247);
    int64_t position = u16(h + 94), compressor = -1, items = 0;
    for (uint32_t i = 0, vlrs = u32(h + 100); i < vlrs && compressor < 0; i++, position += 54 + u16(v + 20)) {
        if (fseeko(file, position, SEEK_SET) || fread(v, 1, 54, file) != 54) return fail(file, message, capacity, "VLR list truncated");
        if (u16(v + 18) != 22204 || strncmp((const char *)v + 2, "laszip encoded", 16)) continue;
        if (u16(v + 20) < 34 || fread(z, 1, 34, file) != 34 || u16(v + 20) != 34 + 6 * u16(z + 32)) return fail(file, message, capacity, "LASzip VLR truncated");
        compressor = u16(z);
        for (uint32_t k = 0; k < u16(z + 32); k++) { if (fread(z, 1, 6, file) != 6) return fail(file, message, capacity, "LASzip VLR truncated"); items += u16(z + 2); }
    }
    if (compressor < 0) return fail(file, message, capacity, "no LASzip VLR: not a LAZ file");
    if (compressor != 0) {
        snprintf(message, capacity, "LASzip compressor %d (%s) is not read by this stand-in; only compressor 0 (none) is", (int)compressor, compressor <= 3 ? names[compressor] : "unknown");
        fclose(file); return NULL;
    }
    if (*length == 0 || items != *length) return fail(file, message, capacity, "LASzip items do not add up to the point record length");
    if (fseeko(file, 0, SEEK_END)) return fail(file, message, capacity, "cannot seek in the LAZ file");
    uint64_t size = (uint64_t)ftello(file);
    if (*offset > size || *count > (size - *offset) / *length) return fail(file, message, capacity, "point records truncated");
    laz_reader *reader = malloc(sizeof *reader);
    if (!reader) return fail(file, message, capacity, "out of memory");
    reader->file = file; reader->offset = *offset; reader->count = *count; reader->length = *length;
    return reader;
}

/* Copies points [first, first + points) into buffer; returns how many were copied, -1 on error. */
int laz_read(laz_reader *reader, uint64_t first, uint32_t points, unsigned char *buffer)
{
    if (first > reader->count || points > reader->count - first) return -1;
    if (fseeko(reader->file, (off_t)(reader->offset + first * reader->length), SEEK_SET)) return -1;
    return (int)fread(buffer, reader->length, points, reader->file);
}

void laz_close(laz_reader *reader)
{
    if (!reader) return;
    fclose(reader->file);
    free(reader);
}
