#!/bin/sh
# snmpd "pass" hook standing in for a DataPower appliance's status tree (no appliance runs here):
# answers GET (-g OID) and GETNEXT (-n OID) under 1.3.6.1.4.1.14685.3.1 from the data file beside
# it (lines "OID TYPE VALUE", TYPE as snmpd's pass protocol names it: integer, gauge, string ...).
# snmpd.conf: pass .1.3.6.1.4.1.14685.3.1 /bin/sh /path/datapower-pass.sh
DATA="${DATAPOWER_SNMP_DATA:-$(dirname "$0")/datapower.snmp}"
[ "$1" = "-g" ] || [ "$1" = "-n" ] || exit 0
awk -v mode="$1" -v want="$2" '
function cmp(a, b,   x, y, n, m, i) {
    sub(/^\./, "", a); sub(/^\./, "", b)
    n = split(a, x, "."); m = split(b, y, ".")
    for (i = 1; i <= n && i <= m; i++) { if (x[i] + 0 < y[i] + 0) return -1; if (x[i] + 0 > y[i] + 0) return 1 }
    return n < m ? -1 : (n > m ? 1 : 0)
}
/^[ \t]*(#|$)/ { next }
{
    oid = $1; type = $2; value = $0; sub(/^[^ \t]+[ \t]+[^ \t]+[ \t]*/, "", value)
    if (mode == "-g" && cmp(oid, want) == 0) { found = 1; o = oid; t = type; v = value; exit }
    if (mode == "-n" && cmp(oid, want) > 0 && (!found || cmp(oid, o) < 0)) { found = 1; o = oid; t = type; v = value }
}
END { if (found) { if (o !~ /^\./) o = "." o; print o; print t; print v } }
' "$DATA"
