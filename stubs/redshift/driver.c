/* Stands in for the "Amazon Redshift (x64)" ODBC driver: every call goes on to psqlODBC (a link dependency); these few rewrite first. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <sql.h>
#include <sqlext.h>

static void *psqlodbc(const char *name)
{
    void *lib = dlopen("psqlodbcw.so", RTLD_LAZY | RTLD_NOLOAD);
    return lib ? dlsym(lib, name) : NULL;
}

static size_t wlen(const SQLWCHAR *s, long n) { size_t i = 0; if (n >= 0) return (size_t)n; while (s[i]) i++; return i; }
static int upper(SQLWCHAR c) { return c >= 'a' && c <= 'z' ? c - 32 : c; }

static int is(const SQLWCHAR *key, const char *name)
{
    while (*name && *key == (SQLWCHAR)*name) key++, name++;
    return !*name && !*key;
}

/* Keys psqlODBC lacks are left out, Host becomes Server and {…} values are unquoted by ODBC's rule ("}}" is "}"). */
static SQLWCHAR *connection_string(const SQLWCHAR *in, size_t n)
{
    static const char *dropped[] = { "LOGINTIMEOUT", "STREAMINGCURSORROWS", "APPLICATIONNAME", "IAM", "PROFILE", "ACCESSKEYID",
        "SECRETACCESSKEY", "STSCONNECTIONTIMEOUT", "REGION", "CLUSTERID", NULL };
    SQLWCHAR *out = calloc(n + 16, sizeof(SQLWCHAR)), key[64];
    size_t i = 0, o = 0;
    while (i < n) {
        size_t k = 0, keep;
        while (i < n && in[i] == ' ') i++;
        while (i < n && in[i] != '=' && in[i] != ';') { if (k < 63) key[k++] = upper(in[i]); i++; }
        key[k] = 0;
        keep = k > 0;
        for (const char **d = dropped; *d; d++) if (is(key, *d)) keep = 0;
        if (keep && is(key, "HOST")) for (const char *name = "Server"; *name; name++) out[o++] = *name;
        else if (keep) for (size_t j = i - k; j < i; j++) out[o++] = in[j];
        if (keep) out[o++] = '=';
        if (i < n && in[i] == '=') i++;
        /* The driver name stays braced: the driver manager reads it, psqlODBC does not. */
        if (i < n && in[i] == '{' && !is(key, "DRIVER")) {
            for (i++; i < n && !(in[i] == '}' && (i + 1 >= n || in[i + 1] != '}')); i++) {
                if (keep) out[o++] = in[i];
                if (in[i] == '}') i++;
            }
            i++;
        }
        while (i < n && in[i] != ';') { if (keep) out[o++] = in[i]; i++; }
        if (i < n) i++;
        if (keep) out[o++] = ';';
    }
    out[o] = 0;
    return out;
}

SQLRETURN SQL_API SQLDriverConnectW(SQLHDBC dbc, SQLHWND window, SQLWCHAR *in, SQLSMALLINT in_length, SQLWCHAR *out,
    SQLSMALLINT out_max, SQLSMALLINT *out_length, SQLUSMALLINT completion)
{
    SQLRETURN (SQL_API *next)(SQLHDBC, SQLHWND, SQLWCHAR *, SQLSMALLINT, SQLWCHAR *, SQLSMALLINT, SQLSMALLINT *, SQLUSMALLINT)
        = psqlodbc("SQLDriverConnectW");
    SQLWCHAR *converted = connection_string(in, wlen(in, in_length));
    SQLRETURN result = next(dbc, window, converted, SQL_NTS, out, out_max, out_length, completion);
    free(converted);
    return result;
}

/* Redshift statements PostgreSQL lacks become a call of the SQL function of the same name, with the statement as its argument. */
static const char *statements[][2] = {
    { "SHOW TABLES", "SELECT * FROM pg_catalog.redshift_show_tables(" },
    { "SHOW TABLE", "SELECT * FROM pg_catalog.redshift_show_table(" },
    { "SHOW VIEW", "SELECT * FROM pg_catalog.redshift_show_view(" },
    { "SHOW COLUMNS", "SELECT * FROM pg_catalog.redshift_show_columns(" },
    { "SHOW CONSTRAINTS PRIMARY KEYS", "SELECT * FROM pg_catalog.redshift_show_constraints_primary_keys(" },
    { "SHOW CONSTRAINTS FOREIGN KEYS", "SELECT * FROM pg_catalog.redshift_show_constraints_foreign_keys(" },
    { "SHOW GRANTS", "SELECT * FROM pg_catalog.redshift_show_grants(" },
    { "COPY", "SELECT pg_catalog.redshift_copy(" },
};

static size_t skip_space(const SQLWCHAR *s, size_t i, size_t n)
{
    for (;;) {
        while (i < n && (s[i] == ' ' || (s[i] >= '\t' && s[i] <= '\r'))) i++;
        if (i + 1 < n && s[i] == '-' && s[i + 1] == '-') while (i < n && s[i] != '\n') i++;
        else if (i + 1 < n && s[i] == '/' && s[i + 1] == '*') { for (i += 2; i + 1 < n && !(s[i] == '*' && s[i + 1] == '/'); i++); i += 2; }
        else return i < n ? i : n;
    }
}

/* Words match case-insensitively with any white space between them; a word must end where the pattern's does. */
static size_t match(const SQLWCHAR *s, size_t i, size_t n, const char *words)
{
    while (*words) {
        if (*words == ' ') { if (i >= n || !(s[i] == ' ' || (s[i] >= '\t' && s[i] <= '\r'))) return 0; i = skip_space(s, i, n); words++; continue; }
        if (i >= n || upper(s[i]) != *words) return 0;
        i++, words++;
    }
    return i >= n || !((upper(s[i]) >= 'A' && upper(s[i]) <= 'Z') || s[i] == '_' || (s[i] >= '0' && s[i] <= '9')) ? i : 0;
}

static int contains_s3(const SQLWCHAR *s, size_t n)
{
    for (size_t i = 0; i + 5 < n; i++)
        if (upper(s[i]) == 'S' && s[i + 1] == '3' && s[i + 2] == ':' && s[i + 3] == '/' && s[i + 4] == '/' && i && s[i - 1] == '\'') return 1;
    return 0;
}

static SQLWCHAR *rewrite(const SQLWCHAR *sql, long length)
{
    size_t n = wlen(sql, length), start = skip_space(sql, 0, n);
    for (size_t k = 0; k < sizeof statements / sizeof *statements; k++) {
        if (!match(sql, start, n, statements[k][0]) || (k == sizeof statements / sizeof *statements - 1 && !contains_s3(sql, n))) continue;
        const char *head = statements[k][1];
        SQLWCHAR *out = calloc(strlen(head) + 2 * (n - start) + 4, sizeof(SQLWCHAR));
        size_t o = 0;
        while (*head) out[o++] = *head++;
        out[o++] = '\'';
        for (size_t i = start; i < n; i++) { if (sql[i] == '\'') out[o++] = '\''; out[o++] = sql[i]; }
        out[o++] = '\'';
        out[o++] = ')';
        return out;
    }
    return NULL;
}

SQLRETURN SQL_API SQLExecDirectW(SQLHSTMT stmt, SQLWCHAR *sql, SQLINTEGER length)
{
    SQLRETURN (SQL_API *next)(SQLHSTMT, SQLWCHAR *, SQLINTEGER) = psqlodbc("SQLExecDirectW");
    SQLWCHAR *call = rewrite(sql, length);
    SQLRETURN result = call ? next(stmt, call, SQL_NTS) : next(stmt, sql, length);
    free(call);
    return result;
}

SQLRETURN SQL_API SQLPrepareW(SQLHSTMT stmt, SQLWCHAR *sql, SQLINTEGER length)
{
    SQLRETURN (SQL_API *next)(SQLHSTMT, SQLWCHAR *, SQLINTEGER) = psqlodbc("SQLPrepareW");
    SQLWCHAR *call = rewrite(sql, length);
    SQLRETURN result = call ? next(stmt, call, SQL_NTS) : next(stmt, sql, length);
    free(call);
    return result;
}
