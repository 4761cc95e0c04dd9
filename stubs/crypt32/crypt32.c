/* Stand-in for Windows DPAPI under Mono: crypt32.dll's CryptProtectData and CryptUnprotectData and
   kernel32.dll's LocalFree, as KeyProtection imports them (src/app.config maps both DLLs here).
   Data is bound to the current user by the uid and a random secret kept in $HOME/.crypt32-standin;
   the mixing below only keeps keys from being stored in plain text, it is no real cipher. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { int length; unsigned char *data; } Blob;

enum { SECRET = 32, NONCE = 16, CHECK = 8, HEADER = 4 + NONCE };
static const unsigned char magic[4] = {'S', 'D', 'P', '1'};

static int read_all(const char *path, unsigned char *buffer, size_t length)
{
    int fd = open(path, O_RDONLY);
    if (fd < 0) return 0;
    ssize_t got = read(fd, buffer, length);
    close(fd);
    return got == (ssize_t)length;
}

/* The secret is made on first use; link() publishes it without overwriting one another process made meanwhile. */
static int user_secret(unsigned char secret[SECRET])
{
    const char *home = getenv("HOME");
    char path[4096], temp[4200];
    if (!home || snprintf(path, sizeof path, "%s/.crypt32-standin", home) >= (int)sizeof path) return 0;
    if (read_all(path, secret, SECRET)) return 1;
    snprintf(temp, sizeof temp, "%s.%d", path, (int)getpid());
    int fd = open(temp, O_WRONLY | O_CREAT | O_TRUNC, 0600);
    if (fd < 0) return 0;
    int ok = read_all("/dev/urandom", secret, SECRET) && write(fd, secret, SECRET) == SECRET;
    close(fd);
    if (ok) link(temp, path);
    unlink(temp);
    return read_all(path, secret, SECRET);
}

static uint64_t mix(uint64_t hash, const unsigned char *bytes, size_t length)
{
    while (length--) hash = (hash ^ *bytes++) * 0x100000001b3ULL;
    hash = (hash ^ (hash >> 30)) * 0xbf58476d1ce4e5b9ULL;
    hash = (hash ^ (hash >> 27)) * 0x94d049bb133111ebULL;
    return hash ^ (hash >> 31);
}

/* The per-user starting value every keystream block and check is derived from. */
static int user_key(uint64_t *key)
{
    unsigned char secret[SECRET];
    uint32_t uid = (uint32_t)getuid();
    if (!user_secret(secret)) return 0;
    *key = mix(mix(0xcbf29ce484222325ULL, (const unsigned char *)&uid, sizeof uid), secret, SECRET);
    return 1;
}

static void apply_keystream(uint64_t key, const unsigned char *nonce, const unsigned char *in, unsigned char *out, size_t length)
{
    uint64_t start = mix(key, nonce, NONCE);
    for (size_t i = 0; i < length; i++)
    {
        uint64_t block = i / 8, stream = mix(start, (const unsigned char *)&block, sizeof block);
        out[i] = in[i] ^ (unsigned char)(stream >> (8 * (i % 8)));
    }
}

static uint64_t check_of(uint64_t key, const unsigned char *plain, size_t length)
{
    return mix(mix(key, (const unsigned char *)"check", 5), plain, length);
}

static int fail(void)
{
    errno = 13; /* read back as Windows' ERROR_INVALID_DATA */
    return 0;
}

/* Output: magic, nonce, the transformed bytes, then a check of the plain bytes so a wrong user or damaged data fails. */
int CryptProtectData(Blob *input, const void *description, void *entropy, void *reserved, void *prompt, int flags, Blob *output)
{
    uint64_t key, check;
    if (!input || !output || input->length < 0 || !user_key(&key)) return fail();
    size_t length = (size_t)input->length;
    unsigned char *result = malloc(HEADER + length + CHECK);
    if (!result || !read_all("/dev/urandom", result + 4, NONCE)) { free(result); return fail(); }
    memcpy(result, magic, 4);
    apply_keystream(key, result + 4, input->data, result + HEADER, length);
    check = check_of(key, input->data, length);
    memcpy(result + HEADER + length, &check, CHECK);
    output->length = (int)(HEADER + length + CHECK);
    output->data = result;
    return 1;
}

int CryptUnprotectData(Blob *input, void *description, void *entropy, void *reserved, void *prompt, int flags, Blob *output)
{
    uint64_t key, check;
    if (!input || !output || input->length < HEADER + CHECK || memcmp(input->data, magic, 4) || !user_key(&key)) return fail();
    size_t length = (size_t)input->length - HEADER - CHECK;
    unsigned char *result = malloc(length ? length : 1);
    if (!result) return fail();
    apply_keystream(key, input->data + 4, input->data + HEADER, result, length);
    check = check_of(key, result, length);
    if (memcmp(input->data + HEADER + length, &check, CHECK)) { free(result); return fail(); }
    output->length = (int)length;
    output->data = result;
    return 1;
}

/* Windows answers NULL when the memory was freed. */
void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
