/* Stand-in for the E57 library behind ConversionE57Reader.Native (engine, Elrivia.PointCloud.Conversion):
   no package serves an E57 reader here. The engine's build compiles it with gcc to native/elrivia_e57.dll.
   It reads plain ASTM E57 files: 1024-byte pages with CRC-32C, the XML section, compressed-vector data
   packets in the default bitPackCodec; one or more scans of cartesian Float (single/double), ScaledInteger
   or Integer fields, optional colour, intensity and invalid-state fields; each scan's pose is applied.
   It refuses by name what it does not read (spherical coordinates, other codecs, nested prototype fields,
   other page sizes or major versions). Calls: e57_open, e57_read, e57_close; status 0 or a point count,
   -1 damaged data, -2 not read by this library, -3 file not opened; the message is UTF-8 in `error`. */
#include <errno.h>
#include <math.h>
#include <setjmp.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { double x, y, z, intensity; uint8_t r, g, b, colorInvalid, intensityInvalid, invalid, reserved1, reserved2; } Point;
enum { X, Y, Z, R, G, B, I, CINV, IINV, STATE, OTHER, ROLES };
static const char *names[] = { "cartesianX", "cartesianY", "cartesianZ", "colorRed", "colorGreen", "colorBlue", "intensity",
    "isColorInvalid", "isIntensityInvalid", "cartesianInvalidState", "rowIndex", "columnIndex" };
typedef struct Node { char *name, *attrs, *text; struct Node *kid, *last, *next; } Node;
typedef struct { int role, kind; unsigned bits; int64_t min; double scale, offset; uint8_t *buf; size_t len, cap, bit; } Field;
typedef struct { Field *f; int n, has[ROLES], map[2]; uint64_t count, done, next, end; double rot[9], t[3], lo[2], hi[2]; } Scan;
typedef struct { FILE *fp; int64_t page; uint8_t pg[1024], packet[65536]; Scan *scans; int nscan, cur, allow; uint32_t warn;
    char *xml; Node *nodes; int nnodes; jmp_buf jb; char err[512]; } E57;

static void fail(E57 *e, int code, const char *format, ...) {
    va_list args; va_start(args, format); vsnprintf(e->err, sizeof e->err, format, args); va_end(args); longjmp(e->jb, code);
}
static uint64_t u64(const uint8_t *p) { uint64_t v; memcpy(&v, p, 8); return v; }
static uint32_t crc32c(const uint8_t *p, size_t n) {
    static uint32_t table[256]; uint32_t c = 0xFFFFFFFFu;
    if (!table[1]) for (uint32_t i = 0; i < 256; i++) { uint32_t v = i; for (int k = 0; k < 8; k++) v = v & 1 ? v >> 1 ^ 0x82F63B78u : v >> 1; table[i] = v; }
    while (n--) c = table[(c ^ *p++) & 255] ^ c >> 8;
    return ~c;
}
/* Reads logical bytes (1020 per page), checking each page's CRC-32C (stored big-endian). */
static void rd(E57 *e, uint64_t pos, void *out, size_t n) {
    uint8_t *o = out;
    while (n) {
        int64_t page = (int64_t)(pos / 1020); size_t off = pos % 1020, k = n < 1020 - off ? n : 1020 - off;
        if (page != e->page) {
            if (fseeko(e->fp, page * 1024, SEEK_SET) || fread(e->pg, 1, 1024, e->fp) != 1024) fail(e, -1, "E57 文件不完整：第 %lld 页缺失或截断。", (long long)page);
            uint32_t c = crc32c(e->pg, 1020);
            if (e->pg[1020] != (c >> 24 & 255) || e->pg[1021] != (c >> 16 & 255) || e->pg[1022] != (c >> 8 & 255) || e->pg[1023] != (c & 255))
                fail(e, -1, "E57 第 %lld 页 CRC-32C 校验失败，文件已损坏。", (long long)page);
            e->page = page;
        }
        memcpy(o, e->pg + off, k); o += k; pos += k; n -= k;
    }
}
static uint64_t logical(E57 *e, uint64_t physical) {
    if (physical % 1024 >= 1020) fail(e, -1, "E57 物理偏移 %llu 落在页校验和上。", (unsigned long long)physical);
    return physical / 1024 * 1020 + physical % 1024;
}

/* A small in-place XML reader: elements, attributes, text, CDATA; comments and declarations skipped. */
static Node *parse(E57 *e, char *p) {
    Node *stack[64], *root = 0; int depth = 0;
    while ((p = strchr(p, '<'))) {
        char *q;
        if (!strncmp(p, "<![CDATA[", 9)) {
            if (!(q = strstr(p + 9, "]]>"))) break;
            if (depth) stack[depth - 1]->text = p + 9;
            *q = 0; p = q + 3; continue;
        }
        if (p[1] == '?' || p[1] == '!') { q = strstr(p, p[1] == '?' ? "?>" : !strncmp(p, "<!--", 4) ? "-->" : ">"); if (!q) break; p = q + 1; continue; }
        if (p[1] == '/') { if (!depth--) break; *p = 0; if (!(p = strchr(p + 1, '>'))) break; continue; }
        char *gt = strchr(p, '>'); if (!gt || depth == 64) break;
        Node *n = &e->nodes[e->nnodes++]; memset(n, 0, sizeof *n);
        int closed = gt[-1] == '/'; *gt = 0; if (closed) gt[-1] = 0;
        n->name = q = p + 1; q += strcspn(q, " \t\r\n"); n->attrs = *q ? q + 1 : q; *q = 0; n->text = closed ? gt : gt + 1;
        if (depth) { Node *up = stack[depth - 1]; if (up->last) up->last->next = n; else up->kid = n; up->last = n; } else if (!root) root = n;
        if (!closed) stack[depth++] = n;
        p = gt + 1;
    }
    if (depth || !root) fail(e, -1, "E57 XML 段不完整或嵌套过深。");
    return root;
}
static Node *kid(Node *n, const char *name) { for (n = n ? n->kid : 0; n; n = n->next) if (!strcmp(n->name, name)) return n; return 0; }
static const char *attr(Node *n, const char *name) {
    size_t len = strlen(name);
    for (const char *p = n ? n->attrs : ""; (p = strstr(p, name)); p += len)
        if ((p == n->attrs || strchr(" \t\r\n", p[-1])) && p[len + strspn(p + len, " \t\r\n")] == '=') {
            p += len; p += strspn(p, " \t\r\n="); return *p == '"' || *p == '\'' ? p + 1 : 0;
        }
    return 0;
}
static int is(Node *n, const char *type) { const char *t = attr(n, "type"); size_t len = strlen(type); return t && !strncmp(t, type, len) && (t[len] == '"' || t[len] == '\''); }
static double number(Node *n, const char *name, double fallback) { const char *v = name ? attr(n, name) : n ? n->text : 0; return v ? strtod(v, 0) : fallback; }

static void setup(E57 *e, Scan *s, Node *scan, int index) {
    Node *points = kid(scan, "points"), *proto = kid(points, "prototype"), *codecs = kid(points, "codecs"), *pose = kid(scan, "pose");
    if (!is(points, "CompressedVector") || !proto) fail(e, -1, "E57 第 %d 个扫描缺少 points 压缩向量。", index + 1);
    if (codecs && codecs->kid) fail(e, -2, "E57 第 %d 个扫描使用了非默认编解码器；本读取库只读 bitPackCodec。", index + 1);
    const char *count = attr(points, "recordCount"), *offset = attr(points, "fileOffset");
    if (!count || !offset) fail(e, -1, "E57 第 %d 个扫描缺少 recordCount 或 fileOffset。", index + 1);
    s->count = strtoull(count, 0, 10);
    for (Node *f = proto->kid; f; f = f->next) s->n++;
    s->f = calloc(s->n ? s->n : 1, sizeof(Field));
    int k = 0;
    for (Node *f = proto->kid; f; f = f->next, k++) {
        Field *d = &s->f[k]; d->role = OTHER;
        for (int r = 0; r < 12; r++) if (!strcmp(f->name, names[r])) d->role = r < OTHER ? r : -1;
        if (!strncmp(f->name, "spherical", 9)) fail(e, -2, "E57 第 %d 个扫描使用球坐标（%s）；本读取库只读笛卡尔坐标 cartesianX/Y/Z。", index + 1, f->name);
        if (is(f, "Float")) { const char *p = attr(f, "precision"); d->kind = d->bits = p && !strncmp(p, "single", 6) ? 32 : 64; }
        else if (is(f, "Integer") || is(f, "ScaledInteger")) {
            const char *lo = attr(f, "minimum"), *hi = attr(f, "maximum");
            d->kind = is(f, "ScaledInteger"); d->min = lo ? strtoll(lo, 0, 10) : INT64_MIN;
            uint64_t range = (uint64_t)(hi ? strtoll(hi, 0, 10) : INT64_MAX) - (uint64_t)d->min;
            while (d->bits < 64 && range >> d->bits) d->bits++;
            d->scale = number(f, "scale", 1); d->offset = number(f, "offset", 0);
        } else fail(e, -2, "E57 字段 %s 的类型不是 Integer、ScaledInteger 或 Float（嵌套结构不读）。", f->name);
        if (d->role >= 0) s->has[d->role] = 1;
        if (d->role == OTHER) e->warn |= 4;
        if (d->role == R || d->role == I) { int c = d->role == I; s->lo[c] = number(f, "minimum", -HUGE_VAL) * (d->kind == 1 ? d->scale : 1) + (d->kind == 1 ? d->offset : 0);
            s->hi[c] = number(f, "maximum", HUGE_VAL) * (d->kind == 1 ? d->scale : 1) + (d->kind == 1 ? d->offset : 0); s->map[c] = d->kind != 0; }
    }
    if (!s->has[X] || !s->has[Y] || !s->has[Z]) fail(e, -2, "E57 第 %d 个扫描没有 cartesianX/Y/Z 字段；本读取库只读笛卡尔坐标。", index + 1);
    if (s->has[R] != s->has[G] || s->has[R] != s->has[B]) fail(e, -1, "E57 第 %d 个扫描的颜色字段不全。", index + 1);
    Node *limits[2] = { kid(scan, "colorLimits"), kid(scan, "intensityLimits") };
    const char *lo[2] = { "colorRedMinimum", "intensityMinimum" }, *hi[2] = { "colorRedMaximum", "intensityMaximum" };
    for (int c = 0; c < 2; c++) {
        if (!s->has[c ? I : R]) continue;
        if (limits[c]) { s->lo[c] = number(kid(limits[c], lo[c]), 0, s->lo[c]); s->hi[c] = number(kid(limits[c], hi[c]), 0, s->hi[c]); }
        s->map[c] |= s->lo[c] < 0 || s->hi[c] > 255;
        if (s->map[c] && !(e->allow && isfinite(s->lo[c]) && isfinite(s->hi[c]) && s->hi[c] > s->lo[c])) {
            if (c == 0) fail(e, -2, "E57 颜色范围 [%g, %g] 不是 0..255 整数；须显式允许属性降精度后按文件声明的范围映射为 8 位。", s->lo[c], s->hi[c]);
            s->map[c] = 0; /* intensity stays as stored: the engine refuses values that are not 0..255 integers */
        }
        if (s->map[c]) e->warn |= c ? 1 : 2;
    }
    if (e->warn & 4 && !e->allow) fail(e, -2, "E57 含时间戳、回波等 VPC 无法保留的逐点字段；须显式允许属性降精度或丢弃。");
    Node *q = kid(pose, "rotation"), *t = kid(pose, "translation");
    double w = q ? number(kid(q, "w"), 0, 0) : 1, x = number(kid(q, "x"), 0, 0), y = number(kid(q, "y"), 0, 0), z = number(kid(q, "z"), 0, 0), norm = w * w + x * x + y * y + z * z;
    if (!(norm > 0) || !isfinite(norm)) fail(e, -1, "E57 第 %d 个扫描的姿态四元数无效。", index + 1);
    w /= sqrt(norm); x /= sqrt(norm); y /= sqrt(norm); z /= sqrt(norm);
    double m[9] = { 1 - 2 * (y * y + z * z), 2 * (x * y - w * z), 2 * (x * z + w * y), 2 * (x * y + w * z), 1 - 2 * (x * x + z * z),
        2 * (y * z - w * x), 2 * (x * z - w * y), 2 * (y * z + w * x), 1 - 2 * (x * x + y * y) };
    memcpy(s->rot, m, sizeof m);
    s->t[0] = number(kid(t, "x"), 0, 0); s->t[1] = number(kid(t, "y"), 0, 0); s->t[2] = number(kid(t, "z"), 0, 0);
    uint8_t header[32]; uint64_t section = logical(e, strtoull(offset, 0, 10));
    rd(e, section, header, 32);
    if (header[0] != 1) fail(e, -1, "E57 第 %d 个扫描的压缩向量段标识无效。", index + 1);
    s->next = logical(e, u64(header + 16)); s->end = section + u64(header + 8);
}

/* Appends the next data packet's bytestreams to the fields' bit buffers. */
static void packet(E57 *e, Scan *s) {
    for (;;) {
        uint8_t *p = e->packet;
        if (s->next + 6 > s->end) fail(e, -1, "E57 压缩向量数据提前结束：点数少于 recordCount。");
        rd(e, s->next, p, 4);
        size_t length = (size_t)(p[2] | p[3] << 8) + 1;
        if (length < 6 || s->next + length > s->end) fail(e, -1, "E57 数据包长度无效。");
        rd(e, s->next, p, length); s->next += length;
        if (p[0] != 1) continue; /* index and empty packets */
        if ((p[4] | p[5] << 8) != s->n) fail(e, -1, "E57 数据包的字节流数与原型字段数不一致。");
        size_t at = 6 + 2 * (size_t)s->n;
        for (int i = 0; i < s->n; i++) {
            Field *f = &s->f[i]; size_t n = p[6 + 2 * i] | p[7 + 2 * i] << 8, used = f->bit >> 3;
            if (at + n > length) fail(e, -1, "E57 数据包字节流越界。");
            memmove(f->buf, f->buf + used, f->len - used); f->len -= used; f->bit &= 7;
            if (f->len + n > f->cap) { f->cap = (f->len + n) * 2; f->buf = realloc(f->buf, f->cap); }
            memcpy(f->buf + f->len, p + at, n); f->len += n; at += n;
        }
        return;
    }
}
static double value(E57 *e, Scan *s, Field *f) {
    while (f->len * 8 - f->bit < f->bits) packet(e, s);
    uint64_t v = 0;
    for (unsigned i = 0; i < f->bits; ) {
        unsigned shift = f->bit & 7, k = 8 - shift < f->bits - i ? 8 - shift : f->bits - i;
        v |= (uint64_t)(f->buf[f->bit >> 3] >> shift & ((1u << k) - 1)) << i; i += k; f->bit += k;
    }
    if (f->kind == 32) { float x; uint32_t u = (uint32_t)v; memcpy(&x, &u, 4); return x; }
    if (f->kind == 64) { double x; memcpy(&x, &v, 8); return x; }
    int64_t i = (int64_t)((uint64_t)f->min + v);
    return f->kind ? (double)i * f->scale + f->offset : (double)i;
}
static double byte(Scan *s, int c, double v) {
    if (!s->map[c]) return v;
    v = floor((v - s->lo[c]) / (s->hi[c] - s->lo[c]) * 255 + 0.5);
    return v < 0 ? 0 : v > 255 ? 255 : v;
}

void e57_close(E57 *e) {
    if (!e) return;
    for (int i = 0; i < e->nscan; i++) { for (int k = 0; k < e->scans[i].n; k++) free(e->scans[i].f[k].buf); free(e->scans[i].f); }
    if (e->fp) fclose(e->fp);
    free(e->scans); free(e->nodes); free(e->xml); free(e);
}
static int status(E57 *e, int code, char *error, int size) { snprintf(error, size, "%s", e->err); return code; }

int e57_open(const char *path, int allow, E57 **handle, uint64_t *count, char *error, int size) {
    E57 *e = calloc(1, sizeof *e); uint8_t h[48]; int code;
    *handle = 0; *count = 0; e->page = -1; e->allow = allow;
    if ((code = setjmp(e->jb))) { status(e, code, error, size); e57_close(e); return code; }
    if (!(e->fp = fopen(path, "rb"))) fail(e, -3, "无法打开 E57 文件 %s：%s", path, strerror(errno));
    if (fread(h, 1, 48, e->fp) != 48 || memcmp(h, "ASTM-E57", 8)) fail(e, -1, "不是 E57 文件：缺少 ASTM-E57 文件头。");
    if (h[8] != 1 || h[9] || h[10] || h[11]) fail(e, -2, "E57 主版本 %u 不受支持；本读取库只读 1.x。", (unsigned)(h[8] | h[9] << 8));
    if (u64(h + 40) != 1024) fail(e, -2, "E57 页大小 %llu 不受支持；本读取库只读 1024 字节页。", (unsigned long long)u64(h + 40));
    rd(e, 0, h, 48);
    uint64_t length = u64(h + 32);
    if (length == 0 || length > (1u << 26)) fail(e, -1, "E57 XML 段长度无效。");
    e->xml = malloc(length + 1); rd(e, logical(e, u64(h + 24)), e->xml, length); e->xml[length] = 0;
    int tags = 1; for (char *p = e->xml; (p = strchr(p, '<')); p++) tags++;
    e->nodes = malloc(tags * sizeof(Node));
    Node *root = parse(e, e->xml), *data = kid(root, "data3D");
    if (strcmp(root->name, "e57Root")) fail(e, -1, "E57 XML 缺少 e57Root。");
    for (Node *n = data ? data->kid : 0; n; n = n->next) e->nscan++;
    e->scans = calloc(e->nscan ? e->nscan : 1, sizeof(Scan));
    int i = 0; for (Node *n = data ? data->kid : 0; n; n = n->next, i++) { setup(e, &e->scans[i], n, i); *count += e->scans[i].count; }
    *handle = e; return 0;
}

int e57_read(E57 *e, Point *out, uint32_t capacity, uint32_t *warnings, char *error, int size) {
    int code; uint32_t n = 0;
    *warnings = e->warn;
    if ((code = setjmp(e->jb))) return status(e, code, error, size);
    while (n < capacity && e->cur < e->nscan) {
        Scan *s = &e->scans[e->cur];
        if (s->done == s->count) { e->cur++; continue; }
        double v[ROLES] = { 0 };
        for (int k = 0; k < s->n; k++) { double x = value(e, s, &s->f[k]); if (s->f[k].role >= 0) v[s->f[k].role] = x; }
        Point *p = &out[n++]; memset(p, 0, sizeof *p);
        if (v[STATE] != 0) p->invalid = 1;
        else {
            double w[3]; for (int a = 0; a < 3; a++) w[a] = s->rot[3 * a] * v[X] + s->rot[3 * a + 1] * v[Y] + s->rot[3 * a + 2] * v[Z] + s->t[a];
            p->x = w[0]; p->y = w[1]; p->z = w[2];
        }
        if (!s->has[R] || v[CINV] != 0) p->colorInvalid = 1;
        else { p->r = (uint8_t)byte(s, 0, v[R]); p->g = (uint8_t)byte(s, 0, v[G]); p->b = (uint8_t)byte(s, 0, v[B]); }
        if (!s->has[I] || v[IINV] != 0) p->intensityInvalid = 1; else p->intensity = byte(s, 1, v[I]);
        s->done++;
    }
    return (int)n;
}
