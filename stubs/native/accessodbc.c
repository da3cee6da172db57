/* Stand-in for the "Microsoft Access Driver (*.mdb, *.accdb)" ODBC driver, which is Windows-only.
 * It defines only SQLDriverConnect: the Access connect string names the file with "Dbq=", so that key
 * is rewritten to "Database=" and the call handed on to Debian's SQLite ODBC driver (libsqliteodbc),
 * which this library links, so that every other ODBC call the driver manager looks up resolves there.
 * An MRV file here is therefore an SQLite database. */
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
typedef SQLRETURN (*driver_connect_fn)(SQLHDBC, SQLHWND, SQLCHAR *, SQLSMALLINT, SQLCHAR *, SQLSMALLINT, SQLSMALLINT *, SQLUSMALLINT);

SQLRETURN SQLDriverConnect(SQLHDBC hdbc, SQLHWND hwnd, SQLCHAR *connIn, SQLSMALLINT connInLen, SQLCHAR *connOut,
                           SQLSMALLINT connOutMax, SQLSMALLINT *connOutLen, SQLUSMALLINT completion)
{
    static driver_connect_fn sqliteConnect;
    if (!sqliteConnect) {
        void *driver = dlopen(SQLITE_ODBC_DRIVER, RTLD_NOW | RTLD_LOCAL);
        if (!driver)
            return -1;
        sqliteConnect = (driver_connect_fn)dlsym(driver, "SQLDriverConnect");
        if (!sqliteConnect)
            return -1;
    }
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
