/* Stand-in for the native crypto library (mespro.dll) that CryptographyProvider downloads and
   CryptoLibraryBridge loads: each function the bridge binds, under the same name, on OpenSSL's
   libcrypto.

   Where the real library makes GOST R 34.10-2012 keys (setNewKeysAlgorithm names the parameter
   set), this one makes RSA 2048 keys and signs and encrypts with SHA-256 and AES-256: OpenSSL has
   no GOST here. The algorithm name is taken and not used.

   - A PSE is a folder with masks.db3 (salt and the check of the PSE password), mk.db3 (the PSE's
     master key, masked by the password), kek.opq and rand.opq (random bytes). Keys are *.pem
     files in it: PKCS#8, encrypted with the key's own password or, without one, with the PSE's
     master key.
   - Passwords come as arguments where given, else through the registered callbacks.
   - Error codes the callers test: 107 the key needs another password, 169 wrong password,
     179 cancelled (a callback gave no password), 180 the PSE exists. Others: 2 file, 3 format,
     10 no key for the certificate, 11 bad argument, 12 a signer's or recipient's certificate
     does not chain up to a loaded CA certificate or is revoked by a loaded CRL. */
#include <dirent.h>
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <openssl/cms.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/rand.h>
#include <openssl/x509v3.h>

#define E_FILE 2
#define E_FORMAT 3
#define E_NO_KEY 10
#define E_ARG 11
#define E_UNTRUSTED 12
#define E_KEY_PASSWORD 107
#define E_PASSWORD 169
#define E_CANCEL 179
#define E_PSE_EXISTS 180

typedef int (*password_cb)(char *buf, int max, int w, void *u);
typedef int (*key_error_cb)(int error, const char *file);

typedef struct { STACK_OF(X509) *certs; } context;

static int last_error;
static password_cb pse_password_cb, key_password_cb;
static key_error_cb private_key_error_cb;
static STACK_OF(X509) *cas, *user_certs;
static STACK_OF(X509_CRL) *crls;
static EVP_PKEY **keys;
static int key_count;
static int insert_cert = 1, insert_time = 1;
static unsigned int request_flags;
static X509_NAME *request_name;
static STACK_OF(X509_EXTENSION) *request_extensions;
static STACK_OF(ASN1_OBJECT) *extended_usages;

static int fail(int code)
{
    last_error = code;
    return code;
}

static void init_lists(void)
{
    if (!cas) cas = sk_X509_new_null();
    if (!user_certs) user_certs = sk_X509_new_null();
    if (!crls) crls = sk_X509_CRL_new_null();
    if (!request_name) request_name = X509_NAME_new();
    if (!request_extensions) request_extensions = sk_X509_EXTENSION_new_null();
    if (!extended_usages) extended_usages = sk_ASN1_OBJECT_new_null();
}

/* The argument where it is given (UTF-8), else the callback's answer (code page 1251, made
   UTF-8 here); NULL: cancelled. */
static const char *password(const char *given, password_cb cb, char *buf, int size)
{
    char cp1251[128];
    if (given && *given) return given;
    if (!cb) return NULL;
    memset(cp1251, 0, sizeof cp1251);
    int n = cb(cp1251, sizeof cp1251 - 1, 0, NULL);
    if (n < 0) return NULL;
    char *in = cp1251, *out = buf;
    size_t in_left = (size_t)n, out_left = (size_t)size - 1;
    iconv_t cd = iconv_open("UTF-8", "CP1251");
    if (cd == (iconv_t)-1 || iconv(cd, &in, &in_left, &out, &out_left) == (size_t)-1) out = buf;
    if (cd != (iconv_t)-1) iconv_close(cd);
    *out = 0;
    return buf;
}

static char *path_in(const char *dir, const char *name, char *buf)
{
    snprintf(buf, 4096, "%s/%s", dir, name);
    return buf;
}

static int read_file(const char *path, unsigned char *buf, int size)
{
    FILE *f = fopen(path, "rb");
    if (!f) return -1;
    int n = (int)fread(buf, 1, size, f);
    fclose(f);
    return n;
}

static int write_file(const char *path, const unsigned char *data, int size)
{
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    int ok = (int)fwrite(data, 1, size, f) == size;
    return fclose(f) == 0 && ok;
}

/* salt(16) and PBKDF2(password) -> check(32) || mask(32) */
static void derive(const char *pw, const unsigned char *salt, unsigned char out[64])
{
    PKCS5_PBKDF2_HMAC(pw, (int)strlen(pw), salt, 16, 20000, EVP_sha256(), 64, out);
}

static int pse_exists(const char *pse)
{
    static const char *files[] = { "masks.db3", "mk.db3", "kek.opq", "rand.opq" };
    char buf[4096];
    struct stat st;
    for (int i = 0; i < 4; i++)
        if (!pse || stat(path_in(pse, files[i], buf), &st) != 0) return 0;
    return 1;
}

/* Opens the PSE with its password: the master key in hex, as the passphrase of PSE-held keys. */
static int open_pse(const char *pse, const char *given, char hex[65])
{
    char buf[4096], pwbuf[256];
    unsigned char masks[48], mk[32], derived[64];
    if (!pse_exists(pse)) return fail(E_FILE);
    const char *pw = password(given, pse_password_cb, pwbuf, sizeof pwbuf);
    if (!pw) return fail(E_CANCEL);
    if (read_file(path_in(pse, "masks.db3", buf), masks, 48) != 48 || read_file(path_in(pse, "mk.db3", buf), mk, 32) != 32)
        return fail(E_FORMAT);
    derive(pw, masks, derived);
    if (CRYPTO_memcmp(derived, masks + 16, 32) != 0) return fail(E_PASSWORD);
    for (int i = 0; i < 32; i++) sprintf(hex + 2 * i, "%02x", mk[i] ^ derived[32 + i]);
    return 0;
}

/* A key file of the PSE: with the PSE's master key, else with the key's own password. */
static int load_key(const char *pse, const char *pse_pw, const char *key_path, const char *key_pw, EVP_PKEY **key)
{
    char hex[65], pwbuf[256];
    int ret = open_pse(pse, pse_pw, hex);
    if (ret) return ret;
    FILE *f = fopen(key_path, "rb");
    if (!f) return fail(E_FILE);
    *key = PEM_read_PrivateKey(f, NULL, NULL, hex);
    if (!*key) {
        const char *pw = password(key_pw, key_password_cb, pwbuf, sizeof pwbuf);
        rewind(f);
        if (pw && *pw) *key = PEM_read_PrivateKey(f, NULL, NULL, (void *)pw);
        ret = *key ? 0 : (pw && *pw ? E_PASSWORD : E_KEY_PASSWORD);
    }
    fclose(f);
    if (ret && private_key_error_cb) private_key_error_cb(ret, key_path);
    return ret ? fail(ret) : 0;
}

static X509 *load_cert(const char *path)
{
    BIO *in = BIO_new_file(path, "rb");
    if (!in) return NULL;
    X509 *cert = PEM_read_bio_X509(in, NULL, NULL, NULL);
    if (!cert) {
        BIO_reset(in);
        cert = d2i_X509_bio(in, NULL);
    }
    BIO_free(in);
    return cert;
}

static X509_CRL *load_crl(const char *path)
{
    BIO *in = BIO_new_file(path, "rb");
    if (!in) return NULL;
    X509_CRL *crl = PEM_read_bio_X509_CRL(in, NULL, NULL, NULL);
    if (!crl) {
        BIO_reset(in);
        crl = d2i_X509_CRL_bio(in, NULL);
    }
    BIO_free(in);
    return crl;
}

static EVP_PKEY *kept_key_for(X509 *cert)
{
    for (int i = 0; i < key_count; i++)
        if (X509_check_private_key(cert, keys[i])) return keys[i];
    return NULL;
}

static BIO *read_all(const char *path)
{
    BIO *in = BIO_new_file(path, "rb"), *mem = BIO_new(BIO_s_mem());
    char buf[8192];
    int n;
    if (!in) {
        BIO_free(mem);
        return NULL;
    }
    while ((n = BIO_read(in, buf, sizeof buf)) > 0) BIO_write(mem, buf, n);
    BIO_free(in);
    return mem;
}

static CMS_ContentInfo *read_cms(const char *path)
{
    BIO *in = read_all(path);
    if (!in) return NULL;
    CMS_ContentInfo *cms = d2i_CMS_bio(in, NULL);
    BIO_free(in);
    return cms;
}

static int write_cms(CMS_ContentInfo *cms, const char *path)
{
    BIO *out = BIO_new_file(path, "wb");
    int ok = out && i2d_CMS_bio(out, cms);
    BIO_free(out);
    return ok ? 0 : fail(E_FILE);
}

static X509_STORE *trust_store(void)
{
    X509_STORE *store = X509_STORE_new();
    for (int i = 0; i < sk_X509_num(cas); i++) X509_STORE_add_cert(store, sk_X509_value(cas, i));
    for (int i = 0; i < sk_X509_CRL_num(crls); i++) X509_STORE_add_crl(store, sk_X509_CRL_value(crls, i));
    if (sk_X509_CRL_num(crls) > 0) X509_STORE_set_flags(store, X509_V_FLAG_CRL_CHECK);
    return store;
}

static int for_each_file(const char *dir, int (*add)(const char *))
{
    DIR *d = opendir(dir);
    struct dirent *e;
    char buf[4096];
    struct stat st;
    int ret = 0;
    if (!d) return fail(E_FILE);
    while (!ret && (e = readdir(d)))
        if (stat(path_in(dir, e->d_name, buf), &st) == 0 && S_ISREG(st.st_mode)) ret = add(buf);
    closedir(d);
    return ret;
}

/* ---------------------------------------------------------------- library and callbacks */

int getMessageProLastError(void) { return last_error; }
int clearBuffer(const char *tag) { (void)tag; return 0; }

int pkcs7Init(const char *pse, int flags)
{
    (void)flags;
    init_lists();
    if (pse && !pse_exists(pse)) return fail(E_FILE);
    return 0;
}

int setPrivateKeyErrorCallbackFun(key_error_cb cb) { private_key_error_cb = cb; return 0; }
int setKeysPasswordCallbackFun(password_cb cb) { key_password_cb = cb; return 0; }
int setPSEPasswordCallbackFun(password_cb cb) { pse_password_cb = cb; return 0; }

int clearCAs(void) { init_lists(); sk_X509_pop_free(cas, X509_free); cas = sk_X509_new_null(); return 0; }
int clearCRLs(void) { init_lists(); sk_X509_CRL_pop_free(crls, X509_CRL_free); crls = sk_X509_CRL_new_null(); return 0; }
int clearCertificates(void) { init_lists(); sk_X509_pop_free(user_certs, X509_free); user_certs = sk_X509_new_null(); return 0; }
int clearPrivateKeys(void)
{
    while (key_count > 0) EVP_PKEY_free(keys[--key_count]);
    return 0;
}

int pkcs7Final(void)
{
    clearCAs();
    clearCRLs();
    clearCertificates();
    clearPrivateKeys();
    return 0;
}

/* ---------------------------------------------------------------- PSE and keys */

int pseGeneration(const char *pse, int flags, const char *pse_password, unsigned int gen_flags)
{
    char buf[4096], pwbuf[256];
    unsigned char masks[48], mk[32], derived[64], random[32];
    (void)flags;
    (void)gen_flags;
    if (pse_exists(pse)) return fail(E_PSE_EXISTS);
    const char *pw = password(pse_password, pse_password_cb, pwbuf, sizeof pwbuf);
    if (!pw) return fail(E_CANCEL);
    mkdir(pse, 0700);
    RAND_bytes(masks, 16);
    RAND_bytes(mk, 32);
    derive(pw, masks, derived);
    memcpy(masks + 16, derived, 32);
    for (int i = 0; i < 32; i++) mk[i] ^= derived[32 + i];
    RAND_bytes(random, 32);
    if (!write_file(path_in(pse, "masks.db3", buf), masks, 48) || !write_file(path_in(pse, "mk.db3", buf), mk, 32) ||
        !write_file(path_in(pse, "kek.opq", buf), random, 32) || !write_file(path_in(pse, "rand.opq", buf), random, 32))
        return fail(E_FILE);
    return 0;
}

int addPSEPrivateKeyEx(const char *pse, const char *pse_password, const char *key_path, const char *key_password)
{
    EVP_PKEY *key = NULL;
    init_lists();
    int ret = load_key(pse, pse_password, key_path, key_password, &key);
    if (ret) return ret;
    keys = realloc(keys, (key_count + 1) * sizeof *keys);
    keys[key_count++] = key;
    return 0;
}

/* 1 when the key file belongs to the certificate; passwords come through the callbacks. */
int certAndPSEPrivateKeyMatch(const char *cert_path, const char *pse, const char *key_path)
{
    EVP_PKEY *key = NULL;
    X509 *cert = load_cert(cert_path);
    int match = 0;
    if (!cert) {
        fail(E_FORMAT);
        return 0;
    }
    if (load_key(pse, NULL, key_path, NULL, &key) == 0) {
        match = X509_check_private_key(cert, key);
        if (!match) fail(E_NO_KEY);
        EVP_PKEY_free(key);
    }
    X509_free(cert);
    return match;
}

/* ---------------------------------------------------------------- trust store */

static int add_ca(const char *path)
{
    X509 *cert = load_cert(path);
    if (!cert) return fail(E_FORMAT);
    sk_X509_push(cas, cert);
    return 0;
}

static int add_crl(const char *path)
{
    X509_CRL *crl = load_crl(path);
    if (!crl) return fail(E_FORMAT);
    sk_X509_CRL_push(crls, crl);
    return 0;
}

int addCA(const char *path) { init_lists(); return add_ca(path); }
int addCAs(const char *dir) { init_lists(); return for_each_file(dir, add_ca); }
int addCRL(const char *path) { init_lists(); return add_crl(path); }
int addCRLs(const char *dir) { init_lists(); return for_each_file(dir, add_crl); }

int addCertificate(const char *path)
{
    init_lists();
    X509 *cert = load_cert(path);
    if (!cert) return fail(E_FORMAT);
    sk_X509_push(user_certs, cert);
    return 0;
}

/* ---------------------------------------------------------------- certificate requests */

int resetDistinguishedName(void)
{
    X509_NAME_free(request_name);
    request_name = X509_NAME_new();
    return 0;
}

int setInputCodePage(int code_page) { (void)code_page; return 0; }
int setCertificateRequestFlags(unsigned int flags) { request_flags = flags; return 0; }
int setNewKeysAlgorithm(const char *name) { (void)name; return 0; }

int setDistinguishedNameAttribute(const char *oid, const char *value)
{
    init_lists();
    ASN1_OBJECT *obj = OBJ_txt2obj(oid, 0);
    int ok = obj && X509_NAME_add_entry_by_OBJ(request_name, obj, MBSTRING_UTF8, (const unsigned char *)value, -1, -1, 0);
    ASN1_OBJECT_free(obj);
    return ok ? 0 : fail(E_ARG);
}

int setCommonName(const char *v) { return setDistinguishedNameAttribute("2.5.4.3", v); }
int setCountry(const char *v) { return setDistinguishedNameAttribute("2.5.4.6", v); }
int setLocality(const char *v) { return setDistinguishedNameAttribute("2.5.4.7", v); }
int setStateOrProvince(const char *v) { return setDistinguishedNameAttribute("2.5.4.8", v); }
int setOrganization(const char *v) { return setDistinguishedNameAttribute("2.5.4.10", v); }
int setOrganizationalUnit(const char *v) { return setDistinguishedNameAttribute("2.5.4.11", v); }
int setTitle(const char *v) { return setDistinguishedNameAttribute("2.5.4.12", v); }
int setEmailAddress(const char *v) { return setDistinguishedNameAttribute("1.2.840.113549.1.9.1", v); }

int resetExtensions(void)
{
    init_lists();
    sk_X509_EXTENSION_pop_free(request_extensions, X509_EXTENSION_free);
    request_extensions = sk_X509_EXTENSION_new_null();
    sk_ASN1_OBJECT_pop_free(extended_usages, ASN1_OBJECT_free);
    extended_usages = sk_ASN1_OBJECT_new_null();
    return 0;
}

/* Bit i of usage is bit i of the KeyUsage bit string (0: digitalSignature, 1: nonRepudiation...). */
int setKeyUsage(int usage, int critical)
{
    init_lists();
    ASN1_BIT_STRING *bits = ASN1_BIT_STRING_new();
    for (int i = 0; i < 9; i++)
        if (usage & (1 << i)) ASN1_BIT_STRING_set_bit(bits, i, 1);
    X509_EXTENSION *ext = X509V3_EXT_i2d(NID_key_usage, critical, bits);
    ASN1_BIT_STRING_free(bits);
    return ext && sk_X509_EXTENSION_push(request_extensions, ext) ? 0 : fail(E_ARG);
}

int addExtendedKeyUsage(const char *oid, int critical)
{
    (void)critical;
    init_lists();
    ASN1_OBJECT *obj = OBJ_txt2obj(oid, 1);
    return obj && sk_ASN1_OBJECT_push(extended_usages, obj) ? 0 : fail(E_ARG);
}

/* The subject sign tool extension (1.2.643.100.111) naming this library. */
int setSubjectSignTool(void)
{
    init_lists();
    ASN1_UTF8STRING *tool = ASN1_UTF8STRING_new();
    unsigned char *der = NULL;
    ASN1_STRING_set(tool, "mespro stand-in", -1);
    int len = i2d_ASN1_UTF8STRING(tool, &der);
    ASN1_OCTET_STRING *value = ASN1_OCTET_STRING_new();
    ASN1_OCTET_STRING_set(value, der, len);
    ASN1_OBJECT *obj = OBJ_txt2obj("1.2.643.100.111", 1);
    X509_EXTENSION *ext = X509_EXTENSION_create_by_OBJ(NULL, obj, 0, value);
    ASN1_OBJECT_free(obj);
    ASN1_OCTET_STRING_free(value);
    ASN1_UTF8STRING_free(tool);
    OPENSSL_free(der);
    return ext && sk_X509_EXTENSION_push(request_extensions, ext) ? 0 : fail(E_ARG);
}

/* A key pair in the PSE (key_out: PKCS#8, encrypted with the key password or the PSE's master
   key) and a PKCS#10 request for it (req_out: PEM, after its text form unless flag 2 is set). */
int newKeysGenerationEx(const char *pse, const char *pse_password, const char *key_out, const char *key_password, const char *req_out)
{
    char hex[65];
    int ret = open_pse(pse, pse_password, hex);
    if (ret) return ret;
    init_lists();

    EVP_PKEY *key = EVP_RSA_gen(2048);
    X509_REQ *req = X509_REQ_new();
    STACK_OF(X509_EXTENSION) *exts = sk_X509_EXTENSION_dup(request_extensions);
    X509_EXTENSION *eku = NULL;
    if (sk_ASN1_OBJECT_num(extended_usages) > 0) {
        EXTENDED_KEY_USAGE *usages = sk_ASN1_OBJECT_new_null();
        for (int i = 0; i < sk_ASN1_OBJECT_num(extended_usages); i++) sk_ASN1_OBJECT_push(usages, sk_ASN1_OBJECT_value(extended_usages, i));
        eku = X509V3_EXT_i2d(NID_ext_key_usage, 0, usages);
        sk_ASN1_OBJECT_free(usages);
        sk_X509_EXTENSION_push(exts, eku);
    }
    X509_REQ_set_version(req, 0);
    X509_REQ_set_subject_name(req, request_name);
    X509_REQ_set_pubkey(req, key);
    if (sk_X509_EXTENSION_num(exts) > 0) X509_REQ_add_extensions(req, exts);
    sk_X509_EXTENSION_free(exts);
    X509_EXTENSION_free(eku);

    const char *pass = key_password && *key_password ? key_password : hex;
    FILE *kf = fopen(key_out, "wb");
    BIO *rf = BIO_new_file(req_out, "wb");
    if (!X509_REQ_sign(req, key, EVP_sha256())) ret = E_FORMAT;
    else if (!kf || !rf || !PEM_write_PKCS8PrivateKey(kf, key, EVP_aes_256_cbc(), NULL, 0, NULL, (void *)pass)) ret = E_FILE;
    else if (!(request_flags & 2) && !X509_REQ_print(rf, req)) ret = E_FILE;
    else if (!PEM_write_bio_X509_REQ(rf, req)) ret = E_FILE;
    if (kf) fclose(kf);
    BIO_free(rf);
    X509_REQ_free(req);
    EVP_PKEY_free(key);
    return ret ? fail(ret) : 0;
}

/* ---------------------------------------------------------------- signatures */

int insertCertificateToSign(int insert) { insert_cert = insert; return 0; }
int insertSigningTimeToSign(int insert) { insert_time = insert; return 0; }

void *getSignCTX(void)
{
    context *ctx = calloc(1, sizeof *ctx);
    ctx->certs = sk_X509_new_null();
    return ctx;
}

void *getCipherCTX(void) { return getSignCTX(); }

int freeSignCTX(void *p)
{
    context *ctx = p;
    sk_X509_pop_free(ctx->certs, X509_free);
    free(ctx);
    return 0;
}

int freeCipherCTX(void *p) { return freeSignCTX(p); }

static int add_to_context(void *p, const char *cert_path)
{
    X509 *cert = load_cert(cert_path);
    if (!cert) return fail(E_FORMAT);
    X509_STORE *store = trust_store();
    X509_STORE_CTX *check = X509_STORE_CTX_new();
    int trusted = X509_STORE_CTX_init(check, store, cert, NULL) && X509_verify_cert(check) == 1;
    X509_STORE_CTX_free(check);
    X509_STORE_free(store);
    if (!trusted) {
        X509_free(cert);
        return fail(E_UNTRUSTED);
    }
    sk_X509_push(((context *)p)->certs, cert);
    return 0;
}

int addSigner(void *p, int by, const char *cert_path, const char *key_path)
{
    (void)by; /* BY_FILE: cert_path names a file */
    (void)key_path;
    return add_to_context(p, cert_path);
}

int addRecipient(void *p, int by, const char *cert_path, const char *key_path)
{
    (void)by; /* BY_FILE: cert_path names a file */
    (void)key_path;
    return add_to_context(p, cert_path);
}

/* A CMS signature of in by each signer (with a kept key); detached (1) or attached (0). In and
   out may be one file. */
int signFileEx(void *p, const char *in, const char *out, int detached)
{
    context *ctx = p;
    int flags = CMS_BINARY | CMS_PARTIAL | (detached ? CMS_DETACHED : 0) | (insert_cert ? 0 : CMS_NOCERTS) | (insert_time ? 0 : CMS_NOATTR);
    BIO *data = read_all(in);
    if (!data) return fail(E_FILE);
    CMS_ContentInfo *cms = CMS_sign(NULL, NULL, NULL, NULL, flags);
    int ret = 0;
    for (int i = 0; !ret && i < sk_X509_num(ctx->certs); i++) {
        X509 *cert = sk_X509_value(ctx->certs, i);
        EVP_PKEY *key = kept_key_for(cert);
        if (!key) ret = fail(E_NO_KEY);
        else if (!CMS_add1_signer(cms, cert, key, EVP_sha256(), flags)) ret = fail(E_FORMAT);
    }
    if (!ret && !CMS_final(cms, data, NULL, flags)) ret = fail(E_FORMAT);
    if (!ret) ret = write_cms(cms, out);
    CMS_ContentInfo_free(cms);
    BIO_free(data);
    return ret;
}

static int verify(void *p, const char *sign_path, const char *data_path, const char *out_path)
{
    CMS_ContentInfo *cms = read_cms(sign_path);
    if (!cms) return fail(E_FORMAT);
    BIO *data = data_path ? read_all(data_path) : NULL;
    BIO *out = out_path ? BIO_new(BIO_s_mem()) : NULL;
    X509_STORE *store = trust_store();
    int ret = CMS_verify(cms, ((context *)p)->certs, store, data, out, CMS_BINARY) ? 0 : fail(E_FORMAT);
    if (!ret && out) {
        char *content;
        long n = BIO_get_mem_data(out, &content);
        if (!write_file(out_path, (unsigned char *)content, (int)n)) ret = fail(E_FILE);
    }
    X509_STORE_free(store);
    BIO_free(out);
    BIO_free(data);
    CMS_ContentInfo_free(cms);
    return ret;
}

/* An attached signature checked against the signers and the trust store; its content goes to
   out unless out is the signed file itself. */
int checkFileSign(void *p, const char *in, const char *out, int flags)
{
    (void)flags;
    return verify(p, in, NULL, out && strcmp(in, out) != 0 ? out : NULL);
}

int checkFileSignEx(void *p, const char *sign_path, const char *out, int flags, const char *data_path)
{
    (void)out;
    (void)flags;
    return verify(p, sign_path, data_path, NULL);
}

/* The content of an attached signature, written to out (which may be in). */
int deleteFileSign(const char *in, const char *out)
{
    CMS_ContentInfo *cms = read_cms(in);
    if (!cms) return fail(E_FORMAT);
    ASN1_OCTET_STRING **content = CMS_get0_content(cms);
    int ret = content && *content ? 0 : fail(E_FORMAT);
    if (!ret && !write_file(out, ASN1_STRING_get0_data(*content), ASN1_STRING_length(*content))) ret = fail(E_FILE);
    CMS_ContentInfo_free(cms);
    return ret;
}

/* ---------------------------------------------------------------- encryption */

int encryptOneFile(void *p, const char *in, const char *out)
{
    BIO *data = read_all(in);
    if (!data) return fail(E_FILE);
    CMS_ContentInfo *cms = CMS_encrypt(((context *)p)->certs, data, EVP_aes_256_cbc(), CMS_BINARY);
    int ret = cms ? write_cms(cms, out) : fail(E_FORMAT);
    CMS_ContentInfo_free(cms);
    BIO_free(data);
    return ret;
}

/* Decrypts with a kept key whose user certificate (addCertificate) is among the recipients. */
int decryptOneFile(const char *in, const char *out)
{
    CMS_ContentInfo *cms = read_cms(in);
    if (!cms) return fail(E_FORMAT);
    int ret = fail(E_NO_KEY);
    for (int i = 0; ret && i < sk_X509_num(user_certs); i++) {
        X509 *cert = sk_X509_value(user_certs, i);
        EVP_PKEY *key = kept_key_for(cert);
        BIO *plain = BIO_new_file(out, "wb");
        if (key && plain && CMS_decrypt(cms, key, cert, NULL, plain, CMS_BINARY)) ret = 0;
        BIO_free(plain);
    }
    if (ret) fail(E_NO_KEY);
    CMS_ContentInfo_free(cms);
    return ret;
}
