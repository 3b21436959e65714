# Stand-in for one EoC device (family 64 or 74), not a rebuild of one: FTP on port 21, SNMP on
# UDP 161 and HTTP on port 80, bound to one loopback address, answering from its root folder
# and what the update tool sends. Prints "ready", then one line per event, until it is killed.
import argparse, logging, os, socket, socketserver, subprocess, threading, time
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

FTP_PASSWORDS = {"74": "<FTP_PASSWORD_74>", "64": "<FTP_PASSWORD_64>"}
AUTHORIZATION = "Basic <BASIC_AUTH_CREDENTIALS>"
VERSION_OID = "1.3.6.1.4.1.17409.2.4.1.1.6.0"
RESET_OID = "1.3.6.1.4.1.17409.2.4.1.3.6.0"
last_tool_exit = None


def log(*words):
    print(*words, flush=True)


# --- SNMP: the BER rules for INTEGER, OCTET STRING, NULL, OID and SEQUENCE ---
def tlv(tag, content):
    n = len(content)
    if n < 0x80:
        return bytes([tag, n]) + content
    size = n.to_bytes((n.bit_length() + 7) // 8, "big")
    return bytes([tag, 0x80 | len(size)]) + size + content


def integer(value):
    return tlv(0x02, value.to_bytes(value.bit_length() // 8 + 1, "big", signed=True))


def elements(data):
    pos = 0
    while pos < len(data):
        tag, n, pos = data[pos], data[pos + 1], pos + 2
        if n & 0x80:
            size = n & 0x7F
            n, pos = int.from_bytes(data[pos:pos + size], "big"), pos + size
        yield tag, data[pos:pos + n]
        pos += n


def oid_text(content):
    arcs, arc = [], 0
    for b in content:
        arc = (arc << 7) | (b & 0x7F)
        if not b & 0x80:
            arcs += [min(arc // 40, 2), arc - min(arc // 40, 2) * 40] if not arcs else [arc]
            arc = 0
    return ".".join(map(str, arcs))


def snmp_answer(request, root):
    (_, message), = elements(request)
    (_, version), (_, community), (pdu_tag, pdu) = elements(message)
    if community != b"public" or pdu_tag not in (0xA0, 0xA3):
        return None
    (_, request_id), _, _, (_, bindings) = elements(pdu)
    answers, error, index = [], 0, 0
    for i, (_, binding) in enumerate(elements(bindings), 1):
        (_, oid), (value_tag, value) = elements(binding)
        name = oid_text(oid)
        log("snmp", "get" if pdu_tag == 0xA0 else "set", name)
        if pdu_tag == 0xA0 and name == VERSION_OID:
            with open(os.path.join(root, "etc", "version"), "rb") as f:
                value_tag, value = 0x04, f.read().rstrip(b"\r\n")
        elif pdu_tag == 0xA3 and name == RESET_OID:
            log("reboot snmp")
        elif not error:
            error, index = 2, i  # noSuchName
        answers.append(tlv(0x30, tlv(0x06, oid) + tlv(value_tag, value)))
    response = tlv(0x02, request_id) + integer(error) + integer(index) + tlv(0x30, b"".join(answers))
    return tlv(0x30, tlv(0x02, version) + tlv(0x04, community) + tlv(0xA2, response))


def serve_snmp(sock, root):
    while True:
        request, peer = sock.recvfrom(65535)
        try:
            answer = snmp_answer(request, root)
        except (ValueError, IndexError, OSError) as e:
            log("snmp error", e)
            continue
        if answer:
            sock.sendto(answer, peer)


# --- HTTP: the CGIs the update tool calls ---
class CgiHandler(socketserver.BaseRequestHandler):
    def handle(self):
        data = b""
        while b"\r\n\r\n" not in data:
            chunk = self.request.recv(4096)
            if not chunk:
                return
            data += chunk
        head, _, body = data.partition(b"\r\n\r\n")
        lines = head.decode("latin-1").split("\r\n")
        method, path = lines[0].split()[:2]
        headers = {k.strip().lower(): v.strip() for k, _, v in (l.partition(":") for l in lines[1:])}
        while len(body) < int(headers.get("content-length") or 0):
            chunk = self.request.recv(4096)
            if not chunk:
                break
            body += chunk
        log("http", method, path)
        status, text = self.answer(method, path, headers.get("authorization"))
        try:
            self.request.sendall(("HTTP/1.1 %s\r\nContent-Type: text/html\r\nConnection: close\r\n\r\n" % status).encode())
            time.sleep(0.2)
            self.request.sendall(text)
        except OSError:
            pass  # the restart request closes without reading the answer

    def answer(self, method, path, authorization):
        global last_tool_exit
        root = self.server.root
        if authorization != AUTHORIZATION:
            return "401 Unauthorized", b"<html><body>401 Unauthorized</body></html>"
        name = path.split("?")[0].rsplit("/", 1)[-1]
        if method == "GET" and name in ("snmpset.cgi", "web_eoc_restart_sys_set.cgi"):
            log("reboot", name)
            return "200 OK", b"ok"
        if method == "POST" and name == "web_eoc_update_tools.cgi":
            tool = os.path.join(root, "web", "cgi-bin", name)
            if not os.path.isfile(tool):
                return "404 Not Found", b"<html><body><h1>404 Not Found</h1></body></html>"
            run = subprocess.run(["sh", tool], cwd=root, stdout=subprocess.PIPE)
            last_tool_exit = run.returncode
            log("update tool exit", run.returncode)
            return "200 OK", run.stdout
        if method == "POST" and name == "web_eoc_update_local_ajax.cgi":
            return "200 OK", b"8008" if last_tool_exit == 0 else b"0000"
        return "404 Not Found", b"<html><body><h1>404 Not Found</h1></body></html>"


class LoggingFtpHandler(FTPHandler):
    def on_login(self, username):
        log("login", username)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--ip", required=True)
    parser.add_argument("--family", choices=sorted(FTP_PASSWORDS), required=True)
    parser.add_argument("--root", required=True)
    args = parser.parse_args()
    root = os.path.abspath(args.root)
    logging.basicConfig(level=logging.WARNING)

    authorizer = DummyAuthorizer()
    authorizer.add_user("bririnor", FTP_PASSWORDS[args.family], root, perm="elradfmwMT")
    authorizer.add_user("root", "<FTP_PASSWORD_ROOT>", root, perm="elradfmwMT")
    LoggingFtpHandler.authorizer = authorizer
    ftp = FTPServer((args.ip, 21), LoggingFtpHandler)

    snmp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    snmp.bind((args.ip, 161))
    threading.Thread(target=serve_snmp, args=(snmp, root), daemon=True).start()

    socketserver.ThreadingTCPServer.allow_reuse_address = True
    http = socketserver.ThreadingTCPServer((args.ip, 80), CgiHandler)
    http.daemon_threads = True
    http.root = root
    threading.Thread(target=http.serve_forever, daemon=True).start()

    log("ready")
    ftp.serve_forever()


if __name__ == "__main__":
    main()
