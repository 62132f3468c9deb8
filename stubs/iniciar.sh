#!/usr/bin/env bash
# Starts the launcher as a new user would, from its build folder, against the stand-in update and
# status server (stubs/Servidor) serving stubs/jogo on 127.0.0.1. Under Xvfb when there is no
# display; it waits until every launcher copy has closed, then stops the server.
set -e
cd "$(dirname "$0")/.."
dotnet build FenreVo.sln
gcc -shared -fPIC -o stubs/kernel32.so stubs/kernel32.c
cp stubs/Hero/bin/Debug/net48/Hero.exe stubs/jogo/
porta=${FENREVO_PORTA:-8765}
mono stubs/Servidor/bin/Debug/net48/Servidor.exe "$porta" stubs/jogo usuario=USUARIO_PLACEHOLDER senha=SENHA_PLACEHOLDER \
    launcher=src/bin/Debug/net48/FenreVo.exe crash=/tmp/fenrevo_crashes versao=1 online=true jogadores=1234 &
trap "kill $!" EXIT
export FENREVO_URL=http://127.0.0.1:$porta/ FENREVO_STATUS_URL=http://127.0.0.1:$porta/status LD_PRELOAD=$PWD/stubs/kernel32.so
lancar='mono src/bin/Debug/net48/FenreVo.exe; while pgrep -f "^[^ ]*mono[^ ]* [^ ]*FenreVo[.]exe$" >/dev/null; do sleep 1; done'
if [ -n "$DISPLAY" ]; then bash -c "$lancar"; else xvfb-run -a bash -c "$lancar"; fi
