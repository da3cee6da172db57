/* Stand-in for the "Microsoft Access Driver (*.mdb, *.accdb)" ODBC driver, which is Windows-only.
 * It defines only SQLDriverConnect: the Access connect string names the file with "Dbq=", so that key
 * is rewritten to "Database=" and the call handed on to Debian's SQLite ODBC driver (libsqliteodbc),
 * which this library links, so that every other ODBC call the driver manager looks up resolves there.
 * An MRV file here is therefore an SQLite database. SQLColAttribute is defined too: for a binary column
 * the SQLite driver reports the concise type SQL_CHAR, where Access reports the binary type that
 * SQLDescribeCol gives, and the callers read binary data only by that type. The Access driver takes a bound
 * parameter's length at each execution, where the SQLite driver keeps the one it read at the statement's first:
 * so each execution hands the SQLite driver the parameters bound again, as they are bound then. */
#include <ctype.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

typedef short SQLRETURN;
typedef short SQLSMALLINT;
typedef unsigned short SQLUSMALLINT;
typedef unsigned char SQLCHAR;
typedef void *SQLHDBC;
typedef void *SQLHWND;
typedef void *SQLHSTMT;
typedef long SQLLEN;
typedef unsigned long SQLULEN;
typedef SQLRETURN (*driver_connect_fn)(SQLHDBC, SQLHWND, SQLCHAR *, SQLSMALLINT, SQLCHAR *, SQLSMALLINT, SQLSMALLINT *, SQLUSMALLINT);

/* The SQLite driver's own function of this name (not the driver manager's, which the process also holds). */
static void *SqliteFunction(const char *name)
{
    static void *driver;
    if (!driver)
        driver = dlopen(SQLITE_ODBC_DRIVER, RTLD_NOW | RTLD_LOCAL);
    return driver ? dlsym(driver, name) : NULL;
}

SQLRETURN SQLDriverConnect(SQLHDBC hdbc, SQLHWND hwnd, SQLCHAR *connIn, SQLSMALLINT connInLen, SQLCHAR *connOut,
                           SQLSMALLINT connOutMax, SQLSMALLINT *connOutLen, SQLUSMALLINT completion)
{
    driver_connect_fn sqliteConnect = (driver_connect_fn)SqliteFunction("SQLDriverConnect");
    if (!sqliteConnect)
        return -1;
    size_t len = connInLen < 0 ? strlen((const char *)connIn) : (size_t)connInLen;
    char *conn = malloc(len * 3 + 1);
    size_t o = 0;
    for (size_t i = 0; i < len; i++) {
        int atKey = i == 0 || connIn[i - 1] == ';';
        if (atKey && i + 4 <= len && strncasecmp((const char *)connIn + i, "Dbq=", 4) == 0) {
            memcpy(conn + o, "Database=", 9);
            o += 9;
            i += 3;
        } else {
            conn[o++] = (char)connIn[i];
        }
    }
    conn[o] = 0;
    SQLRETURN ret = sqliteConnect(hdbc, hwnd, (SQLCHAR *)conn, (SQLSMALLINT)o, connOut, connOutMax, connOutLen, completion);
    free(conn);
    return ret;
}

#define SQL_DESC_CONCISE_TYPE 2     /* also SQL_COLUMN_TYPE, of the ODBC 2 call */
typedef SQLRETURN (*col_attribute_fn)(SQLHSTMT, SQLUSMALLINT, SQLUSMALLINT, void *, SQLSMALLINT, SQLSMALLINT *, SQLLEN *);
typedef SQLRETURN (*describe_col_fn)(SQLHSTMT, SQLUSMALLINT, SQLCHAR *, SQLSMALLINT, SQLSMALLINT *, SQLSMALLINT *, SQLULEN *, SQLSMALLINT *, SQLSMALLINT *);

static SQLRETURN ColumnAttribute(const char *name, SQLHSTMT stmt, SQLUSMALLINT column, SQLUSMALLINT field, void *charAttr,
                                 SQLSMALLINT bufLen, SQLSMALLINT *strLen, SQLLEN *numAttr)
{
    col_attribute_fn sqliteColAttribute = (col_attribute_fn)SqliteFunction(name);
    describe_col_fn sqliteDescribeCol = (describe_col_fn)SqliteFunction("SQLDescribeCol");
    SQLRETURN ret = sqliteColAttribute(stmt, column, field, charAttr, bufLen, strLen, numAttr);
    SQLCHAR colName[256];
    SQLSMALLINT nameLen, type, digits, nullable;
    SQLULEN size;
    if (ret == 0 && field == SQL_DESC_CONCISE_TYPE && numAttr &&
        sqliteDescribeCol(stmt, column, colName, sizeof colName, &nameLen, &type, &size, &digits, &nullable) == 0 && type < 0)
        *numAttr = type;
    return ret;
}

SQLRETURN SQLColAttribute(SQLHSTMT stmt, SQLUSMALLINT column, SQLUSMALLINT field, void *charAttr, SQLSMALLINT bufLen,
                          SQLSMALLINT *strLen, SQLLEN *numAttr)
{
    return ColumnAttribute("SQLColAttribute", stmt, column, field, charAttr, bufLen, strLen, numAttr);
}

SQLRETURN SQLColAttributes(SQLHSTMT stmt, SQLUSMALLINT column, SQLUSMALLINT field, void *charAttr, SQLSMALLINT bufLen,
                           SQLSMALLINT *strLen, SQLLEN *numAttr)
{
    return ColumnAttribute("SQLColAttributes", stmt, column, field, charAttr, bufLen, strLen, numAttr);
}


/* The parameters bound to each statement, bound again before each execution. */
typedef SQLRETURN (*bind_parameter_fn)(SQLHSTMT, SQLUSMALLINT, SQLSMALLINT, SQLSMALLINT, SQLSMALLINT, SQLULEN, SQLSMALLINT, void *, SQLLEN, SQLLEN *);
typedef struct Binding {
    SQLHSTMT stmt;
    SQLUSMALLINT number;
    SQLSMALLINT io, cType, sqlType, digits;
    SQLULEN size;
    void *value;
    SQLLEN max;
    SQLLEN *ind;
    struct Binding *next;
} Binding;
static Binding *bindings;
static pthread_mutex_t bindingsLock = PTHREAD_MUTEX_INITIALIZER;

/* Forgets the statement's binding of parameter 'number', or all of its bindings where 'number' is 0. */
static void Forget(SQLHSTMT stmt, SQLUSMALLINT number)
{
    pthread_mutex_lock(&bindingsLock);
    for (Binding **b = &bindings; *b;) {
        if ((*b)->stmt == stmt && (number == 0 || (*b)->number == number)) {
            Binding *gone = *b;
            *b = gone->next;
            free(gone);
        } else {
            b = &(*b)->next;
        }
    }
    pthread_mutex_unlock(&bindingsLock);
}

SQLRETURN SQLBindParameter(SQLHSTMT stmt, SQLUSMALLINT number, SQLSMALLINT io, SQLSMALLINT cType, SQLSMALLINT sqlType, SQLULEN size,
                           SQLSMALLINT digits, void *value, SQLLEN max, SQLLEN *ind)
{
    Binding *b = malloc(sizeof *b);
    *b = (Binding){ stmt, number, io, cType, sqlType, digits, size, value, max, ind, NULL };
    Forget(stmt, number);
    pthread_mutex_lock(&bindingsLock);
    b->next = bindings;
    bindings = b;
    pthread_mutex_unlock(&bindingsLock);
    return ((bind_parameter_fn)SqliteFunction("SQLBindParameter"))(stmt, number, io, cType, sqlType, size, digits, value, max, ind);
}

static void BindAgain(SQLHSTMT stmt)
{
    bind_parameter_fn bind = (bind_parameter_fn)SqliteFunction("SQLBindParameter");
    pthread_mutex_lock(&bindingsLock);
    for (Binding *b = bindings; b; b = b->next)
        if (b->stmt == stmt)
            bind(stmt, b->number, b->io, b->cType, b->sqlType, b->size, b->digits, b->value, b->max, b->ind);
    pthread_mutex_unlock(&bindingsLock);
}

SQLRETURN SQLExecute(SQLHSTMT stmt)
{
    BindAgain(stmt);
    return ((SQLRETURN (*)(SQLHSTMT))SqliteFunction("SQLExecute"))(stmt);
}

SQLRETURN SQLExecDirect(SQLHSTMT stmt, SQLCHAR *text, int length)
{
    BindAgain(stmt);
    return ((SQLRETURN (*)(SQLHSTMT, SQLCHAR *, int))SqliteFunction("SQLExecDirect"))(stmt, text, length);
}

#define SQL_DROP 1
#define SQL_RESET_PARAMS 3
#define SQL_HANDLE_STMT 3

SQLRETURN SQLFreeStmt(SQLHSTMT stmt, SQLUSMALLINT option)
{
    if (option == SQL_DROP || option == SQL_RESET_PARAMS)
        Forget(stmt, 0);
    return ((SQLRETURN (*)(SQLHSTMT, SQLUSMALLINT))SqliteFunction("SQLFreeStmt"))(stmt, option);
}

SQLRETURN SQLFreeHandle(SQLSMALLINT type, void *handle)
{
    if (type == SQL_HANDLE_STMT)
        Forget(handle, 0);
    return ((SQLRETURN (*)(SQLSMALLINT, void *))SqliteFunction("SQLFreeHandle"))(type, handle);
}
