"""The real FTP servers that the tests run against: Debian's pyftpdlib, on loopback ports
that the system picks, printed one "name port" line each; it serves until it is killed.
usage: ftpserver.py ROOT USER PASSWORD CERT.pem UNTRUSTED.pem"""
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.ioloop import IOLoop
from pyftpdlib.servers import FTPServer

root, user, password, cert, untrusted = sys.argv[1:6]
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, root, perm='elradfmwMT')


class MLSDHandler(FTPHandler):
    # pyftpdlib serves MLSD, but its FEAT names only MLST
    def on_connect(self):
        self._extra_feats.append('MLSD')


class ImplicitTLSHandler(TLS_FTPHandler):
    # TLS from the first byte; the banner follows the handshake
    def handle(self):
        self.secure_connection(self.ssl_context)

    def handle_ssl_established(self):
        TLS_FTPHandler.handle(self)


ioloop = IOLoop()
for name, host, base, attributes in [
        ('list', '127.0.0.1', FTPHandler, {}),
        ('mlsd', '127.0.0.1', MLSDHandler, {}),
        ('ipv6', '::1', FTPHandler, {}),
        ('masquerade', '127.0.0.1', FTPHandler, {'masquerade_address': '127.0.0.2'}),
        ('explicit', '127.0.0.1', TLS_FTPHandler, {'certfile': cert}),
        ('implicit', '127.0.0.1', ImplicitTLSHandler, {'certfile': cert}),
        ('untrusted', '127.0.0.1', TLS_FTPHandler, {'certfile': untrusted})]:
    attributes.update(authorizer=authorizer, ssl_context=None)
    server = FTPServer((host, 0), type(name, (base,), attributes), ioloop=ioloop)
    print(name, server.address[1], flush=True)
ioloop.loop()
