#!/usr/bin/env python3
"""Stand-in for a digital-tachograph card in the virtual reader of vsmartcard-vpcd.

A plain replacement for the card, not a card: it connects to vpcd on 127.0.0.1:35963 and serves the
files of the card description named on its command line, answering the commands as SesionTarjeta
sends them. Description:
{"ficheros": {"0002": "<hex>", ...}, "bloqueMaximo": 255 (optional),
 "aplicaciones": [{"aid": "FF544143484F", "longitudFirma": 128, "ficheros": {"0501": "<hex>", ...}}]}

    python3 stubs/tarjeta_virtual.py stubs/tarjetas/conductor.json
"""
import hashlib
import json
import socket
import struct
import sys
import time

# T=1 only: T0 80 (TD1 follows), TD1 01 (T=1), TCK.
ATR = bytes([0x3B, 0x80, 0x01, 0x81])


def sw(palabra, datos=b""):
    return datos + struct.pack(">H", palabra)


class Tarjeta:
    def __init__(self, descripcion):
        def ficheros(tabla):
            return {int(fid, 16): bytearray.fromhex(contenido) for fid, contenido in tabla.items()}

        self.mf = {"ficheros": ficheros(descripcion.get("ficheros", {})), "longitudFirma": 0}
        self.aplicaciones = {
            bytes.fromhex(app["aid"]): {"ficheros": ficheros(app.get("ficheros", {})),
                                        "longitudFirma": app.get("longitudFirma", 128)}
            for app in descripcion.get("aplicaciones", [])
        }
        self.bloque_maximo = descripcion.get("bloqueMaximo", 256)
        self.reiniciar()

    def reiniciar(self):
        self.df = self.mf
        self.ef = None
        self.resumen = None

    def atender(self, apdu):
        if len(apdu) < 4:
            return sw(0x6700)
        cla, ins, p1, p2 = apdu[:4]
        cuerpo = apdu[4:]
        datos, le = b"", None
        if len(cuerpo) == 1:
            le = cuerpo[0] or 256
        elif cuerpo:
            datos = cuerpo[1:1 + cuerpo[0]]
            if len(cuerpo) > 1 + cuerpo[0]:
                le = cuerpo[1 + cuerpo[0]] or 256

        if (cla, ins) == (0x00, 0xA4):
            return self.seleccionar(p1, datos)
        if (cla, ins) == (0x00, 0xB0):
            return self.leer((p1 << 8) | p2, le, envolver=False)
        if (cla, ins) == (0x00, 0xB1):
            if len(datos) != 4 or datos[:2] != b"\x54\x02":
                return sw(0x6A80)
            return self.leer((datos[2] << 8) | datos[3], le, envolver=True)
        if (cla, ins) == (0x00, 0xD6):
            if self.ef is None:
                return sw(0x6986)
            desviacion = (p1 << 8) | p2
            fichero = self.df["ficheros"][self.ef]
            if len(fichero) < desviacion + len(datos):
                fichero.extend(bytes(desviacion + len(datos) - len(fichero)))
            fichero[desviacion:desviacion + len(datos)] = datos
            return sw(0x9000)
        if (cla, ins, p1, p2) == (0x80, 0x2A, 0x90, 0x00):
            if self.ef is None:
                return sw(0x6986)
            self.resumen = hashlib.sha256(self.df["ficheros"][self.ef]).digest()
            return sw(0x9000)
        if (cla, ins, p1, p2) == (0x00, 0x2A, 0x9E, 0x9A):
            if self.resumen is None:
                return sw(0x6985)
            longitud = self.df["longitudFirma"]
            if le != longitud:
                return sw(0x6700)
            firma = b""
            while len(firma) < longitud:
                firma += hashlib.sha256(self.resumen + bytes([len(firma) & 0xFF])).digest()
            return sw(0x9000, firma[:longitud])
        return sw(0x6D00)

    def seleccionar(self, p1, datos):
        if p1 == 0x00 and datos in (b"", b"\x3F\x00"):
            self.reiniciar()
            return sw(0x9000)
        if p1 == 0x04:
            if datos not in self.aplicaciones:
                return sw(0x6A82)
            self.df, self.ef, self.resumen = self.aplicaciones[datos], None, None
            return sw(0x9000)
        if p1 == 0x02 and len(datos) == 2:
            fid = (datos[0] << 8) | datos[1]
            if fid not in self.df["ficheros"]:
                return sw(0x6A82)
            self.ef = fid
            return sw(0x9000)
        return sw(0x6A82)

    def leer(self, desviacion, le, envolver):
        if self.ef is None:
            return sw(0x6986)
        if le is None or le > self.bloque_maximo:
            return sw(0x6700)
        fichero = self.df["ficheros"][self.ef]
        if desviacion >= len(fichero):
            return sw(0x6B00)
        parte = bytes(fichero[desviacion:desviacion + le])
        if envolver:
            # Le counts the whole response field, so the '53' tag and length take room from the data.
            parte = parte[:max(0, le - (2 if le - 2 < 0x80 else 3))]
            n = len(parte)
            longitud = bytes([n]) if n < 0x80 else bytes([0x81, n]) if n < 0x100 else bytes([0x82, n >> 8, n & 0xFF])
            parte = b"\x53" + longitud + parte
        return sw(0x9000, parte)


def main():
    with open(sys.argv[1], encoding="utf-8") as fichero:
        tarjeta = Tarjeta(json.load(fichero))
    for _ in range(100):
        try:
            conexion = socket.create_connection(("127.0.0.1", 35963))
            break
        except OSError:
            time.sleep(0.1)
    else:
        sys.exit("vpcd no escucha en 127.0.0.1:35963")

    def recibir(n):
        datos = b""
        while len(datos) < n:
            # vpcd writes the length and the APDU apart: acknowledging at once spares Nagle's wait.
            conexion.setsockopt(socket.IPPROTO_TCP, socket.TCP_QUICKACK, 1)
            parte = conexion.recv(n - len(datos))
            if not parte:
                sys.exit(0)
            datos += parte
        return datos

    def enviar(datos):
        conexion.sendall(struct.pack(">H", len(datos)) + datos)

    while True:
        mensaje = recibir(struct.unpack(">H", recibir(2))[0])
        if len(mensaje) == 1:
            if mensaje[0] == 4:
                enviar(ATR)
            elif mensaje[0] in (0, 1, 2):
                tarjeta.reiniciar()
        else:
            enviar(tarjeta.atender(mensaje))


if __name__ == "__main__":
    main()
