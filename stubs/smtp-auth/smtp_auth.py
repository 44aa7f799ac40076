#!/usr/bin/python3
"""SMTP server with AUTH for the mail notifications (smtpAuth true), on Debian's aiosmtpd.

Takes AUTH PLAIN/LOGIN without TLS and accepts only the user and password given here; prints every mail
it receives, as `python3 -m aiosmtpd -n` does.

    /usr/bin/python3 smtp_auth.py --port 8025 --user notify --password mailpass
"""
import argparse
import time

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Debugging
from aiosmtpd.smtp import AuthResult


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8025)
    parser.add_argument("--user", required=True)
    parser.add_argument("--password", required=True)
    args = parser.parse_args()

    def authenticator(server, session, envelope, mechanism, auth_data):
        ok = auth_data.login.decode() == args.user and auth_data.password.decode() == args.password
        print(f"AUTH {mechanism} {auth_data.login.decode()}: {'accepted' if ok else 'refused'}", flush=True)
        return AuthResult(success=ok)

    controller = Controller(Debugging(), hostname="127.0.0.1", port=args.port,
                            authenticator=authenticator, auth_require_tls=False)
    controller.start()
    print(f"SMTP with AUTH on 127.0.0.1:{args.port}", flush=True)
    try:
        while True:
            time.sleep(3600)
    finally:
        controller.stop()


if __name__ == "__main__":
    main()
