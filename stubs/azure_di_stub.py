#!/usr/bin/env python3
# Stand-in de Azure AI Document Intelligence (modelo prebuilt-invoice) para COM-08.
# El servicio real no se puede tener aquí: este servidor escucha solo en loopback y habla el
# mismo protocolo de dos pasos que usa AzureDocumentIntelligenceService:
#   POST {endpoint}/documentintelligence/documentModels/prebuilt-invoice:analyze?api-version=...
#        (cabecera Ocp-Apim-Subscription-Key) -> 202 + cabecera Operation-Location
#   GET  Operation-Location -> {"status":"running"} la primera vez, luego
#        {"status":"succeeded","analyzeResult":{"documents":[{"fields":{...}}]}}
# No lee el documento: devuelve siempre la factura de azure_di_respuesta.json (junto a este
# fichero, o la que se pase con --respuesta). Sin clave, o con un fichero vacío, responde como Azure
# (401 / 400). En la empresa, AzureDiEndpoint = http://127.0.0.1:<puerto> y cualquier clave.
import argparse, json, os, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

AQUI = os.path.dirname(os.path.abspath(__file__))
operaciones = {}


def error(codigo, mensaje):
    return {"error": {"code": codigo, "message": mensaje}}


class Manejador(BaseHTTPRequestHandler):
    respuesta = {}

    def _json(self, estado, cuerpo, cabeceras=None):
        datos = json.dumps(cuerpo).encode("utf-8")
        self.send_response(estado)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(datos)))
        for k, v in (cabeceras or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(datos)

    def _sin_clave(self):
        if not self.headers.get("Ocp-Apim-Subscription-Key", "").strip():
            self._json(401, error("401", "Access denied due to invalid subscription key."))
            return True
        return False

    def do_POST(self):
        if self._sin_clave():
            return
        ruta = self.path.split("?")[0]
        if not ruta.endswith("/documentintelligence/documentModels/prebuilt-invoice:analyze"):
            self._json(404, error("NotFound", "Resource not found."))
            return
        largo = int(self.headers.get("Content-Length", "0") or 0)
        cuerpo = self.rfile.read(largo) if largo else b""
        if not cuerpo:
            self._json(400, error("InvalidRequest", "The file is empty."))
            return
        ident = str(uuid.uuid4())
        operaciones[ident] = 0
        host = self.headers.get("Host", "127.0.0.1")
        ubicacion = (f"http://{host}/documentintelligence/documentModels/prebuilt-invoice/"
                     f"analyzeResults/{ident}?api-version=2024-11-30")
        self.send_response(202)
        self.send_header("Operation-Location", ubicacion)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def do_GET(self):
        if self._sin_clave():
            return
        ident = self.path.split("?")[0].rstrip("/").split("/")[-1]
        if ident not in operaciones:
            self._json(404, error("NotFound", "Operation not found."))
            return
        operaciones[ident] += 1
        if operaciones[ident] == 1:
            self._json(200, {"status": "running"})
            return
        self._json(200, {"status": "succeeded", "analyzeResult": Manejador.respuesta})

    def log_message(self, *args):
        pass


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--puerto", type=int, default=5089)
    p.add_argument("--respuesta", default=os.path.join(AQUI, "azure_di_respuesta.json"))
    a = p.parse_args()
    with open(a.respuesta, encoding="utf-8") as f:
        Manejador.respuesta = json.load(f)
    ThreadingHTTPServer(("127.0.0.1", a.puerto), Manejador).serve_forever()


if __name__ == "__main__":
    main()
