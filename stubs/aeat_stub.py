#!/usr/bin/env python3
"""Stand-in for the AEAT VERI*FACTU registration service (RegFactuSistemaFacturacion).

The real service needs a registered certificate and the internet; this one listens on
127.0.0.1 over plain HTTP for testing and local use:

    python3 stubs/aeat_stub.py PORT

Point UrlServicioAEAT in the VERI*FACTU configuration at http://127.0.0.1:PORT/.
Each RegistroAlta is checked: required fields, well-formed NIFs, the Huella recomputed with
SHA-256 from the record's own fields, and duplicates (same issuer, series-number and date) of
records already accepted in this run. The answer follows RespuestaRegFactuSistemaFacturacion:
CSV, EstadoEnvio Correcto/ParcialmenteCorrecto/Incorrecto and a RespuestaLinea per record.
"""
import hashlib
import random
import string
import sys
from datetime import datetime
from decimal import Decimal, InvalidOperation, ROUND_HALF_UP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from threading import Lock
from xml.etree import ElementTree as ET
from xml.sax.saxutils import escape

NS_R = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/RespuestaSuministro.xsd"
NS_SI = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd"

REQUIRED = [
    "IDFactura/IDEmisorFactura", "IDFactura/NumSerieFactura", "IDFactura/FechaExpedicionFactura",
    "NombreRazonEmisor", "TipoFactura", "DescripcionOperacion", "Desglose/DetalleDesglose",
    "CuotaTotal", "ImporteTotal", "Encadenamiento", "SistemaInformatico/NIF",
    "SistemaInformatico/NombreSistemaInformatico", "SistemaInformatico/IdSistemaInformatico",
    "SistemaInformatico/Version", "SistemaInformatico/NumeroInstalacion",
    "FechaHoraHusoGenRegistro", "TipoHuella", "Huella",
]
TIPOS_FACTURA = {"F1", "F2", "F3", "R1", "R2", "R3", "R4", "R5"}
LETRAS_DNI = "TRWAGMYFPDXBNJZSQVHLCKE"

accepted = set()
lock = Lock()


def nif_valido(nif):
    nif = (nif or "").strip().upper()
    if len(nif) != 9:
        return False
    if nif[0] in "XYZ" and nif[1:8].isdigit():  # NIE
        return nif[8] == LETRAS_DNI[int(str("XYZ".index(nif[0])) + nif[1:8]) % 23]
    if nif[0] in "KLM" and nif[1:8].isdigit():
        return nif[8] == LETRAS_DNI[int(nif[1:8]) % 23]
    if nif[:8].isdigit():  # DNI
        return nif[8] == LETRAS_DNI[int(nif[:8]) % 23]
    if nif[0] in "ABCDEFGHJNPQRSUVW" and nif[1:8].isdigit():  # CIF
        pares = sum(int(d) for d in nif[2:8:2])
        impares = sum(sum(divmod(int(d) * 2, 10)) for d in nif[1:8:2])
        control = (10 - (pares + impares) % 10) % 10
        digito, letra = str(control), "JABCDEFGHI"[control]
        if nif[0] in "ABEH":
            return nif[8] == digito
        if nif[0] in "NPQRSW":
            return nif[8] == letra
        return nif[8] in (digito, letra)
    return False


def txt(el, path):
    found = el.find("/".join("{*}" + p for p in path.split("/")))
    return None if found is None else (found.text or "").strip()


def importe(valor):
    return str(Decimal(valor).quantize(Decimal("0.01"), rounding=ROUND_HALF_UP))


def comprobar(alta, nif_obligado):
    """Returns (codigo, descripcion) of the first fault found, or None."""
    for path in REQUIRED:
        found = alta.find("/".join("{*}" + p for p in path.split("/")))
        if found is None or (len(found) == 0 and not (found.text or "").strip()):
            return "1100", f"Falta informar campo obligatorio: {path.split('/')[-1]}."
    emisor = txt(alta, "IDFactura/IDEmisorFactura").upper()
    for nombre, nif in (("IDEmisorFactura", emisor), ("ObligadoEmision/NIF", nif_obligado),
                        ("SistemaInformatico/NIF", txt(alta, "SistemaInformatico/NIF"))):
        if not nif_valido(nif):
            return "1104", f"El NIF del campo {nombre} no está identificado: {nif}."
    if emisor != (nif_obligado or "").upper():
        return "1105", "El NIF del emisor de la factura no coincide con el del obligado a emitirla."
    tipo = txt(alta, "TipoFactura")
    if tipo not in TIPOS_FACTURA:
        return "1100", f"Valor o tipo incorrecto del campo TipoFactura: {tipo}."
    fecha = txt(alta, "IDFactura/FechaExpedicionFactura")
    try:
        datetime.strptime(fecha, "%d-%m-%Y")
        cuota, total = importe(txt(alta, "CuotaTotal")), importe(txt(alta, "ImporteTotal"))
    except (ValueError, InvalidOperation):
        return "1100", "Valor o tipo incorrecto de la fecha de expedición o de los importes."
    if txt(alta, "Encadenamiento/PrimerRegistro") == "S":
        anterior = ""
    else:
        anterior = txt(alta, "Encadenamiento/RegistroAnterior/Huella")
        if not anterior:
            return "1100", "Falta informar campo obligatorio: RegistroAnterior/Huella."
    if txt(alta, "TipoHuella") != "01":
        return "1100", "Valor o tipo incorrecto del campo TipoHuella."
    cadena = (f"IDEmisorFactura={emisor}&NumSerieFactura={txt(alta, 'IDFactura/NumSerieFactura').upper()}"
              f"&FechaExpedicionFactura={fecha}&TipoFactura={tipo}&CuotaTotal={cuota}&ImporteTotal={total}"
              f"&Huella={anterior}&FechaHoraHusoGenRegistro={txt(alta, 'FechaHoraHusoGenRegistro')}")
    if hashlib.sha256(cadena.encode("utf-8")).hexdigest().upper() != txt(alta, "Huella").upper():
        return "2000", "El cálculo de la huella suministrada es incorrecta."
    return None


def linea(alta, estado, codigo=None, descripcion=None):
    id_factura = "".join(
        f"<tik:{c}>{escape(txt(alta, 'IDFactura/' + c) or '')}</tik:{c}>"
        for c in ("IDEmisorFactura", "NumSerieFactura", "FechaExpedicionFactura"))
    error = (f"<tikR:CodigoErrorRegistro>{codigo}</tikR:CodigoErrorRegistro>"
             f"<tikR:DescripcionErrorRegistro>{escape(descripcion)}</tikR:DescripcionErrorRegistro>") if codigo else ""
    return (f"<tikR:RespuestaLinea><tikR:IDFactura>{id_factura}</tikR:IDFactura>"
            f"<tikR:Operacion><tik:TipoOperacion>Alta</tik:TipoOperacion></tikR:Operacion>"
            f"<tikR:EstadoRegistro>{estado}</tikR:EstadoRegistro>{error}</tikR:RespuestaLinea>")


def responder(cuerpo):
    root = ET.fromstring(cuerpo)
    reg = root.find(".//{*}RegFactuSistemaFacturacion")
    if reg is None:
        raise ValueError("No se encuentra RegFactuSistemaFacturacion")
    nif_obligado = txt(reg, "Cabecera/ObligadoEmision/NIF")
    nombre_obligado = txt(reg, "Cabecera/ObligadoEmision/NombreRazon") or ""
    lineas, correctos = [], 0
    altas = reg.findall("{*}RegistroFactura/{*}RegistroAlta")
    for alta in altas:
        fallo = comprobar(alta, nif_obligado)
        clave = (txt(alta, "IDFactura/IDEmisorFactura") or "").upper(), \
                (txt(alta, "IDFactura/NumSerieFactura") or "").upper(), txt(alta, "IDFactura/FechaExpedicionFactura")
        with lock:
            if fallo is None and clave in accepted:
                fallo = ("3000", "Registro de facturación duplicado.")
            if fallo is None:
                accepted.add(clave)
        if fallo:
            lineas.append(linea(alta, "Incorrecto", *fallo))
        else:
            correctos += 1
            lineas.append(linea(alta, "Correcto"))
    estado = "Correcto" if altas and correctos == len(altas) else "ParcialmenteCorrecto" if correctos else "Incorrecto"
    csv = "A-" + "".join(random.choices(string.ascii_uppercase + string.digits, k=14)) if correctos else None
    ahora = datetime.now().astimezone().isoformat(timespec="seconds")
    return ('<?xml version="1.0" encoding="UTF-8"?>'
            '<env:Envelope xmlns:env="http://schemas.xmlsoap.org/soap/envelope/"><env:Header/><env:Body>'
            f'<tikR:RespuestaRegFactuSistemaFacturacion xmlns:tikR="{NS_R}" xmlns:tik="{NS_SI}">'
            + (f"<tikR:CSV>{csv}</tikR:CSV>" if csv else "")
            + f"<tikR:DatosPresentacion><tik:NIFPresentador>{escape(nif_obligado or '')}</tik:NIFPresentador>"
            f"<tik:TimestampPresentacion>{ahora}</tik:TimestampPresentacion></tikR:DatosPresentacion>"
            f"<tikR:Cabecera><tik:ObligadoEmision><tik:NombreRazon>{escape(nombre_obligado)}</tik:NombreRazon>"
            f"<tik:NIF>{escape(nif_obligado or '')}</tik:NIF></tik:ObligadoEmision></tikR:Cabecera>"
            f"<tikR:TiempoEsperaEnvio>60</tikR:TiempoEsperaEnvio><tikR:EstadoEnvio>{estado}</tikR:EstadoEnvio>"
            + "".join(lineas) + "</tikR:RespuestaRegFactuSistemaFacturacion></env:Body></env:Envelope>")


def fault(mensaje):
    return ('<?xml version="1.0" encoding="UTF-8"?>'
            '<env:Envelope xmlns:env="http://schemas.xmlsoap.org/soap/envelope/"><env:Body><env:Fault>'
            f"<faultcode>env:Client</faultcode><faultstring>{escape(mensaje)}</faultstring>"
            "</env:Fault></env:Body></env:Envelope>")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        cuerpo = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            codigo, texto = 200, responder(cuerpo)
        except (ET.ParseError, ValueError) as ex:
            codigo, texto = 500, fault(f"Codigo[4102].El XML no cumple el esquema: {ex}")
        datos = texto.encode("utf-8")
        self.send_response(codigo)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(datos)))
        self.end_headers()
        self.wfile.write(datos)

    def log_message(self, formato, *args):
        sys.stderr.write("aeat_stub: " + (formato % args) + "\n")


if __name__ == "__main__":
    puerto = int(sys.argv[1]) if len(sys.argv) > 1 else 8090
    servidor = ThreadingHTTPServer(("127.0.0.1", puerto), Handler)
    print(f"aeat_stub escuchando en http://127.0.0.1:{puerto}/", flush=True)
    servidor.serve_forever()
