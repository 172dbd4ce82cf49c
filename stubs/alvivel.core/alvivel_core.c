/*
 * Stand-in for the product's native engine alvivel.core.dll, written from its C# callers.
 * It hands on to DuckDB (C API, libduckdb.so from DuckDB.NET.Bindings.Full) and to
 * MariaDB Connector/C for MySQL. Only the functions the add-in calls are here.
 * Strings given out are malloc'd (free_string); tables are row-major char*[rows*cols],
 * row 0 the column names, NULL for SQL NULL (free_table). Status 0 is success.
 * User values are bound as parameters; identifiers are quoted for the engine.
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdarg.h>
#include <stdint.h>
#include <ctype.h>
#include <time.h>
#include <unistd.h>
#include <pthread.h>
#include <sys/stat.h>
#include <mysql.h>

#define API __attribute__((visibility("default")))

/* ---------------- the few DuckDB C API declarations used ---------------- */
typedef uint64_t idx_t;
typedef enum { DuckDBSuccess = 0, DuckDBError = 1 } duckdb_state;
typedef struct { void *internal_ptr; } *duckdb_database;
typedef struct { void *internal_ptr; } *duckdb_connection;
typedef struct { void *internal_ptr; } *duckdb_prepared_statement;
typedef struct { void *internal_ptr; } *duckdb_config;
typedef struct {
    idx_t deprecated_column_count;
    idx_t deprecated_row_count;
    idx_t deprecated_rows_changed;
    void *deprecated_columns;
    char *deprecated_error_message;
    void *internal_data;
} duckdb_result;
enum { DUCKDB_RESULT_TYPE_INVALID = 0, DUCKDB_RESULT_TYPE_CHANGED_ROWS = 1,
       DUCKDB_RESULT_TYPE_NOTHING = 2, DUCKDB_RESULT_TYPE_QUERY_RESULT = 3 };
enum { DUCKDB_STATEMENT_TYPE_SELECT = 1, DT_ENUM = 23 };   /* types from ENUM on (LIST, STRUCT, TIMESTAMPTZ...) */
enum { DT_BOOLEAN = 1, DT_TINYINT = 2, DT_UBIGINT = 9, DT_FLOAT = 10, DT_DOUBLE = 11,
       DT_TIMESTAMP = 12, DT_DATE = 13, DT_TIME = 14, DT_DECIMAL = 19,
       DT_TIMESTAMP_S = 20, DT_TIMESTAMP_MS = 21, DT_TIMESTAMP_NS = 22 };

duckdb_state duckdb_open_ext(const char *path, duckdb_database *out, duckdb_config config, char **out_error);
duckdb_state duckdb_connect(duckdb_database db, duckdb_connection *out);
void duckdb_disconnect(duckdb_connection *con);
void duckdb_close(duckdb_database *db);
duckdb_state duckdb_query(duckdb_connection con, const char *sql, duckdb_result *out);
void duckdb_destroy_result(duckdb_result *r);
const char *duckdb_result_error(duckdb_result *r);
int duckdb_result_return_type(duckdb_result r);
idx_t duckdb_column_count(duckdb_result *r);
idx_t duckdb_row_count(duckdb_result *r);
const char *duckdb_column_name(duckdb_result *r, idx_t col);
int duckdb_column_type(duckdb_result *r, idx_t col);
char *duckdb_value_varchar(duckdb_result *r, idx_t col, idx_t row);
_Bool duckdb_value_is_null(duckdb_result *r, idx_t col, idx_t row);
duckdb_state duckdb_prepare(duckdb_connection con, const char *sql, duckdb_prepared_statement *out);
const char *duckdb_prepare_error(duckdb_prepared_statement p);
duckdb_state duckdb_bind_varchar(duckdb_prepared_statement p, idx_t idx, const char *val);
duckdb_state duckdb_bind_null(duckdb_prepared_statement p, idx_t idx);
duckdb_state duckdb_execute_prepared(duckdb_prepared_statement p, duckdb_result *out);
void duckdb_destroy_prepare(duckdb_prepared_statement *p);
void duckdb_free(void *ptr);
typedef struct { void *internal_ptr; } *duckdb_extracted_statements;
idx_t duckdb_extract_statements(duckdb_connection con, const char *sql, duckdb_extracted_statements *out);
duckdb_state duckdb_prepare_extracted_statement(duckdb_connection con, duckdb_extracted_statements ex,
                                                idx_t index, duckdb_prepared_statement *out);
const char *duckdb_extract_statements_error(duckdb_extracted_statements ex);
void duckdb_destroy_extracted(duckdb_extracted_statements *ex);
int duckdb_prepared_statement_type(duckdb_prepared_statement p);
idx_t duckdb_prepared_statement_column_count(duckdb_prepared_statement p);
int duckdb_prepared_statement_column_type(duckdb_prepared_statement p, idx_t col);

/* ---------------- exported structs ---------------- */
typedef struct { int Code; int Success; char *Message; char *Data; void *HandlerPtr; } ApiResult;
typedef struct { char *Name; int64_t RowCount; int32_t ColCount; int32_t _pad; } TableInfoExport;
typedef struct { int32_t TableCount; int32_t _pad; int64_t FileSizeBytes; TableInfoExport *Tables; } DatabaseMetaDataExport;

/* ---------------- registry ---------------- */
enum { ENG_DUCK = 1, ENG_MY = 2 };
typedef struct Db {
    int engine, open;
    char *ref, *location;
    duckdb_database ddb;
    duckdb_connection dcon;
    MYSQL *my;
    struct Db *next;
} Db;                       /* never freed: handles given out stay valid pointers */

static Db *g_dbs;
static char *g_log_path;
static pthread_mutex_t g_lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
#define LOCK pthread_mutex_lock(&g_lock)
#define UNLOCK pthread_mutex_unlock(&g_lock)

typedef struct { char **v; int rows, cols; } Tab;

/* ---------------- small helpers ---------------- */
static char *xstrdup(const char *s) { return strdup(s ? s : ""); }

static char *fmt(const char *f, ...) {
    va_list ap; va_start(ap, f);
    char *s = NULL;
    if (vasprintf(&s, f, ap) < 0) s = NULL;
    va_end(ap);
    return s;
}

static void log_error(const char *where, const char *msg) {
    if (!g_log_path || !*g_log_path) return;
    FILE *f = fopen(g_log_path, "a");
    if (!f) return;
    time_t t = time(NULL); struct tm tm; char ts[32];
    localtime_r(&t, &tm);
    strftime(ts, sizeof ts, "%Y-%m-%d %H:%M:%S", &tm);
    fprintf(f, "%s [ERROR] [alvivel.core] %s: %s\n", ts, where, msg ? msg : "");
    fclose(f);
}

/* sets *err (if err) to msg (taking ownership) and logs; returns 1 */
static int fail(char **err, const char *where, char *msg) {
    log_error(where, msg);
    if (err) *err = msg; else free(msg);
    return 1;
}

typedef struct { char *s; size_t n, cap; } Sb;
static void sb_addn(Sb *b, const char *s, size_t n) {
    if (b->n + n + 1 > b->cap) {
        b->cap = (b->n + n + 1) * 2;
        b->s = realloc(b->s, b->cap);
    }
    memcpy(b->s + b->n, s, n);
    b->n += n;
    b->s[b->n] = 0;
}
static void sb_add(Sb *b, const char *s) { sb_addn(b, s, strlen(s)); }
static void sb_int(Sb *b, long v) { char t[32]; snprintf(t, sizeof t, "%ld", v); sb_add(b, t); }

static void sb_ident(Sb *b, int engine, const char *name) {
    char q = engine == ENG_MY ? '`' : '"';
    sb_addn(b, &q, 1);
    for (const char *p = name; *p; p++) {
        if (*p == q) sb_addn(b, &q, 1);
        sb_addn(b, p, 1);
    }
    sb_addn(b, &q, 1);
}

static char *trim(char *s) {
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

static void tab_free(Tab *t) {
    if (!t->v) return;
    for (long i = 0; i < (long)t->rows * t->cols; i++) free(t->v[i]);
    free(t->v);
    t->v = NULL;
}

static Db *find_ref(const char *ref) {
    for (Db *d = g_dbs; d; d = d->next)
        if (ref && strcmp(d->ref, ref) == 0) return d;
    return NULL;
}
static Db *find_handle(void *h) {
    for (Db *d = g_dbs; d; d = d->next)
        if ((void *)d == h) return d;
    return NULL;
}
static Db *open_ref(const char *ref, char **err, const char *where) {
    Db *d = find_ref(ref);
    if (!d || !d->open) {
        fail(err, where, fmt("Database '%s' is not connected (unknown db_ref)", ref ? ref : "(null)"));
        return NULL;
    }
    return d;
}

/* ---------------- query execution ---------------- */
static void duck_table(duckdb_result *r, Tab *t) {
    idx_t nc = duckdb_column_count(r), nr = duckdb_row_count(r);
    if (nc == 0) return;
    t->rows = (int)nr + 1; t->cols = (int)nc;
    t->v = calloc((size_t)t->rows * t->cols + 1, sizeof(char *));
    for (idx_t c = 0; c < nc; c++) t->v[c] = xstrdup(duckdb_column_name(r, c));
    for (idx_t row = 0; row < nr; row++)
        for (idx_t c = 0; c < nc; c++) {
            if (duckdb_value_is_null(r, c, row)) continue;
            char *s = duckdb_value_varchar(r, c, row);
            t->v[(row + 1) * nc + c] = xstrdup(s);
            duckdb_free(s);
        }
}

static void my_table(MYSQL_RES *res, Tab *t) {
    unsigned nc = mysql_num_fields(res);
    unsigned long nr = (unsigned long)mysql_num_rows(res);
    MYSQL_FIELD *f = mysql_fetch_fields(res);
    t->rows = (int)nr + 1; t->cols = (int)nc;
    t->v = calloc((size_t)t->rows * nc + 1, sizeof(char *));
    for (unsigned c = 0; c < nc; c++) t->v[c] = xstrdup(f[c].name);
    MYSQL_ROW row; long r = 1;
    while ((row = mysql_fetch_row(res)) && r < t->rows) {
        unsigned long *len = mysql_fetch_lengths(res);
        for (unsigned c = 0; c < nc; c++)
            if (row[c]) t->v[r * nc + c] = strndup(row[c], len[c]);
        r++;
    }
}

/* index of the last character outside comments and blanks (-1: none); *open: a quote left open */
static long last_code(const char *s, int engine, int *open) {
    long last = -1; char q = 0;
    for (const char *p = s; *p; p++) {
        if (q) { if (*p == q) q = 0; last = p - s; continue; }
        if ((*p == '-' && p[1] == '-') || (*p == '#' && engine == ENG_MY)) {
            while (*p && *p != '\n') p++;
            if (!*p) break;
            continue;
        }
        if (*p == '/' && p[1] == '*') {
            const char *e = strstr(p + 2, "*/");
            if (!e) break;
            p = e + 1; continue;
        }
        if (*p == '\'' || *p == '"' || *p == '`') q = *p;
        if (!isspace((unsigned char)*p)) last = p - s;
    }
    if (open) *open = q != 0;
    return last;
}

/* duckdb_value_varchar gives '' for nested and zoned types: a SELECT returning such a column
   is rerouted through CAST(COLUMNS(*) AS VARCHAR). Returns the new SQL or NULL. */
static char *duck_text_sql(duckdb_prepared_statement ps, const char *sql) {
    if (duckdb_prepared_statement_type(ps) != DUCKDB_STATEMENT_TYPE_SELECT) return NULL;
    idx_t n = duckdb_prepared_statement_column_count(ps);
    for (idx_t c = 0; c < n; c++)
        if (duckdb_prepared_statement_column_type(ps, c) >= DT_ENUM) {
            char *body = xstrdup(sql);
            long i = last_code(body, ENG_DUCK, NULL);
            if (i >= 0 && body[i] == ';') body[i] = ' ';
            char *out = fmt("SELECT CAST(COLUMNS(*) AS VARCHAR) FROM (%s\n) AS _txt", body);
            free(body);
            return out;
        }
    return NULL;
}

/* DuckDB: runs each statement of the text; with t, the last statement's rows */
static int duck_run(Db *d, const char *sql, Tab *t, char **err, const char *where) {
    duckdb_extracted_statements ex = NULL;
    idx_t n = duckdb_extract_statements(d->dcon, sql, &ex);
    int rc = 0;
    if (n == 0 && duckdb_extract_statements_error(ex))
        rc = fail(err, where, xstrdup(duckdb_extract_statements_error(ex)));
    for (idx_t i = 0; i < n && !rc; i++) {
        duckdb_prepared_statement ps = NULL;
        duckdb_result r;
        memset(&r, 0, sizeof r);
        if (duckdb_prepare_extracted_statement(d->dcon, ex, i, &ps) != DuckDBSuccess) {
            rc = fail(err, where, xstrdup(duckdb_prepare_error(ps)));
            duckdb_destroy_prepare(&ps);
            break;
        }
        char *alt = t && n == 1 ? duck_text_sql(ps, sql) : NULL;
        if (alt) {
            duckdb_destroy_prepare(&ps);
            if (duckdb_prepare(d->dcon, alt, &ps) != DuckDBSuccess)
                rc = fail(err, where, xstrdup(duckdb_prepare_error(ps)));
            free(alt);
        }
        if (!rc && duckdb_execute_prepared(ps, &r) != DuckDBSuccess)
            rc = fail(err, where, xstrdup(duckdb_result_error(&r)));
        else if (!rc && t) {
            tab_free(t);
            if (duckdb_result_return_type(r) == DUCKDB_RESULT_TYPE_QUERY_RESULT) duck_table(&r, t);
        }
        duckdb_destroy_result(&r);
        duckdb_destroy_prepare(&ps);
    }
    duckdb_destroy_extracted(&ex);
    if (rc && t) tab_free(t);
    return rc;
}

/* Runs one or more statements as text. With t, the last result set comes back (t->v NULL if none). */
static int q_exec(Db *d, const char *sql, Tab *t, char **err, const char *where) {
    if (t) { t->v = NULL; t->rows = t->cols = 0; }
    if (d->engine == ENG_DUCK) return duck_run(d, sql, t, err, where);
    if (mysql_real_query(d->my, sql, strlen(sql)))
        return fail(err, where, xstrdup(mysql_error(d->my)));
    for (;;) {
        MYSQL_RES *res = mysql_store_result(d->my);
        if (res) {
            if (t) { tab_free(t); my_table(res, t); }
            mysql_free_result(res);
        } else if (mysql_field_count(d->my) != 0) {
            if (t) tab_free(t);
            return fail(err, where, xstrdup(mysql_error(d->my)));
        } else if (t) tab_free(t);   /* like DuckDB: the last statement decides */
        int st = mysql_next_result(d->my);
        if (st == -1) break;
        if (st > 0) {
            if (t) tab_free(t);
            return fail(err, where, xstrdup(mysql_error(d->my)));
        }
    }
    return 0;
}

/* MySQL prepared statement: binds p[0..np-1] as strings (NULL -> SQL NULL), fetches rows as text. */
static int my_prepared(MYSQL_STMT *st, char **p, int np, Tab *t, char **err, const char *where) {
    MYSQL_BIND pb[np > 0 ? np : 1];
    unsigned long pl[np > 0 ? np : 1];
    memset(pb, 0, sizeof pb);
    for (int i = 0; i < np; i++) {
        pb[i].buffer_type = p[i] ? MYSQL_TYPE_STRING : MYSQL_TYPE_NULL;
        pb[i].buffer = p[i];
        pl[i] = p[i] ? strlen(p[i]) : 0;
        pb[i].buffer_length = pl[i];
        pb[i].length = &pl[i];
    }
    if ((np && mysql_stmt_bind_param(st, pb)) || mysql_stmt_execute(st))
        return fail(err, where, xstrdup(mysql_stmt_error(st)));
    if (!t) return 0;
    t->v = NULL; t->rows = t->cols = 0;
    MYSQL_RES *meta = mysql_stmt_result_metadata(st);
    if (!meta) return 0;
    unsigned nc = mysql_num_fields(meta);
    MYSQL_FIELD *f = mysql_fetch_fields(meta);
    size_t cap = 64;
    char **v = calloc(cap * nc, sizeof(char *));
    for (unsigned c = 0; c < nc; c++) v[c] = xstrdup(f[c].name);
    mysql_free_result(meta);
    MYSQL_BIND rb[nc]; unsigned long len[nc]; my_bool nul[nc];
    memset(rb, 0, sizeof rb);
    for (unsigned c = 0; c < nc; c++) {
        rb[c].buffer_type = MYSQL_TYPE_STRING;
        rb[c].length = &len[c];
        rb[c].is_null = &nul[c];
    }
    long rows = 1;
    int rc = mysql_stmt_bind_result(st, rb);
    while (!rc) {
        rc = mysql_stmt_fetch(st);
        if (rc == MYSQL_NO_DATA) { rc = 0; break; }
        if (rc == 1) break;
        rc = 0;                         /* MYSQL_DATA_TRUNCATED: buffers are fetched per column below */
        if ((size_t)rows + 1 > cap) {
            v = realloc(v, cap * 2 * nc * sizeof(char *));
            memset(v + cap * nc, 0, cap * nc * sizeof(char *));
            cap *= 2;
        }
        for (unsigned c = 0; c < nc; c++) {
            if (nul[c]) continue;
            /* numbers report no text length before conversion, so start with room for any number */
            unsigned long room = len[c] > 128 ? len[c] : 128, l2 = 0;
            char *buf = NULL;
            for (int pass = 0; pass < 2; pass++) {
                MYSQL_BIND b;
                memset(&b, 0, sizeof b);
                buf = realloc(buf, room + 1);
                b.buffer_type = MYSQL_TYPE_STRING; b.buffer = buf; b.buffer_length = room + 1; b.length = &l2;
                mysql_stmt_fetch_column(st, &b, c, 0);
                if (l2 <= room) break;
                room = l2;
            }
            buf[l2 <= room ? l2 : room] = 0;
            v[rows * nc + c] = buf;
        }
        rows++;
    }
    if (rc) {
        for (long i = 0; i < rows * (long)nc; i++) free(v[i]);
        free(v);
        return fail(err, where, xstrdup(mysql_stmt_error(st)));
    }
    t->v = v; t->rows = (int)rows; t->cols = (int)nc;
    return 0;
}

/* One statement with bound string parameters; with t, the result set as a table. */
static int q_params(Db *d, const char *sql, char **p, int np, Tab *t, char **err, const char *where) {
    if (t) { t->v = NULL; t->rows = t->cols = 0; }
    if (d->engine == ENG_DUCK) {
        duckdb_prepared_statement ps = NULL;
        int st = duckdb_prepare(d->dcon, sql, &ps);
        char *alt = st == DuckDBSuccess && t ? duck_text_sql(ps, sql) : NULL;
        if (alt) { duckdb_destroy_prepare(&ps); st = duckdb_prepare(d->dcon, alt, &ps); free(alt); }
        if (st != DuckDBSuccess) {
            char *m = xstrdup(duckdb_prepare_error(ps));
            duckdb_destroy_prepare(&ps);
            return fail(err, where, m);
        }
        for (int i = 0; i < np; i++)
            if (p[i]) duckdb_bind_varchar(ps, i + 1, p[i]); else duckdb_bind_null(ps, i + 1);
        duckdb_result r;
        int rc = duckdb_execute_prepared(ps, &r);
        duckdb_destroy_prepare(&ps);
        if (rc != DuckDBSuccess) {
            char *m = xstrdup(duckdb_result_error(&r));
            duckdb_destroy_result(&r);
            return fail(err, where, m);
        }
        if (t && duckdb_result_return_type(r) == DUCKDB_RESULT_TYPE_QUERY_RESULT) duck_table(&r, t);
        duckdb_destroy_result(&r);
        return 0;
    }
    MYSQL_STMT *st = mysql_stmt_init(d->my);
    if (!st) return fail(err, where, xstrdup(mysql_error(d->my)));
    int rc = mysql_stmt_prepare(st, sql, strlen(sql))
        ? fail(err, where, xstrdup(mysql_stmt_error(st)))
        : my_prepared(st, p, np, t, err, where);
    mysql_stmt_close(st);
    return rc;
}

/* Inserts nrows rows of ncols text cells (row-major) into an already quoted table. */
static int insert_rows(Db *d, const char *qtable, int ncols, char **cells, long nrows, char **err, const char *where) {
    Sb s = {0};
    sb_add(&s, "INSERT INTO "); sb_add(&s, qtable); sb_add(&s, " VALUES (");
    for (int c = 0; c < ncols; c++) sb_add(&s, c ? ", ?" : "?");
    sb_add(&s, ")");
    int rc = 0;
    q_exec(d, d->engine == ENG_DUCK ? "BEGIN TRANSACTION" : "START TRANSACTION", NULL, NULL, where);
    if (d->engine == ENG_DUCK) {
        duckdb_prepared_statement ps = NULL;
        if (duckdb_prepare(d->dcon, s.s, &ps) != DuckDBSuccess) {
            rc = fail(err, where, xstrdup(duckdb_prepare_error(ps)));
        } else {
            for (long r = 0; r < nrows && !rc; r++) {
                for (int c = 0; c < ncols; c++) {
                    char *v = cells[r * ncols + c];
                    if (v) duckdb_bind_varchar(ps, c + 1, v); else duckdb_bind_null(ps, c + 1);
                }
                duckdb_result res;
                if (duckdb_execute_prepared(ps, &res) != DuckDBSuccess)
                    rc = fail(err, where, xstrdup(duckdb_result_error(&res)));
                duckdb_destroy_result(&res);
            }
        }
        duckdb_destroy_prepare(&ps);
    } else {
        MYSQL_STMT *st = mysql_stmt_init(d->my);
        if (mysql_stmt_prepare(st, s.s, strlen(s.s)))
            rc = fail(err, where, xstrdup(mysql_stmt_error(st)));
        for (long r = 0; r < nrows && !rc; r++)
            rc = my_prepared(st, cells + r * ncols, ncols, NULL, err, where);
        mysql_stmt_close(st);
    }
    q_exec(d, rc ? "ROLLBACK" : "COMMIT", NULL, NULL, where);
    free(s.s);
    return rc;
}

/* ---------------- connections ---------------- */
static void db_close(Db *d) {
    if (!d->open) return;
    if (d->engine == ENG_DUCK) { duckdb_disconnect(&d->dcon); duckdb_close(&d->ddb); }
    else { mysql_close(d->my); d->my = NULL; }
    d->open = 0;
}

static void mkdir_parents(const char *path) {
    char *p = xstrdup(path);
    for (char *s = p + 1; *s; s++)
        if (*s == '/') { *s = 0; mkdir(p, 0755); *s = '/'; }
    free(p);
}

static int db_open(Db *d, const char *loc, char **err) {
    if (d->engine == ENG_DUCK) {
        char *e = NULL;
        mkdir_parents(loc);
        if (duckdb_open_ext(loc, &d->ddb, NULL, &e) != DuckDBSuccess) {
            *err = fmt("Cannot open DuckDB database '%s': %s", loc, e ? e : "unknown error");
            if (e) duckdb_free(e);
            return 1;
        }
        if (duckdb_connect(d->ddb, &d->dcon) != DuckDBSuccess) {
            duckdb_close(&d->ddb);
            *err = fmt("Cannot connect to DuckDB database '%s'", loc);
            return 1;
        }
    } else {
        /* user:password@host:port/db */
        char *s = xstrdup(loc);
        char *at = strrchr(s, '@'), *slash = at ? strchr(at, '/') : NULL, *colon = strchr(s, ':');
        if (!at || !slash || !colon || colon > at || !slash[1]) {
            free(s);
            *err = xstrdup("Invalid MySQL location, expected user:password@host:port/database");
            return 1;
        }
        *at = 0; *colon = 0; *slash = 0;
        char *user = s, *pass = colon + 1, *host = at + 1, *db = slash + 1, *pc = strchr(host, ':');
        unsigned port = 3306;
        if (pc) { *pc = 0; port = (unsigned)atoi(pc + 1); }
        d->my = mysql_init(NULL);
        my_bool yes = 1;
        mysql_options(d->my, MYSQL_SET_CHARSET_NAME, "utf8mb4");
        mysql_options(d->my, MYSQL_OPT_RECONNECT, &yes);
        if (!mysql_real_connect(d->my, host, user, pass, NULL, port, NULL, CLIENT_MULTI_STATEMENTS)) {
            *err = fmt("Cannot connect to MySQL at %s:%u: %s", host, port, mysql_error(d->my));
            mysql_close(d->my); d->my = NULL; free(s);
            return 1;
        }
        Sb q = {0};
        sb_add(&q, "CREATE DATABASE IF NOT EXISTS "); sb_ident(&q, ENG_MY, db);
        int bad = mysql_real_query(d->my, q.s, q.n) || mysql_select_db(d->my, db);
        free(q.s);
        if (bad) {
            *err = fmt("Cannot use MySQL database '%s': %s", db, mysql_error(d->my));
            mysql_close(d->my); d->my = NULL; free(s);
            return 1;
        }
        free(s);
    }
    d->open = 1;
    return 0;
}

static ApiResult *connect_impl(const char *type, const char *loc, int threads) {
    ApiResult *r = calloc(1, sizeof *r);
    char *err = NULL, *ref = NULL;
    int engine = type && !strcasecmp(type, "duckdb") ? ENG_DUCK : type && !strcasecmp(type, "mysql") ? ENG_MY : 0;
    if (!engine) err = fmt("Unsupported database type: %s", type ? type : "(null)");
    else if (!loc || !*loc) err = xstrdup("Database location cannot be empty");
    else if (engine == ENG_DUCK) {
        const char *b = strrchr(loc, '/');
        char *name = xstrdup(b ? b + 1 : loc);
        size_t n = strlen(name);
        if (n > 7 && !strcasecmp(name + n - 7, ".duckdb")) name[n - 7] = 0;
        ref = fmt("duckdb://%s", name);
        free(name);
    } else {
        const char *at = strrchr(loc, '@'), *slash = at ? strchr(at, '/') : NULL;
        if (!slash || !slash[1]) err = xstrdup("Invalid MySQL location, expected user:password@host:port/database");
        else ref = fmt("mysql://%s", slash + 1);
    }
    Db *d = NULL;
    if (!err) {
        d = find_ref(ref);
        if (d && d->open && strcmp(d->location, loc) != 0) db_close(d);
        if (!d) {
            d = calloc(1, sizeof *d);
            d->engine = engine; d->ref = xstrdup(ref); d->location = xstrdup(loc);
            d->next = g_dbs; g_dbs = d;
        }
        if (!d->open) {
            free(d->location); d->location = xstrdup(loc);
            db_open(d, loc, &err);
        }
    }
    if (!err && engine == ENG_DUCK && threads > 0) {
        char q[64]; snprintf(q, sizeof q, "SET threads=%d", threads);
        q_exec(d, q, NULL, NULL, "create_database_connection_api");
    }
    if (err) {
        log_error("create_database_connection_api", err);
        r->Code = -1; r->Success = 0; r->Message = err;
        free(ref);
    } else {
        r->Code = 0; r->Success = 1; r->Message = xstrdup("Connected"); r->Data = ref; r->HandlerPtr = d;
    }
    return r;
}

API ApiResult *create_database_connection_api(const char *type, const char *loc, int threads) {
    LOCK; ApiResult *r = connect_impl(type, loc, threads); UNLOCK; return r;
}

API void free_api_result(ApiResult *r) {
    if (!r) return;
    free(r->Message); free(r->Data); free(r);
}

API int close_database_api(const char *ref) {
    LOCK;
    Db *d = find_ref(ref);
    int rc = d && d->open ? (db_close(d), 0) : -1;
    UNLOCK;
    return rc;
}

API void shutdown_all_databases(void) {
    LOCK;
    for (Db *d = g_dbs; d; d = d->next) db_close(d);
    UNLOCK;
}

API void free_string(char *s) { free(s); }

API void free_table(char **v, int rows, int cols) {
    Tab t = { v, rows, cols };
    tab_free(&t);
}

API void set_log_file_path(const char *path) {
    LOCK; free(g_log_path); g_log_path = path ? xstrdup(path) : NULL; UNLOCK;
}

API int get_logical_cpu_count(void) { return (int)sysconf(_SC_NPROCESSORS_ONLN); }

/* ---------------- SQL by handle / by db_ref ---------------- */
static void out_tab(Tab *t, char ***values, int *rows, int *cols) {
    if (values) *values = t->v;
    if (rows) *rows = t->v ? t->rows : 0;
    if (cols) *cols = t->v ? t->cols : 0;
}
static void out_init(char ***values, int *rows, int *cols, char **err) {
    if (values) *values = NULL;
    if (rows) *rows = 0;
    if (cols) *cols = 0;
    if (err) *err = NULL;
}

API int create_table_sql_api(void *h, const char *sql, char **err) {
    if (err) *err = NULL;
    LOCK;
    Db *d = find_handle(h);
    int rc = !d || !d->open ? fail(err, "create_table_sql_api", xstrdup("Invalid or closed database handle"))
                            : q_exec(d, sql ? sql : "", NULL, err, "create_table_sql_api");
    UNLOCK;
    return rc;
}

API int get_table_data_api(void *h, const char *sql, char ***values, int *rows, int *cols, char **err) {
    out_init(values, rows, cols, err);
    LOCK;
    Db *d = find_handle(h);
    Tab t = {0};
    int rc = !d || !d->open ? fail(err, "get_table_data_api", xstrdup("Invalid or closed database handle"))
                            : q_exec(d, sql ? sql : "", &t, err, "get_table_data_api");
    if (!rc) out_tab(&t, values, rows, cols);
    UNLOCK;
    return rc;
}

static char *strip_sql(const char *sql) {
    char *s = xstrdup(sql);
    char *t = trim(s);
    size_t n = strlen(t);
    while (n && (t[n - 1] == ';' || isspace((unsigned char)t[n - 1]))) t[--n] = 0;
    memmove(s, t, n + 1);
    return s;
}

API int execute_sql_query_api(const char *ref, const char *sql, char ***values, int *rows, int *cols,
                              const char *out_table, char **err) {
    static const char *W = "execute_sql_query_api";
    out_init(values, rows, cols, err);
    LOCK;
    int rc = 1;
    Db *d = open_ref(ref, err, W);
    if (d) {
        char *ot = out_table ? strip_sql(out_table) : NULL;
        if (ot && *ot) {
            char *body = strip_sql(sql ? sql : "");
            Sb q = {0};
            if (d->engine == ENG_DUCK) {
                sb_add(&q, "CREATE OR REPLACE TABLE "); sb_ident(&q, d->engine, ot);
                sb_add(&q, " AS "); sb_add(&q, body);
                rc = q_exec(d, q.s, NULL, err, W);
            } else {
                sb_add(&q, "DROP TABLE IF EXISTS "); sb_ident(&q, d->engine, ot);
                rc = q_exec(d, q.s, NULL, err, W);
                if (!rc) {
                    q.n = 0;
                    sb_add(&q, "CREATE TABLE "); sb_ident(&q, d->engine, ot);
                    sb_add(&q, " AS "); sb_add(&q, body);
                    rc = q_exec(d, q.s, NULL, err, W);
                }
            }
            free(q.s); free(body);
        } else {
            Tab t = {0};
            rc = q_exec(d, sql ? sql : "", &t, err, W);
            if (!rc) out_tab(&t, values, rows, cols);
        }
        free(ot);
    }
    UNLOCK;
    return rc;
}

/* ---------------- SQL script from file ---------------- */
/* 1 when the last text outside comments is ';' (or there is no text at all) */
static int script_terminated(const char *s, int engine) {
    int open = 0;
    long i = last_code(s, engine, &open);
    return i < 0 || (!open && s[i] == ';');
}

static char *run_file_impl(const char *ref, const char *path) {
    static const char *W = "run_sql_from_file_api";
    Db *d = find_ref(ref);
    if (!d) { log_error(W, "db_ref not registered"); return xstrdup("-3"); }
    if (!d->open) { log_error(W, "database handler not available"); return xstrdup("-2"); }
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) { log_error(W, "cannot open file"); return xstrdup("-1"); }
    Sb s = {0};
    char buf[65536]; size_t n;
    sb_add(&s, "");
    while ((n = fread(buf, 1, sizeof buf, f)) > 0) sb_addn(&s, buf, n);
    fclose(f);
    const char *code = "0";
    if (!script_terminated(s.s, d->engine)) { code = "-5"; log_error(W, "script ends with an unterminated statement"); }
    else if (last_code(s.s, d->engine, NULL) >= 0 && q_exec(d, s.s, NULL, NULL, W)) code = "-4";
    free(s.s);
    return xstrdup(code);
}

API char *run_sql_from_file_api(const char *ref, const char *path) {
    LOCK; char *r = run_file_impl(ref, path); UNLOCK; return r;
}

/* ---------------- loading ---------------- */
static long count_rows(Db *d, const char *table) {
    Sb q = {0}; Tab t = {0}; long n = -1;
    sb_add(&q, "SELECT COUNT(*) FROM "); sb_ident(&q, d->engine, table);
    if (!q_exec(d, q.s, &t, NULL, "count") && t.v && t.rows > 1 && t.v[1]) n = atol(t.v[1]);
    tab_free(&t); free(q.s);
    return n;
}

static const char *my_type(int dt) {
    if (dt == DT_BOOLEAN) return "BOOLEAN";
    if (dt >= DT_TINYINT && dt <= DT_UBIGINT) return "BIGINT";
    if (dt == DT_FLOAT || dt == DT_DOUBLE || dt == DT_DECIMAL) return "DOUBLE";
    if (dt == DT_DATE) return "DATE";
    if (dt == DT_TIME) return "TIME";
    if (dt == DT_TIMESTAMP || (dt >= DT_TIMESTAMP_S && dt <= DT_TIMESTAMP_NS)) return "DATETIME";
    return "TEXT";
}

static char *load_file_impl(const char *ref, const char *table, const char *path, const char *W) {
    char *err = NULL, *out = NULL;
    Db *d = open_ref(ref, &err, W);
    if (!d) goto done;
    if (!table || !*table) { fail(&err, W, xstrdup("Table name cannot be empty")); goto done; }
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) { fail(&err, W, fmt("File not found or not readable: %s", path ? path : "(null)")); goto done; }
    fclose(f);
    char *p[1] = { (char *)path };
    if (d->engine == ENG_DUCK) {
        Sb q = {0};
        sb_add(&q, "CREATE OR REPLACE TABLE "); sb_ident(&q, d->engine, table);
        sb_add(&q, " AS SELECT * FROM read_csv_auto(?)");
        int rc = q_params(d, q.s, p, 1, NULL, &err, W);
        free(q.s);
        if (rc) goto done;
    } else {
        /* detect with an in-memory DuckDB, then create and fill the MySQL table */
        Db mem = { .engine = ENG_DUCK };
        if (db_open(&mem, ":memory:", &err)) { fail(&err, W, err); goto done; }
        duckdb_prepared_statement ps = NULL;
        duckdb_result r;
        int ok = duckdb_prepare(mem.dcon, "SELECT * FROM read_csv_auto(?)", &ps) == DuckDBSuccess;
        if (!ok) fail(&err, W, xstrdup(duckdb_prepare_error(ps)));
        else {
            duckdb_bind_varchar(ps, 1, path);
            ok = duckdb_execute_prepared(ps, &r) == DuckDBSuccess;
            if (!ok) { fail(&err, W, xstrdup(duckdb_result_error(&r))); duckdb_destroy_result(&r); }
        }
        duckdb_destroy_prepare(&ps);
        if (ok) {
            int nc = (int)duckdb_column_count(&r);
            long nr = (long)duckdb_row_count(&r);
            Sb q = {0};
            sb_add(&q, "DROP TABLE IF EXISTS "); sb_ident(&q, ENG_MY, table);
            int rc = q_exec(d, q.s, NULL, &err, W);
            q.n = 0;
            sb_add(&q, "CREATE TABLE "); sb_ident(&q, ENG_MY, table); sb_add(&q, " (");
            for (int c = 0; c < nc; c++) {
                if (c) sb_add(&q, ", ");
                sb_ident(&q, ENG_MY, duckdb_column_name(&r, c));
                sb_add(&q, " "); sb_add(&q, my_type(duckdb_column_type(&r, c)));
            }
            sb_add(&q, ")");
            if (!rc) rc = q_exec(d, q.s, NULL, &err, W);
            if (!rc) {
                char **cells = calloc((size_t)(nr ? nr : 1) * nc, sizeof(char *));
                for (long row = 0; row < nr; row++)
                    for (int c = 0; c < nc; c++) {
                        if (duckdb_value_is_null(&r, c, row)) continue;
                        char *s = duckdb_value_varchar(&r, c, row);
                        if (duckdb_column_type(&r, c) == DT_BOOLEAN)
                            cells[row * nc + c] = xstrdup(!strcasecmp(s, "true") ? "1" : "0");
                        else cells[row * nc + c] = xstrdup(s);
                        duckdb_free(s);
                    }
                q.n = 0; sb_ident(&q, ENG_MY, table);
                rc = insert_rows(d, q.s, nc, cells, nr, &err, W);
                Tab t = { cells, (int)nr, nc };
                tab_free(&t);
            }
            free(q.s);
            duckdb_destroy_result(&r);
        }
        db_close(&mem);
        if (err) goto done;
    }
    out = fmt("Loaded %ld rows into table %s", count_rows(d, table), table);
done:
    if (!out) { out = fmt("ERROR: %s", err ? err : "unknown error"); }
    free(err);
    return out;
}

API char *load_csv_data(const char *ref, const char *table, const char *path) {
    LOCK; char *r = load_file_impl(ref, table, path, "load_csv_data"); UNLOCK; return r;
}
API char *load_txt_data(const char *ref, const char *table, const char *path) {
    LOCK; char *r = load_file_impl(ref, table, path, "load_txt_data"); UNLOCK; return r;
}

static char *load_sel_impl(const char *ref, const char *table, char **cells, int rows, int cols) {
    static const char *W = "load_excel_selection";
    char *err = NULL, *out = NULL;
    Db *d = open_ref(ref, &err, W);
    if (!d) goto done;
    if (!table || !*table) { fail(&err, W, xstrdup("Table name cannot be empty")); goto done; }
    if (!cells || rows < 1 || cols < 1) { fail(&err, W, xstrdup("The selection is empty (a header row is needed)")); goto done; }
    Sb q = {0}, qt = {0};
    sb_ident(&qt, d->engine, table);
    if (d->engine == ENG_MY) {
        sb_add(&q, "DROP TABLE IF EXISTS "); sb_add(&q, qt.s);
        q_exec(d, q.s, NULL, NULL, W);
        q.n = 0; sb_add(&q, "CREATE TABLE ");
    } else sb_add(&q, "CREATE OR REPLACE TABLE ");
    sb_add(&q, qt.s); sb_add(&q, " (");
    for (int c = 0; c < cols; c++) {
        char *own = xstrdup(cells[c]), *h = trim(own), gen[32];
        if (!*h) { snprintf(gen, sizeof gen, "column%d", c + 1); h = gen; }
        if (c) sb_add(&q, ", ");
        sb_ident(&q, d->engine, h);
        free(own);
        sb_add(&q, d->engine == ENG_MY ? " TEXT" : " VARCHAR");
    }
    sb_add(&q, ")");
    int rc = q_exec(d, q.s, NULL, &err, W);
    if (!rc) rc = insert_rows(d, qt.s, cols, cells + cols, rows - 1, &err, W);
    free(q.s); free(qt.s);
    if (!rc) out = fmt("Loaded %d rows into table %s", rows - 1, table);
done:
    if (!out) out = fmt("ERROR: %s", err ? err : "unknown error");
    free(err);
    return out;
}

API char *load_excel_selection(const char *ref, const char *table, char **cells, int rows, int cols) {
    LOCK; char *r = load_sel_impl(ref, table, cells, rows, cols); UNLOCK; return r;
}

/* ---------------- query builders ---------------- */
typedef struct { Db *d; Tab cols; char *qt; } Ctx;   /* cols: the table's header (row 0) */

static int ctx_open(Ctx *c, const char *ref, const char *table, char **err, const char *W) {
    memset(c, 0, sizeof *c);
    if (!(c->d = open_ref(ref, err, W))) return 1;
    if (!table || !*table) return fail(err, W, xstrdup("Table name cannot be empty"));
    Sb q = {0}, qt = {0};
    sb_ident(&qt, c->d->engine, table);
    c->qt = qt.s;
    sb_add(&q, "SELECT * FROM "); sb_add(&q, qt.s); sb_add(&q, " LIMIT 0");
    int rc = q_exec(c->d, q.s, &c->cols, err, W);
    free(q.s);
    if (!rc && !c->cols.v) rc = fail(err, W, fmt("Table '%s' has no columns", table));
    return rc;
}
static void ctx_free(Ctx *c) { tab_free(&c->cols); free(c->qt); }

/* the table's own spelling of a column name (case-insensitive match), or NULL */
static const char *ctx_col(Ctx *c, const char *name) {
    for (int i = 0; i < c->cols.cols; i++) if (!strcmp(c->cols.v[i], name)) return c->cols.v[i];
    for (int i = 0; i < c->cols.cols; i++) if (!strcasecmp(c->cols.v[i], name)) return c->cols.v[i];
    return NULL;
}

/* the table's spelling of each column in a pipe spec ("*" or empty = all); NULL after an error */
static const char **spec_cols(Ctx *c, const char *spec, int *n, char **err, const char *W) {
    const char **out = calloc((size_t)c->cols.cols + 1, sizeof(char *));
    char *s = xstrdup(spec), *save = NULL, *t = trim(s);
    *n = 0;
    if (!*t || !strcmp(t, "*"))
        for (int i = 0; i < c->cols.cols; i++) out[(*n)++] = c->cols.v[i];
    for (char *tok = *n ? NULL : strtok_r(t, "|", &save); tok; tok = strtok_r(NULL, "|", &save)) {
        char *name = trim(tok);
        if (!*name || *n >= c->cols.cols) continue;
        if (!(out[(*n)++] = ctx_col(c, name))) {
            fail(err, W, fmt("Unknown column '%s'", name));
            free(out); free(s);
            return NULL;
        }
    }
    free(s);
    return out;
}

/* appends the quoted columns of a pipe spec, comma-separated */
static int add_cols(Ctx *c, Sb *q, const char *spec, char **err, const char *W) {
    int n = 0;
    const char **sc = spec_cols(c, spec, &n, err, W);
    if (!sc) return 1;
    for (int i = 0; i < n; i++) { if (i) sb_add(q, ", "); sb_ident(q, c->d->engine, sc[i]); }
    free(sc);
    return n ? 0 : fail(err, W, xstrdup("No column names provided"));
}

static int add_sort(Ctx *c, Sb *q, const char *spec, char **err, const char *W) {
    char *s = xstrdup(spec), *save = NULL;
    int n = 0, rc = 0;
    for (char *tok = strtok_r(s, "|", &save); tok && !rc; tok = strtok_r(NULL, "|", &save)) {
        char *item = trim(tok);
        if (!*item) continue;
        const char *dir = "ASC", *col = ctx_col(c, item);
        if (!col) {
            char *sp = item + strlen(item);
            while (sp > item && !isspace((unsigned char)sp[-1])) sp--;
            if (sp == item) { rc = fail(err, W, fmt("Unknown column '%s'", item)); break; }
            char *word = sp; sp[-1] = 0;
            char *name = trim(item);
            if (!strcasecmp(word, "ASC") || !strcasecmp(word, "DESC")) dir = !strcasecmp(word, "ASC") ? "ASC" : "DESC";
            else if (ctx_col(c, name)) { rc = fail(err, W, fmt("Invalid sort direction '%s' (use ASC or DESC)", word)); break; }
            else { rc = fail(err, W, fmt("Unknown column '%s'", name)); break; }
            if (!(col = ctx_col(c, name))) { rc = fail(err, W, fmt("Unknown column '%s'", name)); break; }
        }
        sb_add(q, n++ ? ", " : " ORDER BY ");
        sb_ident(q, c->d->engine, col);
        sb_add(q, " "); sb_add(q, dir);
    }
    free(s);
    return rc;
}

static void add_limit(Sb *q, int limit) { if (limit > 0) { sb_add(q, " LIMIT "); sb_int(q, limit); } }

/* runs q with params and hands the table out; frees ctx and q */
static int finish(Ctx *c, Sb *q, char **p, int np, int rc, char ***values, int *rows, int *cols, char **err, const char *W) {
    if (!rc) {
        Tab t = {0};
        rc = q_params(c->d, q->s, p, np, &t, err, W);
        if (!rc && !t.v) rc = fail(err, W, xstrdup("The query returned no result set"));
        if (!rc) out_tab(&t, values, rows, cols);
    }
    free(q->s);
    ctx_free(c);
    return rc;
}

static const char *text_type(Db *d) { return d->engine == ENG_MY ? "CHAR" : "VARCHAR"; }

static int select_like(const char *W, int distinct, const char *ref, const char *table, const char *spec, int limit,
                       char ***values, int *rows, int *cols, char **err) {
    out_init(values, rows, cols, err);
    Ctx c; Sb q = {0};
    int rc = ctx_open(&c, ref, table, err, W);
    if (!rc) {
        sb_add(&q, distinct ? "SELECT DISTINCT " : "SELECT ");
        size_t mark = q.n;
        rc = add_cols(&c, &q, spec ? spec : "", err, W);
        if (!rc && distinct) {
            char *list = strdup(q.s + mark);
            sb_add(&q, " FROM "); sb_add(&q, c.qt); sb_add(&q, " ORDER BY "); sb_add(&q, list);
            free(list);
        } else if (!rc) { sb_add(&q, " FROM "); sb_add(&q, c.qt); }
        add_limit(&q, limit);
    }
    return finish(&c, &q, NULL, 0, rc, values, rows, cols, err, W);
}

API int select_columns_api(const char *ref, const char *table, const char *spec, int limit,
                           char ***values, int *rows, int *cols, char **err) {
    LOCK; int rc = select_like("select_columns_api", 0, ref, table, spec, limit, values, rows, cols, err); UNLOCK; return rc;
}
API int distinct_columns_api(const char *ref, const char *table, const char *spec, int limit,
                             char ***values, int *rows, int *cols, char **err) {
    LOCK; int rc = select_like("distinct_columns_api", 1, ref, table, spec, limit, values, rows, cols, err); UNLOCK; return rc;
}

API int top_n_table_api(const char *ref, const char *table, int n, char ***values, int *rows, int *cols, char **err) {
    static const char *W = "top_n_table_api";
    out_init(values, rows, cols, err);
    if (n <= 0) return fail(err, W, xstrdup("N must be greater than 0"));
    LOCK;
    Ctx c; Sb q = {0};
    int rc = ctx_open(&c, ref, table, err, W);
    if (!rc) { sb_add(&q, "SELECT * FROM "); sb_add(&q, c.qt); add_limit(&q, n); }
    rc = finish(&c, &q, NULL, 0, rc, values, rows, cols, err, W);
    UNLOCK;
    return rc;
}

API int sort_table_api(const char *ref, const char *table, const char *spec, int limit,
                       char ***values, int *rows, int *cols, char **err) {
    static const char *W = "sort_table_api";
    out_init(values, rows, cols, err);
    LOCK;
    Ctx c; Sb q = {0};
    int rc = ctx_open(&c, ref, table, err, W);
    if (!rc) {
        sb_add(&q, "SELECT * FROM "); sb_add(&q, c.qt);
        size_t before = q.n;
        rc = add_sort(&c, &q, spec ? spec : "", err, W);
        if (!rc && q.n == before) rc = fail(err, W, xstrdup("No sort columns given (use col ASC|col2 DESC)"));
        add_limit(&q, limit);
    }
    rc = finish(&c, &q, NULL, 0, rc, values, rows, cols, err, W);
    UNLOCK;
    return rc;
}

/* LIKE pattern %value% with ! as the escape character */
static char *like_contains(const char *v) {
    Sb s = {0};
    sb_add(&s, "%");
    for (const char *p = v ? v : ""; *p; p++) {
        if (*p == '%' || *p == '_' || *p == '!') sb_add(&s, "!");
        sb_addn(&s, p, 1);
    }
    sb_add(&s, "%");
    return s.s;
}

API int search_table_api(const char *ref, const char *table, const char *value, const char *spec, int limit,
                         char ***values, int *rows, int *cols, char **err) {
    static const char *W = "search_table_api";
    out_init(values, rows, cols, err);
    LOCK;
    Ctx c; Sb q = {0};
    char *pat = like_contains(value), **p = NULL;
    const char **sc = NULL;
    int n = 0, rc = ctx_open(&c, ref, table, err, W);
    if (!rc && !(sc = spec_cols(&c, spec ? spec : "*", &n, err, W))) rc = 1;
    if (!rc && !n) rc = fail(err, W, xstrdup("No column names provided"));
    if (!rc) {
        /* case-insensitive partial match of the value in any listed column, compared as text */
        p = calloc((size_t)n, sizeof(char *));
        sb_add(&q, "SELECT * FROM "); sb_add(&q, c.qt); sb_add(&q, " WHERE ");
        for (int i = 0; i < n; i++) {
            if (i) sb_add(&q, " OR ");
            sb_add(&q, "LOWER(CAST("); sb_ident(&q, c.d->engine, sc[i]);
            sb_add(&q, " AS "); sb_add(&q, text_type(c.d)); sb_add(&q, ")) LIKE LOWER(?) ESCAPE '!'");
            p[i] = pat;
        }
        add_limit(&q, limit);
    }
    rc = finish(&c, &q, p, n, rc, values, rows, cols, err, W);
    free(pat); free(p); free(sc);
    UNLOCK;
    return rc;
}

/* finds the first operator in a condition; returns its position, sets op and op length */
static char *find_op(char *s, const char **op, size_t *oplen) {
    char *best = NULL;
    for (char *p = s; *p && !best; p++) {
        if (*p == '!' && p[1] == '=') { best = p; *op = "<>"; *oplen = 2; }
        else if (*p == '<' && p[1] == '>') { best = p; *op = "<>"; *oplen = 2; }
        else if (*p == '<' && p[1] == '=') { best = p; *op = "<="; *oplen = 2; }
        else if (*p == '>' && p[1] == '=') { best = p; *op = ">="; *oplen = 2; }
        else if (*p == '=') { best = p; *op = "="; *oplen = 1; }
        else if (*p == '<') { best = p; *op = "<"; *oplen = 1; }
        else if (*p == '>') { best = p; *op = ">"; *oplen = 1; }
    }
    /* " LIKE " / " NOT LIKE " (any case) when earlier than a symbol */
    for (char *p = s; *p && (!best || p < best); p++) {
        if (!isspace((unsigned char)*p)) continue;
        if (!strncasecmp(p + 1, "NOT LIKE", 8) && isspace((unsigned char)p[9])) {
            *op = "NOT LIKE"; *oplen = 10; return p;
        }
        if (!strncasecmp(p + 1, "LIKE", 4) && isspace((unsigned char)p[5])) {
            *op = "LIKE"; *oplen = 6; return p;
        }
    }
    return best;
}

API int filter_table_api(const char *ref, const char *table, const char *fspec, const char *sspec, int limit,
                         char ***values, int *rows, int *cols, char **err) {
    static const char *W = "filter_table_api";
    out_init(values, rows, cols, err);
    LOCK;
    Ctx c; Sb q = {0};
    char *spec = xstrdup(fspec), *save = NULL;
    char **p = calloc(strlen(spec) + 1, sizeof(char *));
    int np = 0;
    int rc = ctx_open(&c, ref, table, err, W);
    if (!rc) {
        sb_add(&q, "SELECT * FROM "); sb_add(&q, c.qt);
        for (char *tok = strtok_r(spec, "|", &save); tok && !rc; tok = strtok_r(NULL, "|", &save)) {
            char *cond = trim(tok);
            if (!*cond) continue;
            const char *op = NULL; size_t ol = 0;
            char *at = find_op(cond, &op, &ol);
            if (!at) { rc = fail(err, W, fmt("Invalid condition '%s' (use col OP value; OP is = != < > <= >= LIKE NOT LIKE)", cond)); break; }
            char *val = trim(at + ol);
            *at = 0;
            char *name = trim(cond);
            size_t vl = strlen(val);
            if (vl >= 2 && (val[0] == '\'' || val[0] == '"') && val[vl - 1] == val[0]) {
                char qc = val[0], *w = ++val;           /* 'it''s' -> it's */
                val[vl - 2] = 0;
                for (char *r = val; *r; r++, w++) { *w = *r; if (*r == qc && r[1] == qc) r++; }
                *w = 0;
            }
            const char *col = *name ? ctx_col(&c, name) : NULL;
            if (!col) { rc = fail(err, W, *name ? fmt("Unknown column '%s'", name) : fmt("Missing column name in condition")); break; }
            sb_add(&q, np ? " AND " : " WHERE ");
            if (ol > 2) {   /* LIKE / NOT LIKE compare the column as text */
                sb_add(&q, "CAST("); sb_ident(&q, c.d->engine, col);
                sb_add(&q, " AS "); sb_add(&q, text_type(c.d)); sb_add(&q, ") ");
            } else { sb_ident(&q, c.d->engine, col); sb_add(&q, " "); }
            sb_add(&q, op); sb_add(&q, " ?");
            p[np++] = val;
        }
        if (!rc) rc = add_sort(&c, &q, sspec ? sspec : "", err, W);
        add_limit(&q, limit);
    }
    rc = finish(&c, &q, p, np, rc, values, rows, cols, err, W);
    free(p); free(spec);
    UNLOCK;
    return rc;
}

API int lookup_value_in_table_api(const char *ref, const char *table, const char *value, const char *lcol,
                                  const char *rcol, char **out_result, char **out_error) {
    static const char *W = "lookup_value_in_table_api";
    if (out_result) *out_result = NULL;
    if (out_error) *out_error = NULL;
    LOCK;
    Ctx c; Sb q = {0};
    int rc = ctx_open(&c, ref, table, out_error, W);
    const char *lc = NULL, *rcn = NULL;
    if (!rc && !(lc = ctx_col(&c, lcol ? lcol : ""))) rc = fail(out_error, W, fmt("Unknown column '%s'", lcol ? lcol : ""));
    if (!rc && !(rcn = ctx_col(&c, rcol ? rcol : ""))) rc = fail(out_error, W, fmt("Unknown column '%s'", rcol ? rcol : ""));
    if (!rc) {
        char *p[1] = { (char *)(value ? value : "") };
        Tab t = {0};
        sb_add(&q, "SELECT CAST("); sb_ident(&q, c.d->engine, rcn); sb_add(&q, " AS "); sb_add(&q, text_type(c.d));
        sb_add(&q, ") FROM "); sb_add(&q, c.qt); sb_add(&q, " WHERE CAST("); sb_ident(&q, c.d->engine, lc);
        sb_add(&q, " AS "); sb_add(&q, text_type(c.d)); sb_add(&q, ") = ? LIMIT 1");
        rc = q_params(c.d, q.s, p, 1, &t, out_error, W);
        if (!rc && (!t.v || t.rows < 2))
            rc = fail(out_error, W, fmt("Value '%s' not found in column '%s'", p[0], lc));
        if (!rc && out_result) *out_result = xstrdup(t.v[t.cols]);
        tab_free(&t);
    }
    free(q.s);
    ctx_free(&c);
    UNLOCK;
    return rc;
}

/* ---------------- metadata ---------------- */
static DatabaseMetaDataExport *meta_impl(const char *ref) {
    DatabaseMetaDataExport *m = calloc(1, sizeof *m);
    m->TableCount = -1;
    Db *d = find_ref(ref);
    if (!d || !d->open) return m;
    Tab t = {0};
    const char *sql = d->engine == ENG_DUCK
        ? "SELECT t.table_name, 0, (SELECT COUNT(*) FROM information_schema.columns c WHERE c.table_catalog = t.table_catalog "
          "AND c.table_schema = t.table_schema AND c.table_name = t.table_name) FROM information_schema.tables t "
          "WHERE t.table_catalog = current_database() AND t.table_schema = 'main' ORDER BY 1"
        : "SELECT t.TABLE_NAME, IFNULL(t.TABLE_ROWS, 0), (SELECT COUNT(*) FROM information_schema.COLUMNS c "
          "WHERE c.TABLE_SCHEMA = t.TABLE_SCHEMA AND c.TABLE_NAME = t.TABLE_NAME) FROM information_schema.TABLES t "
          "WHERE t.TABLE_SCHEMA = DATABASE() ORDER BY 1";
    if (q_exec(d, sql, &t, NULL, "get_database_metadata") || !t.v) return m;
    int n = t.rows - 1;
    m->TableCount = n;
    m->Tables = calloc((size_t)n + 1, sizeof(TableInfoExport));
    for (int i = 0; i < n; i++) {
        char **row = t.v + (i + 1) * t.cols;
        m->Tables[i].Name = xstrdup(row[0]);
        m->Tables[i].ColCount = row[2] ? atoi(row[2]) : 0;
        m->Tables[i].RowCount = d->engine == ENG_DUCK ? count_rows(d, row[0]) : (row[1] ? atoll(row[1]) : 0);
        if (m->Tables[i].RowCount < 0) m->Tables[i].RowCount = 0;
    }
    tab_free(&t);
    if (d->engine == ENG_DUCK) {
        struct stat st;
        q_exec(d, "CHECKPOINT", NULL, NULL, "get_database_metadata");
        if (stat(d->location, &st) == 0) m->FileSizeBytes = st.st_size;
    } else if (!q_exec(d, "SELECT IFNULL(SUM(DATA_LENGTH + INDEX_LENGTH), 0) FROM information_schema.TABLES "
                          "WHERE TABLE_SCHEMA = DATABASE()", &t, NULL, "get_database_metadata") && t.v && t.rows > 1) {
        m->FileSizeBytes = t.v[1] ? atoll(t.v[1]) : 0;
        tab_free(&t);
    }
    return m;
}

API DatabaseMetaDataExport *get_database_metadata(const char *ref) {
    LOCK; DatabaseMetaDataExport *m = meta_impl(ref); UNLOCK; return m;
}

API void free_database_metadata(DatabaseMetaDataExport *m) {
    if (!m) return;
    for (int i = 0; i < m->TableCount && m->Tables; i++) free(m->Tables[i].Name);
    free(m->Tables);
    free(m);
}
