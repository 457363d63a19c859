#!/usr/bin/env bash
# Certificado de teste descartável (CN=GARLEREX TESTE:11222333000181), autoassinado, com a chave
# privada, no repositório "My" do usuário atual do Mono. Não faz nada se ele já estiver lá.
set -e
SUBJECT="GARLEREX TESTE:11222333000181"
certmgr -list -c My 2>/dev/null | grep -q "$SUBJECT" && exit 0
dir=$(mktemp -d)
trap 'rm -rf "$dir"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$SUBJECT" -keyout "$dir/chave.pem" -out "$dir/cert.pem" 2>/dev/null
openssl x509 -in "$dir/cert.pem" -outform DER -out "$dir/cert.cer"
openssl pkcs12 -export -in "$dir/cert.pem" -inkey "$dir/chave.pem" -out "$dir/cert.pfx" -passout pass:teste \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c My "$dir/cert.cer" >/dev/null
certmgr -importKey -c -p teste My "$dir/cert.pfx" >/dev/null
