/* Stand-in data for the p2a_client SDK: writes the two SetData files, male.bundle, female.bundle and
 * sample_server.bundle in the format described at the top of p2a_client.c (placeholder ellipsoid heads,
 * blank 1024x1024 PNG face textures). Run by hand from the repo root:
 *   gcc -O2 -o /tmp/gen_bundles stubs/p2a_client/gen_bundles.c -lz -lm
 *   /tmp/gen_bundles 002_Network/StreamingAssets/U3D/Elnoria */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <zlib.h>

static uint8_t buf[1 << 20];
static size_t len;

static void put(const void *p, size_t n) { memcpy(buf + len, p, n); len += n; }
static void u32le(uint32_t v) { uint8_t b[4] = { v, v >> 8, v >> 16, v >> 24 }; put(b, 4); }
static void u32be(uint8_t *p, uint32_t v) { p[0] = v >> 24; p[1] = v >> 16; p[2] = v >> 8; p[3] = v; }
static void section(const char *tag, const void *p, uint32_t n) { put(tag, 4); u32le(n); put(p, n); }

static void save(const char *dir, const char *name)
{
    char path[1024];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    FILE *f = fopen(path, "wb");
    if (!f || fwrite(buf, 1, len, f) != len) { perror(path); exit(1); }
    fclose(f);
    printf("%s %zu bytes\n", path, len);
}

static void header(const char *magic, uint32_t sections) { len = 0; put(magic, 4); u32le(1); u32le(sections); }

/* A PNG chunk: length, type, data, CRC of type+data. */
static size_t chunk(uint8_t *o, const char *type, const uint8_t *d, uint32_t n)
{
    u32be(o, n);
    memcpy(o + 4, type, 4);
    memcpy(o + 8, d, n);
    u32be(o + 8 + n, crc32(0, o + 4, n + 4));
    return n + 12;
}

/* A blank (single colour) 1024x1024 RGB PNG. */
static size_t png(uint8_t *o, const uint8_t rgb[3])
{
    const uint32_t w = 1024, h = 1024, row = 1 + w * 3;
    uint8_t *raw = malloc(row * h), ihdr[13];
    for (uint32_t y = 0; y < h; y++) {
        raw[y * row] = 0;
        for (uint32_t x = 0; x < w; x++) memcpy(raw + y * row + 1 + x * 3, rgb, 3);
    }
    uLongf zn = compressBound(row * h);
    uint8_t *z = malloc(zn);
    compress2(z, &zn, raw, row * h, 9);
    size_t n = 8;
    memcpy(o, "\x89PNG\r\n\x1a\n", 8);
    u32be(ihdr, w);
    u32be(ihdr + 4, h);
    memcpy(ihdr + 8, "\x08\x02\x00\x00\x00", 5);
    n += chunk(o + n, "IHDR", ihdr, 13);
    n += chunk(o + n, "IDAT", z, zn);
    n += chunk(o + n, "IEND", NULL, 0);
    free(raw);
    free(z);
    return n;
}

/* A PART section: V points spread evenly (Fibonacci) over an ellipsoid. */
static void part(const char *name, uint32_t vc, const float c[3], const float r[3])
{
    uint32_t nl = strlen(name);
    put("PART", 4);
    u32le(8 + nl + vc * 12);
    u32le(nl);
    put(name, nl);
    u32le(vc);
    for (uint32_t i = 0; i < vc; i++) {
        float y = 1 - 2 * (i + 0.5f) / vc, s = sqrtf(1 - y * y), t = i * 2.39996323f;
        float p[3] = { c[0] + r[0] * s * cosf(t), c[1] + r[1] * y, c[2] + r[2] * s * sinf(t) };
        put(p, 12);
    }
}

typedef struct { const char *file, *magic, *task; int gender, proxy, hair, beard, glasses; uint8_t skin[3];
    float face[3]; float pup[3][2]; } head;

static void bundle(const char *dir, const head *h)
{
    static uint8_t tex[64 * 1024];
    char json[4096], pup[1024];
    int pl = 0;
    float fp[70] = { 0 };
    for (int i = 0; i < 3; i++) fp[(int)h->pup[i][0]] = h->pup[i][1];
    for (int i = 0; i < 70; i++) pl += snprintf(pup + pl, sizeof pup - pl, "%s%.2f", i ? "," : "", fp[i]);
    int jl = snprintf(json, sizeof json,
        "{\"task_id\":\"%s\",\"gender_given\":%d,\"fov_given\":30.0,\"hair_label\":%d,\"beard_label\":%d,"
        "\"has_glasses\":%d,\"shape_glasses\":0,\"rim_glasses\":0,\"is_q\":1,\"iris_scale\":1.0,"
        "\"base_texture_color\":[%d.0,%d.0,%d.0],\"dst_transfer_color\":[%d.0,%d.0,%d.0],"
        "\"color_list_interp_info\":[0.0,0.0,0.0],\"mouth_color\":[190.0,100.0,100.0],"
        "\"hair_color\":[40.0,30.0,25.0],\"brow_area\":[352.0,300.0,320.0,96.0],\"texture_height\":1024,"
        "\"texture_width\":1024,\"face_pup\":[%s],\"id_match_facewarehouse\":%d}",
        h->task, h->gender, h->hair, h->beard, h->glasses, h->skin[0], h->skin[1], h->skin[2], h->skin[0],
        h->skin[1], h->skin[2], pup, h->proxy);
    size_t tl = png(tex, h->skin);
    const float c0[3] = { 0, 0, 0 }, ct[3] = { 0, -0.035f, 0.06f }, rt[3] = { 0.025f, 0.008f, 0.015f },
        cl[3] = { 0.032f, 0.02f, 0.072f }, cr[3] = { -0.032f, 0.02f, 0.072f }, re[3] = { 0.012f, 0.012f, 0.012f };
    header(h->magic, 6);
    section("INFO", json, jl);
    section("TEXR", tex, tl);
    part("Face", 5822, c0, h->face);
    part("Teeth", 512, ct, rt);
    part("EyeLeft", 382, cl, re);
    part("EyeRight", 382, cr, re);
    save(dir, h->file);
}

int main(int argc, char **argv)
{
    if (argc != 2) { fprintf(stderr, "usage: gen_bundles <Elnoria folder>\n"); return 2; }
    static const char *data[2][2] = { { "p2a_client_core.bundle", "p2a_client stand-in core data" },
        { "p2a_client_q.bundle", "p2a_client stand-in q data" } };
    for (int i = 0; i < 2; i++) {
        header("P2AD", 1);
        section("DATA", data[i][1], strlen(data[i][1]));
        save(argv[1], data[i][0]);
    }
    static const head heads[3] = {
        { "male.bundle", "P2AH", "standin-male", 0, 0, 0, 0, 0, { 224, 190, 170 }, { 0.078f, 0.105f, 0.09f } },
        { "female.bundle", "P2AH", "standin-female", 1, 1, 0, 0, 0, { 232, 198, 182 }, { 0.072f, 0.1f, 0.086f } },
        { "sample_server.bundle", "P2AS", "standin-sample", 0, 7, 1, 3, 1, { 210, 170, 150 },
            { 0.082f, 0.108f, 0.092f }, { { 1, 0.3f }, { 3, 0.2f }, { 22, 0.5f } } },
    };
    for (int i = 0; i < 3; i++) bundle(argv[1], &heads[i]);
    return 0;
}
