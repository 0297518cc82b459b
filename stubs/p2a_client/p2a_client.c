/* Stand-in for the p2a_client photo-to-avatar native SDK (DllImport "p2a_client" in P2AWorker.cs):
 * reads and writes the stand-in's own bundle format and hands data back in the layout the C# expects.
 *
 * Bundle format (all integers u32 little-endian, floats IEEE-754 f32 little-endian, no padding):
 *   magic[4]   "P2AS" server bundle (written by the avatar server stand-in)
 *              "P2AH" head bundle (ProcessHeadVertexOnly output; male.bundle, female.bundle; the server's mini mode)
 *              "P2AD" data file (p2a_client_core.bundle, p2a_client_q.bundle)
 *   u32 version = 1
 *   u32 section count, then that many sections: tag[4], u32 payload size, payload bytes
 *     "INFO" UTF-8 JSON object (no NUL): every BundleInfo field (task_id, gender_given 0 male / 1 female,
 *            fov_given, hair_label, beard_label, has_glasses, shape_glasses, rim_glasses, is_q, iris_scale,
 *            base_texture_color, dst_transfer_color, color_list_interp_info, mouth_color, hair_color (3 each),
 *            brow_area [x,y,w,h] pixels from top-left, texture_width, texture_height, face_pup (70 numbers))
 *            plus "id_match_facewarehouse": int proxy id. Floats are written with a '.' (1.0), ints without.
 *     "TEXR" face texture, PNG or JPG bytes
 *     "PART" u32 name length, name bytes (no NUL), u32 vertex count V, V*3 f32 x,y,z (native axes; the C#
 *            negates x). Parts: "Face" (V >= 5822), "Teeth" (V >= 1), "EyeLeft", "EyeRight" (V >= 382).
 *            The stand-in's own files use Face 5822, Teeth 512, EyeLeft 382, EyeRight 382: the vertex
 *            counts of the base role's head, tooth, eyeL and eyeR meshes.
 *            The vertices are the neutral shape, before face_pup is applied.
 *     "DATA" data-file payload (any bytes). Unknown tags are skipped and kept.
 *   Head and server bundles hold INFO (with face_pup and id_match_facewarehouse), TEXR and the four parts.
 *
 * Blend shapes are not stored: frames come from the neutral vertices N and a fixed displacement field
 * D(set, k, p). fuP2AGetBlendshapes returns 133 frames * V * 3 floats, absolute positions:
 *   frames 0..62  expression set: 0 = base B = N + sum(k=1..69) face_pup[k] * D(faceup, k, N), f = B + D(expr, f, N)
 *   frames 63..132 faceup set: 63 = N, 63+k = N + D(faceup, k, N)
 * Results are malloc'd into *out (never NULL on success; untouched on error); *outSize is always written. */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#define N_EXPR 63
#define N_PUP 70
#define N_FRAMES (N_EXPR + N_PUP)
enum { OK, E_ARG, E_FORMAT, E_MISSING, E_NAME, E_MEMORY, E_DATA };
static const char *ERRORS[] = { "ok", "bad argument", "not a p2a stand-in bundle or truncated",
    "bundle lacks a section, part or info key", "unknown info name or part", "out of memory",
    "not a p2a stand-in data file" };

typedef struct { const uint8_t *p; uint32_t n; } span;
typedef struct { span name; uint32_t vc; const uint8_t *v; } part;
typedef struct { span info, tex; part parts[8]; int nparts; } bundle;

static uint32_t rd32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static void wr32(uint8_t *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }
static float rdf(const uint8_t *p) { uint32_t u = rd32(p); float f; memcpy(&f, &u, 4); return f; }

/* Walks the sections of a bundle with the given magic; 0 when every section lies inside [buf, buf+n). */
static int parse(const uint8_t *buf, int n, const char *magic, bundle *b)
{
    memset(b, 0, sizeof *b);
    if (!buf || n < 12 || memcmp(buf, magic, 4) || rd32(buf + 4) != 1) return E_FORMAT;
    uint32_t cnt = rd32(buf + 8), at = 12, len = (uint32_t)n;
    for (uint32_t i = 0; i < cnt; i++) {
        if (len - at < 8) return E_FORMAT;
        const uint8_t *tag = buf + at, *pl = buf + at + 8;
        uint32_t sz = rd32(buf + at + 4);
        if (len - at - 8 < sz) return E_FORMAT;
        if (!memcmp(tag, "INFO", 4)) b->info = (span){ pl, sz };
        else if (!memcmp(tag, "TEXR", 4)) b->tex = (span){ pl, sz };
        else if (!memcmp(tag, "PART", 4) && b->nparts < 8) {
            if (sz < 8) return E_FORMAT;
            uint32_t nl = rd32(pl);
            if (nl > sz - 8) return E_FORMAT;
            uint32_t vc = rd32(pl + 4 + nl);
            if (vc > (sz - 8 - nl) / 12) return E_FORMAT;
            b->parts[b->nparts++] = (part){ { pl + 4, nl }, vc, pl + 8 + nl };
        }
        at += 8 + sz;
    }
    return OK;
}

static const part *find_part(const bundle *b, const char *name)
{
    for (int i = 0; i < b->nparts; i++)
        if (b->parts[i].name.n == strlen(name) && !memcmp(b->parts[i].name.p, name, b->parts[i].name.n))
            return &b->parts[i];
    return NULL;
}

/* Finds "key": in the JSON and returns the offset of its value, or -1. */
static long json_value(span j, const char *key)
{
    size_t kl = strlen(key);
    for (uint32_t i = 0; i + kl + 2 <= j.n; i++) {
        if (j.p[i] != '"' || memcmp(j.p + i + 1, key, kl) || j.p[i + 1 + kl] != '"') continue;
        uint32_t k = i + kl + 2;
        while (k < j.n && (j.p[k] == ' ' || j.p[k] == '\t' || j.p[k] == '\n' || j.p[k] == '\r')) k++;
        if (k >= j.n || j.p[k++] != ':') continue;
        while (k < j.n && (j.p[k] == ' ' || j.p[k] == '\t' || j.p[k] == '\n' || j.p[k] == '\r')) k++;
        return k < j.n ? (long)k : -1;
    }
    return -1;
}

/* Copies a number token starting at off into tok; returns its length (0 if none). */
static int json_number(span j, long off, char *tok, int cap)
{
    int l = 0;
    while (off + l < (long)j.n && l < cap - 1 && strchr("+-0123456789.eE", j.p[off + l]) && j.p[off + l]) {
        tok[l] = j.p[off + l];
        l++;
    }
    tok[l] = 0;
    return l;
}

/* Reads the face_pup array: fills pup[0..69] (missing entries 0), sets [*beg, *end) to the span of
 * "[...]" inside the JSON. */
static int read_pup(span j, float *pup, long *beg, long *end)
{
    long at = json_value(j, "face_pup");
    if (at < 0 || j.p[at] != '[') return E_MISSING;
    memset(pup, 0, N_PUP * sizeof(float));
    *beg = at++;
    for (int i = 0; at < (long)j.n && j.p[at] != ']'; ) {
        char tok[48];
        int l = json_number(j, at, tok, sizeof tok);
        if (l) { if (i < N_PUP) pup[i] = strtof(tok, NULL); i++; at += l; }
        else at++;
    }
    if (at >= (long)j.n) return E_FORMAT;
    *end = at + 1;
    return OK;
}

/* The displacement field: smooth, small (3 mm), a function of position, set and frame only, so
 * coincident vertices of different parts stay coincident in every frame. */
static void disp(int faceup, int k, const float *p, float *d)
{
    float s = (faceup ? 1.7f : 0.9f) * k;
    d[0] = 0.003f * sinf(s + 23.0f * p[1]);
    d[1] = 0.003f * sinf(1.3f * s + 19.0f * p[2]);
    d[2] = 0.003f * sinf(0.7f * s + 17.0f * p[0]);
}

static void neutral(const part *pt, float *n)
{
    for (uint32_t i = 0; i < pt->vc * 3; i++) n[i] = rdf(pt->v + 4 * i);
}

/* Base B = N + sum face_pup[k] * D(faceup, k, N). */
static void base(const float *n, uint32_t vc, const float *pup, float *b)
{
    memcpy(b, n, (size_t)vc * 12);
    for (int k = 1; k < N_PUP; k++) {
        if (pup[k] == 0) continue;
        for (uint32_t i = 0; i < vc; i++) {
            float d[3];
            disp(1, k, n + 3 * i, d);
            for (int a = 0; a < 3; a++) b[3 * i + a] += pup[k] * d[a];
        }
    }
}

/* Writes frame f (0..132) of a part; n neutral, b base. */
static void frame(const float *n, const float *b, uint32_t vc, int f, float *o)
{
    int pupset = f >= N_EXPR, k = pupset ? f - N_EXPR : f;
    const float *src = pupset ? n : b;
    for (uint32_t i = 0; i < vc; i++) {
        float d[3] = { 0, 0, 0 };
        if (k) disp(pupset, k, n + 3 * i, d);
        for (int a = 0; a < 3; a++) o[3 * i + a] = src[3 * i + a] + d[a];
    }
}

static int give(void **out, int *outSize, void *data, int size)
{
    if (!data) { *outSize = 0; return E_MEMORY; }
    *out = data;
    *outSize = size;
    return OK;
}

static void *copy(const void *p, size_t n)
{
    void *r = malloc(n ? n : 1);
    if (r) memcpy(r, p, n);
    return r;
}

#define CHECK_OUT if (!out || !outSize) return E_ARG; *outSize = 0

EXPORT const char *fuP2AGetErrorString(int code)
{
    return code >= 0 && code <= E_DATA ? ERRORS[code] : "unknown error";
}

EXPORT int fuP2ASetData(const uint8_t *data, int size)
{
    bundle b;
    return parse(data, size, "P2AD", &b) ? E_DATA : OK;
}

/* Server bundle -> head bundle: the same sections under the head magic, once the content is complete. */
EXPORT int fuP2AProcessHeadVertexOnly(void **out, int *outSize, const uint8_t *sb, int n, int compress)
{
    CHECK_OUT;
    bundle b;
    float pup[N_PUP];
    long s, e;
    int r = parse(sb, n, "P2AS", &b);
    if (r) return r;
    const part *f = find_part(&b, "Face"), *t = find_part(&b, "Teeth"), *l = find_part(&b, "EyeLeft"),
        *rr = find_part(&b, "EyeRight");
    if (!b.info.n || !b.tex.n || !f || !t || !l || !rr || f->vc < 5822 || !t->vc || l->vc < 382 || rr->vc < 382
        || json_value(b.info, "id_match_facewarehouse") < 0 || read_pup(b.info, pup, &s, &e))
        return E_MISSING;
    uint8_t *o = copy(sb, n);
    if (o) memcpy(o, "P2AH", 4);
    return give(out, outSize, o, n);
}

/* Head bundle with face_pup[1..] = coeffs (face_pup[0] kept); the base shape follows through B. */
EXPORT int fuP2AProcessHeadFacePup(void **out, int *outSize, const uint8_t *hb, int n, const float *coeffs,
    int cnt, float skinColorIndex, int compress)
{
    CHECK_OUT;
    bundle b;
    float pup[N_PUP];
    long s, e;
    int r = parse(hb, n, "P2AH", &b);
    if (r) return r;
    if (!coeffs || cnt < 0) return E_ARG;
    if ((r = read_pup(b.info, pup, &s, &e))) return r;
    for (int i = 0; i < cnt && i + 1 < N_PUP; i++) pup[i + 1] = coeffs[i];
    char arr[N_PUP * 16 + 4];
    int al = 0;
    for (int i = 0; i < N_PUP; i++) {
        float v = isfinite(pup[i]) ? pup[i] : 0;
        al += snprintf(arr + al, sizeof arr - al, i ? ",%.6g" : "[%.6g", v);
        if (v == truncf(v) && fabsf(v) < 1e6f) al += snprintf(arr + al, sizeof arr - al, ".0");
    }
    arr[al++] = ']';
    size_t ji = b.info.p - hb, nl = (size_t)n - (e - s) + al;
    uint8_t *o = malloc(nl);
    if (!o) return give(out, outSize, NULL, 0);
    memcpy(o, hb, ji + s);
    memcpy(o + ji + s, arr, al);
    memcpy(o + ji + s + al, hb + ji + e, n - ji - e);
    wr32(o + ji - 4, b.info.n - (e - s) + al);
    return give(out, outSize, o, (int)nl);
}

/* Moves vertices (hair) with the head: per-axis scale and shift mapping the neutral face's box onto the
 * base face's box. Always writes floatCnt floats (the input unchanged when the bundle is unreadable). */
EXPORT int fuP2AProcessDeformVertices(float **out, const uint8_t *hb, int n, const float *verts, int floatCnt)
{
    if (!out || !verts || floatCnt < 0) return E_ARG;
    float *o = copy(verts, (size_t)floatCnt * 4);
    if (!o) return E_MEMORY;
    *out = o;
    bundle b;
    float pup[N_PUP];
    long s, e;
    int r = parse(hb, n, "P2AH", &b);
    const part *f = r ? NULL : find_part(&b, "Face");
    if (r || !f || !f->vc || (r = read_pup(b.info, pup, &s, &e))) return r ? r : E_MISSING;
    float *nv = malloc((size_t)f->vc * 24), lo[2][3], hi[2][3], c0[3], c1[3], sc[3];
    if (!nv) return E_MEMORY;
    neutral(f, nv);
    base(nv, f->vc, pup, nv + f->vc * 3);
    for (int m = 0; m < 2; m++)
        for (int a = 0; a < 3; a++) {
            lo[m][a] = INFINITY;
            hi[m][a] = -INFINITY;
            for (uint32_t i = 0; i < f->vc; i++) {
                float v = nv[m * f->vc * 3 + 3 * i + a];
                lo[m][a] = fminf(lo[m][a], v);
                hi[m][a] = fmaxf(hi[m][a], v);
            }
        }
    free(nv);
    for (int a = 0; a < 3; a++) {
        c0[a] = (lo[0][a] + hi[0][a]) / 2;
        c1[a] = (lo[1][a] + hi[1][a]) / 2;
        sc[a] = hi[0][a] > lo[0][a] ? (hi[1][a] - lo[1][a]) / (hi[0][a] - lo[0][a]) : 1;
    }
    for (int i = 0; i + 2 < floatCnt; i += 3)
        for (int a = 0; a < 3; a++) o[i + a] = c1[a] + (verts[i + a] - c0[a]) * sc[a];
    return OK;
}

/* A numeric INFO key: 4 bytes, int32 when written without '.', 'e' or 'E', else float32. */
EXPORT int fuP2AGetInfo(void **out, int *outSize, const uint8_t *hb, int n, const char *name)
{
    CHECK_OUT;
    bundle b;
    char tok[48];
    int r = parse(hb, n, "P2AH", &b);
    if (r) return r;
    if (!name) return E_ARG;
    long at = json_value(b.info, name);
    if (at < 0 || !json_number(b.info, at, tok, sizeof tok)) return E_NAME;
    uint8_t *o = malloc(4);
    if (o && strpbrk(tok, ".eE")) { float v = strtof(tok, NULL); memcpy(o, &v, 4); }
    else if (o) { int32_t v = (int32_t)strtol(tok, NULL, 10); memcpy(o, &v, 4); }
    return give(out, outSize, o, 4);
}

/* A copy of a head bundle's INFO or TEXR section. */
static int section(void **out, int *outSize, const uint8_t *hb, int n, int tex)
{
    CHECK_OUT;
    bundle b;
    int r = parse(hb, n, "P2AH", &b);
    if (r) return r;
    span sp = tex ? b.tex : b.info;
    if (!sp.n) return E_MISSING;
    return give(out, outSize, copy(sp.p, sp.n), sp.n);
}

EXPORT int fuP2AGetInfoJson(void **out, int *outSize, const uint8_t *hb, int n)
{
    return section(out, outSize, hb, n, 0);
}

EXPORT int fuP2AGetFaceTexture(void **out, int *outSize, const uint8_t *hb, int n)
{
    return section(out, outSize, hb, n, 1);
}

/* The N_FRAMES frames of a part; *outSize counts floats. */
EXPORT int fuP2AGetBlendshapes(void **out, int *outSize, const uint8_t *hb, int n, const char *name)
{
    CHECK_OUT;
    bundle b;
    float pup[N_PUP];
    long s, e;
    int r = parse(hb, n, "P2AH", &b);
    if (r) return r;
    const part *pt = name ? find_part(&b, name) : NULL;
    if (!pt) return E_NAME;
    if ((size_t)pt->vc * 3 * N_FRAMES > 0x7fffffff) return E_FORMAT;
    if ((r = read_pup(b.info, pup, &s, &e))) return r;
    uint32_t vc = pt->vc;
    float *nv = malloc((size_t)vc * 24 + 1), *o = malloc((size_t)vc * 12 * N_FRAMES + 1);
    if (!nv || !o) { free(nv); free(o); return give(out, outSize, NULL, 0); }
    neutral(pt, nv);
    base(nv, vc, pup, nv + vc * 3);
    for (int f = 0; f < N_FRAMES; f++) frame(nv, nv + vc * 3, vc, f, o + (size_t)f * vc * 3);
    free(nv);
    return give(out, outSize, o, (int)(vc * 3 * N_FRAMES));
}
