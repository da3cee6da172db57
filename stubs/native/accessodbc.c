/* Stand-in for the "Microsoft Access Driver (*.mdb, *.accdb)" ODBC driver, which is Windows-only.
 * It defines only SQLDriverConnect: the Access connect string names the file with "Dbq=", so that key
 * is rewritten to "Database=" and the call handed on to Debian's SQLite ODBC driver (libsqliteodbc),
 * which this library links, so that every other ODBC call the driver manager looks up resolves there.
 * An MRV file here is therefore an SQLite database. SQLColAttribute is defined too: for a binary column
 * the SQLite driver reports the concise type SQL_CHAR, where Access reports the binary type that
 * SQLDescribeCol gives, and the callers read binary data only by that type. */
#include <ctype.h>
#include <dlfcn.h>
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
