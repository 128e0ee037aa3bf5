/*
 * Stand-in for the Microsoft Access ODBC driver that serves the WorkgroupShare
 * database on Windows. It is linked against Debian's SQLite ODBC driver
 * (libsqlite3odbc.so), so every ODBC call it does not define goes straight to
 * that driver, which keeps the data. Only what must differ is defined here: the
 * Access SQL that SQLite lacks is rewritten in SQLPrepare and SQLExecDirect, and
 * SQLite's duplicate column error is worded as Jet words it in SQLError, which
 * unixODBC reads for this driver.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sql.h>

/* Access SQL as SQLite's: select top N, Now() and alter column; the caller frees it */
static char *rewrite(SQLCHAR *text, SQLINTEGER length)
{
    size_t n = length == SQL_NTS ? strlen((char *)text) : (size_t)length;
    char *in = strndup((char *)text, n), *out = malloc(6 * n + 64), *o = out, *p = in;
    char table[128], column[128];
    int top = 0, skip = 0;

    if (sscanf(in, "alter table %127s alter column %127s", table, column) == 2)
    {
        /* SQLite keeps no declared length: only check that the column is there */
        sprintf(out, "select %s from %s where 0", column, table);
        free(in);
        return out;
    }
    if (sscanf(in, "select top %d %n", &top, &skip) == 1 && skip > 0)
    {
        o += sprintf(o, "select ");
        p += skip;
    }
    while (*p)
    {
        if (strncasecmp(p, "Now()", 5) == 0)
        {
            o += sprintf(o, "datetime('now','localtime')");
            p += 5;
        }
        else
        {
            *o++ = *p++;
        }
    }
    if (skip > 0)
    {
        o += sprintf(o, " limit %d", top);
    }
    *o = '\0';
    free(in);
    return out;
}

static SQLRETURN execute(const char *function, SQLHSTMT stmt, SQLCHAR *text, SQLINTEGER length)
{
    SQLRETURN (*sqlite)(SQLHSTMT, SQLCHAR *, SQLINTEGER) = dlsym(RTLD_NEXT, function);
    char *sql = rewrite(text, length);
    SQLRETURN rc = sqlite(stmt, (SQLCHAR *)sql, SQL_NTS);

    free(sql);
    return rc;
}

SQLRETURN SQL_API SQLPrepare(SQLHSTMT stmt, SQLCHAR *text, SQLINTEGER length)
{
    return execute("SQLPrepare", stmt, text, length);
}

SQLRETURN SQL_API SQLExecDirect(SQLHSTMT stmt, SQLCHAR *text, SQLINTEGER length)
{
    return execute("SQLExecDirect", stmt, text, length);
}

/* SQLite's "duplicate column name: C" worded as Jet's "Field 'C' already exists..." */
SQLRETURN SQL_API SQLError(SQLHENV env, SQLHDBC dbc, SQLHSTMT stmt, SQLCHAR *state,
    SQLINTEGER *native, SQLCHAR *message, SQLSMALLINT size, SQLSMALLINT *length)
{
    SQLRETURN (*sqlite)(SQLHENV, SQLHDBC, SQLHSTMT, SQLCHAR *, SQLINTEGER *, SQLCHAR *,
        SQLSMALLINT, SQLSMALLINT *) = dlsym(RTLD_NEXT, "SQLError");
    SQLRETURN rc = sqlite(env, dbc, stmt, state, native, message, size, length);
    static const char duplicate[] = "duplicate column name: ";
    char *p, column[128];

    if (message != NULL && (p = strstr((char *)message, duplicate)) != NULL &&
        sscanf(p + sizeof duplicate - 1, "%127s", column) == 1)
    {
        snprintf(p, size - (p - (char *)message), "Field '%s' already exists in table.", column);
        if (length != NULL)
        {
            *length = strlen((char *)message);
        }
    }
    return rc;
}
