#!/usr/bin/env bash
# Stand-in for the host product's installation: in FOLDER it writes the registry values that its
# installer leaves (MONO_REGISTRY_PATH points there), makes its install folder and its database
# (the table of host.sql, on the SQL Server stand-in at 127.0.0.1:$HC_SQL_PORT), then runs
# COMMAND with that environment and stops the SQL Server stand-in when it ends.
# Usage: host.sh FOLDER COMMAND...
set -eu
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1" && root=$(cd "$1" && pwd) && shift
port=${HC_SQL_PORT:-14330}
password="host stand-in password, 31 byte"
export MONO_REGISTRY_PATH="$root/registry"
key="$MONO_REGISTRY_PATH/LocalMachine/software/advanced communications/hostingcontroller/general"
mkdir -p "$key" "$root/install"
cat > "$key/values.xml" <<XML
<values>
<value name="InstallPath" type="string">$root/install</value>
<value name="DatabaseServer" type="string">127.0.0.1,$port</value>
<value name="DatabaseName" type="string">HC</value>
<value name="DBUserID" type="string">hcuser</value>
<value name="DBUserPassword" type="string">$(printf %s "$password" | base64 -w0)</value>
</values>
XML
rm -f "$root/hc.sqlite"
python3 -c "import sqlite3, sys; sqlite3.connect(sys.argv[1]).execute(open(sys.argv[2]).read())" "$root/hc.sqlite" "$here/host.sql"
python3 "$here/sqlserver.py" "$port" "$root/hc.sqlite" hcuser "$password" &
trap "kill $!" EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.1; done
"$@"
