#!/bin/sh
# Builds the stand-ins, PatchExec, the example patch (example/out/PatchExec.exe) and the tests.
set -e
cd "$(dirname "$0")"
root=$(pwd)

mkdir -p stubs/win32/lib
for name in user32 User32 kernel32; do
	gcc -shared -fPIC -o "stubs/win32/lib/lib$name.so" stubs/win32/win32.c
done
dotnet build -c Release -v q -nologo stubs/msiexec/msiexec.csproj
chmod +x stubs/msiexec/bin/msiexec.exe

# The example patch: payload from example/manifest.xml, then PatchExec built around it.
dotnet build -c Release -v q -nologo example/builder/Builder.csproj
rm -rf example/payload example/out/transforms
mono example/builder/bin/Release/net48/Builder.exe example/manifest.xml example/payload example/out/transforms
(cd example/out/transforms && gcab -c "$root/example/payload/mst.cab" *)
(cd example && gcab -c "$root/example/payload/file.cab" app.dll.txt)
cp example/manifest.xml example/payload/
dotnet build -c Release -v q -nologo src/PatchExec.csproj -p:PatchPayload="$root/example/payload" -o example/out

dotnet build -c Release -v q -nologo tests/PatchExec.Tests.csproj
