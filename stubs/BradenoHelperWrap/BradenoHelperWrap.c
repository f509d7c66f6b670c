/*
 * Stand-in for BradenoHelperWrap.dll, the monitoring product's helper library (not to be had here).
 * It lets CalraRa's ArchiveDb run for real: fnEnumVmLogRecord runs the SQL on the instance's VM log,
 * the SQLite file <instanceId>.sqlite in the folder named by BRADENO_HELPER_DIR, and returns the rows
 * as UTF-16 CSV. A remote helper is not contacted: for a computer name the stand-in checks the user
 * mode and that the cryptogram decrypts to BRADENO_HELPER_PASSWORD, then reads the same folder.
 * fnEncrypt/fnDecrypt use the stand-in's own reversible encoding, not the product's.
 * Strings are UTF-16 (CharSet.Unicode); the bool returns are 4 bytes.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sqlite3.h>

typedef uint16_t wchar16;

#define RESULT_SUCCESS 0
#define RESULT_SQL_ERROR 1
#define RESULT_OPEN_ERROR 2
#define RESULT_LOGIN_ERROR 5
#define RESULT_BUFFER_OVERFLOW 8

static size_t wlen(const wchar16 *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

/* UTF-16 to a malloc'd UTF-8 string */
static char *to_utf8(const wchar16 *s)
{
    size_t n = wlen(s), o = 0;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | (c >> 18); out[o++] = 0x80 | ((c >> 12) & 0x3F); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}

static void set_error(wchar16 *errMsg, int errLen, const char *text)
{
    int i = 0;
    for (; errMsg && text[i] && i < errLen - 1; i++) errMsg[i] = (unsigned char)text[i];
    if (errMsg && errLen > 0) errMsg[i] = 0;
}

static void set_error16(wchar16 *errMsg, int errLen, const wchar16 *text)
{
    int i = 0;
    for (; errMsg && text[i] && i < errLen - 1; i++) errMsg[i] = text[i];
    if (errMsg && errLen > 0) errMsg[i] = 0;
}

/* the stand-in's cryptogram: 'z' and four hex digits a character, each masked by its position */
static wchar16 mask(size_t i) { return (wchar16)(0x5A3C + 0x1F * i); }

int32_t fnEncrypt(const wchar16 *plaintext, wchar16 *cryptogram, int nLength)
{
    static const char hex[] = "0123456789abcdef";
    size_t n = wlen(plaintext);
    if (n == 0 || (size_t)nLength < (n * 4 + 2) * sizeof(wchar16)) return 0;
    cryptogram[0] = 'z';
    for (size_t i = 0; i < n; i++) {
        wchar16 v = plaintext[i] ^ mask(i);
        for (int k = 0; k < 4; k++) cryptogram[1 + i * 4 + k] = hex[(v >> (12 - 4 * k)) & 0xF];
    }
    cryptogram[1 + n * 4] = 0;
    return 1;
}

int32_t fnDecrypt(const wchar16 *cryptogram, wchar16 *plaintext, int nLength)
{
    size_t n = wlen(cryptogram);
    if (nLength >= (int)sizeof(wchar16)) plaintext[0] = 0;
    if (n < 5 || cryptogram[0] != 'z' || (n - 1) % 4 != 0 || (size_t)nLength < ((n - 1) / 4 + 1) * sizeof(wchar16))
        return 0;
    for (size_t i = 0; i < (n - 1) / 4; i++) {
        wchar16 v = 0;
        for (int k = 0; k < 4; k++) {
            wchar16 c = cryptogram[1 + i * 4 + k];
            int d = (c >= '0' && c <= '9') ? c - '0' : (c >= 'a' && c <= 'f') ? c - 'a' + 10 : -1;
            if (d < 0) { plaintext[0] = 0; return 0; }
            v = (wchar16)((v << 4) | d);
        }
        plaintext[i] = v ^ mask(i);
    }
    plaintext[(n - 1) / 4] = 0;
    return 1;
}

/* checks the remote login: user mode 0..2 and a cryptogram of BRADENO_HELPER_PASSWORD */
static int remote_login(int userMode, const wchar16 *cryptedPw, wchar16 *errMsg, int errLen)
{
    const char *expected = getenv("BRADENO_HELPER_PASSWORD");
    size_t n = wlen(cryptedPw);
    wchar16 *plain = calloc(n + 1, sizeof(wchar16));
    int ok = userMode >= 0 && userMode <= 2 && expected != NULL &&
             fnDecrypt(cryptedPw, plain, (int)((n + 1) * sizeof(wchar16)));
    if (ok) {
        char *given = to_utf8(plain);
        ok = strcmp(given, expected) == 0;
        free(given);
    }
    free(plain);
    if (!ok) set_error(errMsg, errLen, "Login to the helper failed: wrong user class or password.");
    return ok;
}

/* appends one UTF-16 character, or marks the buffer as overflowed */
static void put(wchar16 *buf, size_t cap, size_t *pos, wchar16 c)
{
    if (*pos < cap) buf[*pos] = c;
    (*pos)++;
}

int fnEnumVmLogRecord(const wchar16 *sComputer, int nPortNo, int nLoginUserMode, const wchar16 *sCryptedPW,
                      const wchar16 *sInstanceID, const wchar16 *sql, uint32_t *szResult, wchar16 *sResult,
                      wchar16 *sErrMsg, int nLengthMsg)
{
    (void)nPortNo;
    if (wlen(sComputer) > 0 && !remote_login(nLoginUserMode, sCryptedPW, sErrMsg, nLengthMsg))
        return RESULT_LOGIN_ERROR;

    const char *dir = getenv("BRADENO_HELPER_DIR");
    char *id = to_utf8(sInstanceID);
    char *path = malloc(strlen(dir ? dir : ".") + strlen(id) + 16);
    sprintf(path, "%s/%s.sqlite", dir ? dir : ".", id);
    free(id);

    sqlite3 *db = NULL;
    int rc = sqlite3_open_v2(path, &db, SQLITE_OPEN_READONLY, NULL);
    free(path);
    if (rc != SQLITE_OK) {
        set_error(sErrMsg, nLengthMsg, db ? sqlite3_errmsg(db) : "cannot open the VM log");
        sqlite3_close(db);
        return RESULT_OPEN_ERROR;
    }

    sqlite3_stmt *stmt = NULL;
    if (sqlite3_prepare16_v2(db, sql, -1, &stmt, NULL) != SQLITE_OK) {
        set_error16(sErrMsg, nLengthMsg, sqlite3_errmsg16(db));
        sqlite3_close(db);
        return RESULT_SQL_ERROR;
    }

    size_t cap = *szResult / sizeof(wchar16), pos = 0;
    while ((rc = sqlite3_step(stmt)) == SQLITE_ROW) {
        int columns = sqlite3_column_count(stmt);
        for (int i = 0; i < columns; i++) {
            const wchar16 *text = sqlite3_column_text16(stmt, i);
            if (i > 0) put(sResult, cap, &pos, ',');
            put(sResult, cap, &pos, '"');
            for (size_t k = 0; text && text[k]; k++) {
                if (text[k] == '"') put(sResult, cap, &pos, '"');
                put(sResult, cap, &pos, text[k]);
            }
            put(sResult, cap, &pos, '"');
        }
        put(sResult, cap, &pos, '\n');
    }
    if (rc != SQLITE_DONE) {
        set_error16(sErrMsg, nLengthMsg, sqlite3_errmsg16(db));
        sqlite3_finalize(stmt);
        sqlite3_close(db);
        return RESULT_SQL_ERROR;
    }
    sqlite3_finalize(stmt);
    sqlite3_close(db);

    if (pos + 1 > cap) return RESULT_BUFFER_OVERFLOW;
    sResult[pos] = 0;
    *szResult = (uint32_t)(pos * sizeof(wchar16));
    return RESULT_SUCCESS;
}
