#!/usr/bin/env python3
# Stand-in for a mail server, for tries and tests: an SMTP sink on 127.0.0.1 that keeps each
# message it receives as a file in a folder, and sends nothing on.
# Usage: python3 stubs/smtp-sink.py <port> <folder>
import os
import sys
import warnings

warnings.simplefilter("ignore", DeprecationWarning)
import asyncore
import smtpd

port, folder = int(sys.argv[1]), sys.argv[2]
os.makedirs(folder, exist_ok=True)


class Sink(smtpd.SMTPServer):
    def process_message(self, peer, mailfrom, rcpttos, data, **kwargs):
        name = os.path.join(folder, "%d-%s.eml" % (len(os.listdir(folder)) + 1, rcpttos[0]))
        with open(name, "wb") as message:
            message.write(data if isinstance(data, bytes) else data.encode())


Sink(("127.0.0.1", port), None)
asyncore.loop()
