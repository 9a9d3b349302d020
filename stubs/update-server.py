#!/usr/bin/env python3
# Stand-in for the HTTPS update server and its release publisher; not the real service.
# publish SRC OUT SEQUENCE VERSION EXPIRES: signs OUT/manifest.json with stubs/signing-key.pem and stores each file of SRC as OUT/blobs/<sha256>.
# serve DIR PORT CERTS: makes a TLS certificate for updates.example and localhost in CERTS, has Mono trust it and serves DIR over HTTPS on 127.0.0.1:PORT.
import functools, hashlib, http.server, json, os, shutil, ssl, subprocess, sys
def publish(src, out, sequence, version, expires):
    os.makedirs(os.path.join(out, 'blobs'), exist_ok=True); files = []
    for folder, _, names in sorted(os.walk(src)):
        for name in sorted(names):
            path = os.path.join(folder, name); data = open(path, 'rb').read(); sha = hashlib.sha256(data).hexdigest()
            shutil.copyfile(path, os.path.join(out, 'blobs', sha))
            files.append({'path': os.path.relpath(path, src).replace(os.sep, '/'), 'size': len(data), 'sha256': sha})
    manifest = json.dumps({'schema': 1, 'product': 'cylarel-windows', 'sequence': int(sequence), 'version': version, 'expires': expires, 'executable': 'CYLAREL OT SERVER.exe', 'files': files}).encode()
    open(os.path.join(out, 'manifest.json'), 'wb').write(manifest)
    key = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'signing-key.pem')
    subprocess.run(['openssl', 'dgst', '-sha256', '-sign', key, '-out', os.path.join(out, 'manifest.json.sig')], input=manifest, check=True)
def serve(folder, port, certs):
    # A new subject each time: cert-sync names trusted files by subject hash and drops certificates it was not given.
    cert, key = os.path.join(certs, 'tls-cert.pem'), os.path.join(certs, 'tls-key.pem')
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '30', '-subj', '/CN=updates.example ' + os.urandom(4).hex(), '-addext', 'subjectAltName=DNS:updates.example,DNS:localhost', '-keyout', key, '-out', cert], check=True, capture_output=True)
    subprocess.run(['cert-sync', '--user', cert], check=True, capture_output=True)
    server = http.server.ThreadingHTTPServer(('127.0.0.1', int(port)), functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER); context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True); server.serve_forever()
{'publish': publish, 'serve': serve}[sys.argv[1]](*sys.argv[2:])
