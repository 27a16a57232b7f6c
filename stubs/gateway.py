#!/usr/bin/env python3
"""Stand-in for the SMS gateway (its SOAP SendSMS) and the biometric notification API, which can't be had here.
Appends each message and notification it is sent, one JSON line each, to an outbox file.
Usage: gateway.py PORT OUTBOX"""
import json
import sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

RESPONSE = ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/">'
            '<soap:Body><SendSMSResponse xmlns="http://tempuri.org/"><SendSMSResult>{}</SendSMSResult></SendSMSResponse>'
            '</soap:Body></soap:Envelope>')


def local(element):
    return element.tag.rsplit('}', 1)[-1]


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_POST(self):
        body = self.rfile.read(int(self.headers['Content-Length']))
        if self.path == '/api/alert/sendnotification':
            entries = [{'kind': 'notification', 'SourceId': n['SourceId'], 'SourceTypeId': n['SourceTypeId'],
                        'NotificationText': n['NotificationText']} for n in json.loads(body)]
            answer, content_type = json.dumps({'sent': len(entries)}), 'application/json'
        else:
            rows = [{local(child): child.text for child in element} for element in ET.fromstring(body).iter()]
            entries = [{'kind': 'sms', 'MobileNo': row['MobileNo'], 'MsgText': row['MsgText']}
                       for row in rows if 'MobileNo' in row]
            answer, content_type = RESPONSE.format(len(entries)), 'text/xml; charset=utf-8'
        with open(sys.argv[2], 'a', encoding='utf-8') as outbox:
            outbox.writelines(json.dumps(entry) + '\n' for entry in entries)
        data = answer.encode()
        self.send_response(200)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
