/*
 * Stand-in for FEX.Core.dll, the imaging SDK that src/NativeMethods.cs binds, which can't be had here.
 * It exports only the calls that FexApi makes (see the shared fexcore contract) and hands the real
 * reading of images and file systems to The Sleuth Kit's libtsk. Passwords in the options are accepted
 * and not used: libtsk decrypts nothing.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <tsk/libtsk.h>

#define RESULT_OK 0
#define RESULT_ERROR -1
#define RESULT_IMAGENOTSUPPORTED -4
#define RESULT_IMAGEIDNOTFOUND -5
#define RESULT_COULDNOTOPENIMAGE -6
#define RESULT_FILEINDEXNOTFOUND -7

/* StatusFlags bits */
#define FILESTATUS_ALLOCATED 0x00000001ULL
#define FILESTATUS_DELETED   0x00000002ULL
#define FILESTATUS_FOLDER    0x00000004ULL
#define FILESTATUS_FILE      0x00000020ULL
#define FILESTATUS_SYMLINK   0x00000400ULL
#define FILESTATUS_SYSTEM    0x00008000ULL
#define FILESTATUS_PARTITION 0x00080000ULL

/* Seconds from 1601-01-01 (FILETIME's epoch) to 1970-01-01. */
#define EPOCH_DIFF 11644473600LL

#pragma pack(push, 1)
typedef struct {
    char *filename;
    int32_t fileBatesId;
    int32_t parentBatesId;
    int32_t parentIndex;
    intptr_t children;
    int64_t logicalSize;
    int64_t physicalSize;
    uint64_t status;
    int64_t createdDate;
    int64_t modifiedDate;
    int64_t accessedDate;
} FileRecordNative;
#pragma pack(pop)

/* Where a record's data lives: fs is NULL for a partition's top record. */
typedef struct {
    TSK_FS_INFO *fs;
    TSK_INUM_T inum;
} RecordSource;

typedef struct {
    TSK_FS_INFO *fs;
    int partition; /* 0 for a file system at the start of the image */
} FileSystem;

typedef struct {
    char *path;
    TSK_IMG_INFO *img;
    TSK_VS_INFO *vs;
    FileSystem *fss;
    size_t fsCount;
    FileRecordNative *recs;
    RecordSource *srcs;
    size_t count, capacity;
    int walked;
} Image;

static Image **images; /* images[id - 1]; NULL once closed */
static int imageCount;

static Image *find_image(int id)
{
    return id > 0 && id <= imageCount ? images[id - 1] : NULL;
}

static int64_t to_filetime(time_t t, uint32_t nano)
{
    if (t == 0 && nano == 0) return 0;
    return ((int64_t)t + EPOCH_DIFF) * 10000000LL + nano / 100;
}

static int add_record(Image *im, const char *name, int parent, uint64_t status, TSK_FS_INFO *fs, TSK_FS_META *meta)
{
    if (im->count == im->capacity) {
        im->capacity = im->capacity ? im->capacity * 2 : 64;
        im->recs = realloc(im->recs, im->capacity * sizeof *im->recs);
        im->srcs = realloc(im->srcs, im->capacity * sizeof *im->srcs);
    }
    int idx = (int)im->count++;
    FileRecordNative *r = &im->recs[idx];
    memset(r, 0, sizeof *r);
    r->filename = strdup(name[0] ? name : "_");
    r->fileBatesId = idx + 1;
    r->parentIndex = parent;
    r->parentBatesId = parent + 1;
    r->status = status;
    im->srcs[idx].fs = fs;
    im->srcs[idx].inum = meta ? meta->addr : 0;
    if (meta) {
        if (!(status & FILESTATUS_FOLDER)) {
            r->logicalSize = meta->size;
            r->physicalSize = (meta->size + fs->block_size - 1) / fs->block_size * fs->block_size;
        }
        r->createdDate = to_filetime(meta->crtime, meta->crtime_nano);
        r->modifiedDate = to_filetime(meta->mtime, meta->mtime_nano);
        r->accessedDate = to_filetime(meta->atime, meta->atime_nano);
    }
    return idx;
}

static uint64_t status_of(const TSK_FS_FILE *f)
{
    uint64_t st = (f->name->flags & TSK_FS_NAME_FLAG_ALLOC) ? FILESTATUS_ALLOCATED : FILESTATUS_DELETED;
    int dir, link, virt;
    if (f->name->type == TSK_FS_NAME_TYPE_UNDEF && f->meta) {
        dir = TSK_FS_IS_DIR_META(f->meta->type);
        link = f->meta->type == TSK_FS_META_TYPE_LNK;
        virt = f->meta->type == TSK_FS_META_TYPE_VIRT || f->meta->type == TSK_FS_META_TYPE_VIRT_DIR;
    } else {
        dir = TSK_FS_IS_DIR_NAME(f->name->type);
        link = f->name->type == TSK_FS_NAME_TYPE_LNK;
        virt = f->name->type == TSK_FS_NAME_TYPE_VIRT || f->name->type == TSK_FS_NAME_TYPE_VIRT_DIR;
    }
    st |= dir ? FILESTATUS_FOLDER : link ? FILESTATUS_SYMLINK : FILESTATUS_FILE;
    if (virt) st |= FILESTATUS_SYSTEM;
    return st;
}

/* True when the folder at addr is already open above this one, so a damaged entry can't loop. */
static int is_ancestor(const Image *im, int idx, const TSK_FS_INFO *fs, TSK_INUM_T addr)
{
    for (; idx >= 0; idx = im->recs[idx].parentIndex)
        if (im->srcs[idx].fs == fs && im->srcs[idx].inum == addr) return 1;
    return 0;
}

static void walk_dir(Image *im, TSK_FS_INFO *fs, TSK_INUM_T addr, int parent)
{
    TSK_FS_DIR *dir = tsk_fs_dir_open_meta(fs, addr);
    if (!dir) return;
    for (size_t i = 0; i < tsk_fs_dir_getsize(dir); i++) {
        TSK_FS_FILE *f = tsk_fs_dir_get(dir, i);
        if (!f) continue;
        const char *name = f->name->name;
        if (strcmp(name, ".") != 0 && strcmp(name, "..") != 0) {
            uint64_t st = status_of(f);
            int idx = add_record(im, name, parent, st, fs, f->meta);
            /* Virtual folders ($OrphanFiles) are left closed: the orphan search is left off. */
            if ((st & FILESTATUS_FOLDER) && !(st & FILESTATUS_SYSTEM) && f->meta
                && !is_ancestor(im, parent, fs, f->meta->addr) && f->meta->addr != fs->root_inum)
                walk_dir(im, fs, f->meta->addr, idx);
        }
        tsk_fs_file_close(f);
    }
    tsk_fs_dir_close(dir);
}

static void walk(Image *im)
{
    if (im->walked) return;
    im->walked = 1;
    for (size_t i = 0; i < im->fsCount; i++) {
        int parent = -1;
        if (im->fss[i].partition > 0) {
            char name[32];
            snprintf(name, sizeof name, "Partition %d", im->fss[i].partition);
            parent = add_record(im, name, -1, FILESTATUS_FOLDER | FILESTATUS_PARTITION, NULL, NULL);
        }
        walk_dir(im, im->fss[i].fs, im->fss[i].fs->root_inum, parent);
    }
}

static void add_fs(Image *im, TSK_FS_INFO *fs, int partition)
{
    im->fss = realloc(im->fss, (im->fsCount + 1) * sizeof *im->fss);
    im->fss[im->fsCount].fs = fs;
    im->fss[im->fsCount++].partition = partition;
}

static void close_image(Image *im)
{
    for (size_t i = 0; i < im->count; i++) free(im->recs[i].filename);
    for (size_t i = 0; i < im->fsCount; i++) tsk_fs_close(im->fss[i].fs);
    if (im->vs) tsk_vs_close(im->vs);
    tsk_img_close(im->img);
    free(im->recs);
    free(im->srcs);
    free(im->fss);
    free(im->path);
    free(im);
}

int OpenImage(const char *filename, const char *options, void *callback, void *userData)
{
    (void)options; (void)callback; (void)userData;
    if (!filename) return RESULT_COULDNOTOPENIMAGE;
    TSK_IMG_INFO *img = tsk_img_open_utf8_sing(filename, TSK_IMG_TYPE_DETECT, 0);
    if (!img) return RESULT_COULDNOTOPENIMAGE;

    Image *im = calloc(1, sizeof *im);
    im->img = img;
    im->path = strdup(filename);
    TSK_FS_INFO *fs = tsk_fs_open_img(img, 0, TSK_FS_TYPE_DETECT);
    if (fs) {
        add_fs(im, fs, 0);
    } else if ((im->vs = tsk_vs_open(img, 0, TSK_VS_TYPE_DETECT)) != NULL) {
        int number = 0;
        for (TSK_PNUM_T p = 0; p < im->vs->part_count; p++) {
            const TSK_VS_PART_INFO *part = tsk_vs_part_get(im->vs, p);
            if (!part || !(part->flags & TSK_VS_PART_FLAG_ALLOC)) continue;
            number++;
            fs = tsk_fs_open_img(img, (TSK_OFF_T)part->start * im->vs->block_size, TSK_FS_TYPE_DETECT);
            if (fs) add_fs(im, fs, number);
        }
    }
    if (im->fsCount == 0) {
        close_image(im);
        return RESULT_IMAGENOTSUPPORTED;
    }
    images = realloc(images, (imageCount + 1) * sizeof *images);
    images[imageCount++] = im;
    return imageCount;
}

int CloseImage(int imageId)
{
    Image *im = find_image(imageId);
    if (!im) return RESULT_IMAGEIDNOTFOUND;
    close_image(im);
    images[imageId - 1] = NULL;
    return RESULT_OK;
}

int ReadFileSystem(int imageId, uint32_t *fileCount)
{
    Image *im = find_image(imageId);
    if (!im) return RESULT_IMAGEIDNOTFOUND;
    walk(im);
    *fileCount = (uint32_t)im->count;
    return RESULT_OK;
}

int GetFileSystemRecords_V2(int imageId, uint32_t *fileCount, FileRecordNative **records, uint32_t *recordArraySize)
{
    Image *im = find_image(imageId);
    if (!im) return RESULT_IMAGEIDNOTFOUND;
    walk(im);
    size_t size = im->count * sizeof(FileRecordNative);
    *records = malloc(size ? size : 1);
    memcpy(*records, im->recs, size);
    *fileCount = (uint32_t)im->count;
    *recordArraySize = (uint32_t)size;
    return RESULT_OK;
}

/* Appends s to the JSON text as a quoted string. */
static void json_string(FILE *out, const char *s)
{
    fputc('"', out);
    for (; *s; s++) {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\') fprintf(out, "\\%c", c);
        else if (c < 0x20) fprintf(out, "\\u%04x", c);
        else fputc(c, out);
    }
    fputc('"', out);
}

int GetImageInfoByIdAsJSON(int imageId, char **buffer, uint32_t *bufferSize)
{
    Image *im = find_image(imageId);
    if (!im) return RESULT_IMAGEIDNOTFOUND;
    size_t size;
    FILE *out = open_memstream(buffer, &size);
    if (!out) return RESULT_ERROR;
    fputs("{\"Filename\":", out);
    json_string(out, im->path);
    fputs(",\"ImageType\":", out);
    json_string(out, tsk_img_type_toname(im->img->itype));
    fputs(",\"DeviceDescription\":", out);
    json_string(out, tsk_img_type_todesc(im->img->itype));
    fprintf(out, ",\"DeviceSize\":%lld,\"SegmentCount\":%d,\"IsLogical\":false}",
            (long long)im->img->size, im->img->num_img);
    fclose(out);
    *bufferSize = (uint32_t)size;
    return RESULT_OK;
}

int GetFileSize(int imageId, int fileIndex, uint64_t *fileSize)
{
    Image *im = find_image(imageId);
    if (!im) return RESULT_IMAGEIDNOTFOUND;
    if (fileIndex < 0 || (size_t)fileIndex >= im->count) return RESULT_FILEINDEXNOTFOUND;
    *fileSize = (uint64_t)im->recs[fileIndex].logicalSize;
    return RESULT_OK;
}

int ReadFileData(int imageId, int fileIndex, int64_t offset, char *buffer, int bufferSize, int *bytesRead)
{
    Image *im = find_image(imageId);
    if (!im) return RESULT_IMAGEIDNOTFOUND;
    if (fileIndex < 0 || (size_t)fileIndex >= im->count) return RESULT_FILEINDEXNOTFOUND;
    if (offset < 0 || bufferSize < 0) return RESULT_ERROR;
    *bytesRead = 0;
    int64_t size = im->recs[fileIndex].logicalSize;
    RecordSource src = im->srcs[fileIndex];
    if (!src.fs || offset >= size) return RESULT_OK;

    TSK_FS_FILE *f = tsk_fs_file_open_meta(src.fs, NULL, src.inum);
    if (!f) return RESULT_ERROR;
    size_t want = (size_t)(size - offset < bufferSize ? size - offset : bufferSize);
    ssize_t got = tsk_fs_file_read(f, offset, buffer, want, TSK_FS_FILE_READ_FLAG_NONE);
    tsk_fs_file_close(f);
    if (got < 0) return RESULT_ERROR;
    *bytesRead = (int)got;
    return RESULT_OK;
}

int FreeAllocatedBuffer(void *buffer)
{
    free(buffer);
    return RESULT_OK;
}
