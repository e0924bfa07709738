# The SMTP server EmailUtil sends to, on this machine: Debian's aiosmtpd delivering into a maildir.
# Like the mail host it stands for, it takes mail only after STARTTLS and AUTH with one account.
# usage: smtp.py HOST PORT MAILDIR CERTFILE KEYFILE USER PASSWORD
import asyncio
import ssl
import sys

from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import SMTP, AuthResult

host, port, maildir, certfile, keyfile, user, password = sys.argv[1:8]
context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.load_cert_chain(certfile, keyfile)
# Mono's TLS client signs only with algorithms below OpenSSL's default security level.
context.set_ciphers('DEFAULT:@SECLEVEL=0')


def authenticate(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=(auth_data.login, auth_data.password) == (user.encode(), password.encode()),
                      handled=False)


loop = asyncio.new_event_loop()
asyncio.set_event_loop(loop)
handler = Mailbox(maildir)
loop.run_until_complete(loop.create_server(
    lambda: SMTP(handler, tls_context=context, require_starttls=True, auth_required=True,
                 authenticator=authenticate, loop=loop),
    host, int(port)))
loop.run_forever()
