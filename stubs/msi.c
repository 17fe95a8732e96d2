/* Stand-in for Windows' Msi.dll: only MsiGetFileHash, the one function IntegrityCheck.cs calls.
 * The MSI file hash is the MD5 of the file's bytes, computed here with OpenSSL's libcrypto.
 * stubs/run builds it as libMsi.so, which Mono loads for "Msi.dll". */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <openssl/evp.h>

#define ERROR_FILE_NOT_FOUND 2

/* path is UTF-16, as the caller marshals it; hash[0] holds the structure's size (20) and
 * hash[1..4] receive the 16 hash bytes. */
uint32_t MsiGetFileHash(const uint16_t *path, uint32_t options, uint32_t *hash)
{
    char utf8[4096];
    size_t n = 0, in_left, out_left = sizeof utf8 - 1;
    char *in = (char *)path, *out = utf8;
    (void)options;

    /* The path is turned into UTF-8 for fopen. */
    while (path[n]) {
        n++;
    }
    in_left = n * 2;
    iconv_t utf16 = iconv_open("UTF-8", "UTF-16LE");
    (void)iconv(utf16, &in, &in_left, &out, &out_left);
    iconv_close(utf16);
    *out = '\0';

    FILE *file = fopen(utf8, "rb");
    if (file == NULL) {
        return ERROR_FILE_NOT_FOUND;
    }

    unsigned char buffer[65536], digest[EVP_MAX_MD_SIZE];
    unsigned int length = 0;
    EVP_MD_CTX *context = EVP_MD_CTX_new();
    EVP_DigestInit_ex(context, EVP_md5(), NULL);
    while ((n = fread(buffer, 1, sizeof buffer, file)) > 0) {
        EVP_DigestUpdate(context, buffer, n);
    }
    EVP_DigestFinal_ex(context, digest, &length);
    EVP_MD_CTX_free(context);
    fclose(file);

    memcpy(hash + 1, digest, 16);
    return 0;
}
