#!/usr/bin/env python3
"""Stand-in for the BRIRENEX voucher API that CanjeadorDeVales redeems each read's voucher against.

Listens on 127.0.0.1 on the port given first (44365 when none) and takes the vouchers it has issued as
the rest of its arguments. POST {"vale": "..."} to /F000000/CanjearValeLectorTarjetas answers
{"data": true} the first time a known voucher is redeemed, {"data": false} otherwise; any other path is 404.

    python3 stubs/api_vales.py 44365 vale-1 vale-2
"""
import json
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

RUTA_DEL_CANJE = "/F000000/CanjearValeLectorTarjetas"

puerto = int(sys.argv[1]) if len(sys.argv) > 1 else 44365
pendientes = set(sys.argv[2:])
cerrojo = threading.Lock()


class Canje(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != RUTA_DEL_CANJE:
            self.send_error(404)
            return
        cuerpo = self.leer_cuerpo()
        try:
            vale = json.loads(cuerpo).get("vale")
        except (ValueError, AttributeError):
            vale = None
        with cerrojo:
            aceptado = isinstance(vale, str) and vale in pendientes
            if aceptado:
                pendientes.remove(vale)
        respuesta = json.dumps({"data": aceptado}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(respuesta)))
        self.end_headers()
        self.wfile.write(respuesta)

    def leer_cuerpo(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        # HttpClient sends JSON content in chunks: size in hex, CRLF, data, CRLF; a size of 0 ends it.
        cuerpo = b""
        while True:
            tamano = int(self.rfile.readline().split(b";")[0], 16)
            cuerpo += self.rfile.read(tamano)
            self.rfile.readline()
            if tamano == 0:
                return cuerpo

    def do_GET(self):
        self.send_error(404)


ThreadingHTTPServer(("127.0.0.1", puerto), Canje).serve_forever()
