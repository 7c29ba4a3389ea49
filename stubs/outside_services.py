#!/usr/bin/env python3
"""Stand-in for the outside services the logbook daemon syncs with, on 127.0.0.1 (not the real services).

The daemon sends every outside request here when SENTINEL_SERVICES_URL=http://127.0.0.1:PORT is set: a request to
https://host/path?query arrives as /host/path?query. Accounts (logins, passwords, keys) are read from
stubs/services/accounts.json; what each account sends is kept per service and account under --store.
A QSO is confirmed when another account of the same service sent the matching QSO (each names the other's call,
same band and mode, within 30 minutes).

- LoTW: /lotw.arrl.org/lotwuser/lotwreport.adi (the login's QSOs or QSLs as ADIF) and /lotw.arrl.org/lotw/upload
  (a gzipped signed .tq8 in `upfile`: its certificate must be issued by this stand-in's CA, each contact's
  signature is checked with openssl). --issue-cert CALL FILE.p12 issues a callsign certificate.
- Club Log: getadif.php, getmatches.php, putlogs.php, realtime.php, delete.php; cty.php zips a country file built
  from stubs/services/cty.csv.
- QRZ: the Logbook API (/logbook.qrz.com/api: STATUS, FETCH, INSERT) and the XML callbook
  (/xmldata.qrz.com/xml/current/: login gives a Key, a lookup answers from stubs/services/callbook.json).
- eQSL: DownloadInBox.cfm (the QSOs others sent naming this user) and ImportADIF.cfm.
- HRDLog: GetADIF.aspx and NewEntry.aspx. HamQTH: xml.php (login and lookup) and prg_log_upload.php.
- Mail: an SMTP receiver (--smtp-port, 25 by default: the daemon's mailer uses TLS on any other port) that writes
  each message as a file into <store>/mail/.

Usage: python3 stubs/outside_services.py [--http-port 8098] [--smtp-port 25] [--store DIR]
       python3 stubs/outside_services.py --issue-cert CALL FILE.p12 [--store DIR]
"""
import argparse
import base64
import datetime
import email.parser
import email.policy
import gzip
import html
import http.server
import io
import json
import os
import re
import secrets
import socketserver
import subprocess
import tempfile
import threading
import zipfile
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = os.path.join(HERE, "services")
STORE = os.path.join(DATA, "store")
LOCK = threading.RLock()
SESSIONS = {"qrz": {}, "hamqth": {}}
STATION_FIELDS = ["AU_STATE", "CA_PROVINCE", "CA_US_PARK", "CN_PROVINCE", "CQZ", "DX_US_PARK", "FI_KUNTA", "GRIDSQUARE",
                  "IOTA", "ITUZ", "JA_CITY_GUN_KU", "JA_PREFECTURE", "RU_OBLAST", "US_COUNTY", "US_PARK", "US_STATE"]
CONTACT_FIELDS = ["BAND", "BAND_RX", "CALL", "FREQ", "FREQ_RX", "MODE", "PROP_MODE", "QSO_DATE", "QSO_TIME", "SAT_NAME"]
FIELD = re.compile(rb"<([A-Za-z0-9_.]+)(?::(\d+))?(?::[^>]*)?>")


def now():
    return datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%d %H:%M:%S")


def accounts(service):
    with open(os.path.join(DATA, "accounts.json"), encoding="utf-8") as f:
        return json.load(f).get(service, [])


def account(service, **given):
    """The account whose fields equal the given ones (logins and callsigns compared without case)."""
    for a in accounts(service):
        if all(v is not None and (str(a.get(k, "")) == v if k in ("password", "key", "code")
                                  else str(a.get(k, "")).lower() == v.lower()) for k, v in given.items()):
            return a
    return None


# ── stores ────────────────────────────────────────────────────────────────

def store_path(service, call):
    return os.path.join(STORE, service, re.sub(r"[^A-Z0-9]", "_", call.upper()) + ".json")


def load(service, call):
    path = store_path(service, call)
    if not os.path.exists(path):
        return []
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def save(service, call, records):
    path = store_path(service, call)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(records, f, indent=1)
    os.replace(path + ".tmp", path)


def stations(service):
    folder = os.path.join(STORE, service)
    return [n[:-5] for n in os.listdir(folder) if n.endswith(".json")] if os.path.isdir(folder) else []


# ── ADIF ──────────────────────────────────────────────────────────────────

def parse_adif(data):
    """Records of an ADIF (or GABBI) text as dicts of upper-case field names; lengths count bytes."""
    if isinstance(data, str):
        data = data.encode("utf-8")
    records, record, pos = [], {}, 0
    eoh = re.search(rb"<eoh>", data, re.I)
    if eoh:
        pos = eoh.end()
    while True:
        m = FIELD.search(data, pos)
        if not m:
            break
        name = m.group(1).decode().upper()
        if name == "EOR":
            records.append(record)
            record, pos = {}, m.end()
            continue
        length = int(m.group(2) or 0)
        record[name] = data[m.end():m.end() + length].decode("utf-8", "replace")
        pos = m.end() + length
    return records


def adif_field(name, value):
    value = str(value)
    return "<%s:%d>%s " % (name, len(value.encode("utf-8")), value)


def adif(records, header=None, fields=None):
    out = ["Stand-in ADIF export\n"]
    for k, v in (header or {}).items():
        out.append(adif_field(k, v) + "\n")
    out.append("<EOH>\n")
    for r in records:
        out.append("".join(adif_field(k, v) for k, v in r.items() if v != "" and not k.startswith("_")
                           and (fields is None or k in fields)) + "<EOR>\n")
    return "".join(out)


def when(r):
    date = re.sub(r"\D", "", r.get("QSO_DATE", ""))
    time = re.sub(r"\D", "", r.get("TIME_ON", r.get("QSO_TIME", ""))).ljust(6, "0")[:6]
    try:
        return datetime.datetime.strptime(date + time, "%Y%m%d%H%M%S")
    except ValueError:
        return None


def same_qso(a, b):
    return (a.get("CALL", "").upper() == b.get("CALL", "").upper() and a.get("BAND", "").upper() == b.get("BAND", "").upper()
            and a.get("MODE", "").upper() == b.get("MODE", "").upper() and when(a) == when(b))


def add(service, call, incoming):
    """Stores the records that are not there yet; returns (added, duplicates)."""
    with LOCK:
        records = load(service, call)
        added = dup = 0
        for r in incoming:
            if not r.get("CALL") or when(r) is None:
                continue
            if any(same_qso(r, o) for o in records):
                dup += 1
                continue
            r = {k: v for k, v in r.items() if not k.startswith("APP_") and "QSL" not in k and "STATUS" not in k}
            r.update({"STATION_CALLSIGN": call.upper(), "_rx": now(), "_id": secrets.token_hex(4)})
            records.append(r)
            added += 1
        save(service, call, records)
        return added, dup


def match(service, call, r):
    """The other station's record that confirms r of `call`, or None."""
    other = r.get("CALL", "").upper()
    mine = when(r)
    for o in load(service, other) if other != call.upper() else []:
        theirs = when(o)
        if (o.get("CALL", "").upper() == call.upper() and o.get("BAND", "").upper() == r.get("BAND", "").upper()
                and o.get("MODE", "").upper() == r.get("MODE", "").upper() and theirs and mine
                and abs((theirs - mine).total_seconds()) <= 1800):
            return o
    return None


def confirmed_at(r, o):
    return max(r["_rx"], o["_rx"])


# ── LoTW ──────────────────────────────────────────────────────────────────

def ca_files():
    ca_key, ca_pem = os.path.join(STORE, "lotw-ca.key"), os.path.join(STORE, "lotw-ca.pem")
    if not os.path.exists(ca_pem):
        os.makedirs(STORE, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", ca_key, "-out", ca_pem,
                        "-subj", "/CN=Stand-in LoTW CA", "-days", "3650"], check=True, capture_output=True)
    return ca_key, ca_pem


def issue_cert(call, out):
    """A callsign certificate (CN and the callsign extension) signed by the stand-in CA, as a .p12 without password."""
    ca_key, ca_pem = ca_files()
    with tempfile.TemporaryDirectory() as t:
        key, csr, pem, ext = (os.path.join(t, n) for n in ("u.key", "u.csr", "u.pem", "ext"))
        with open(ext, "w") as f:
            f.write("1.3.6.1.4.1.12348.1.1=ASN1:UTF8String:%s\n" % call.upper())
        subprocess.run(["openssl", "req", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", csr,
                        "-subj", "/CN=" + call.upper()], check=True, capture_output=True)
        subprocess.run(["openssl", "x509", "-req", "-in", csr, "-CA", ca_pem, "-CAkey", ca_key, "-set_serial",
                        str(int.from_bytes(secrets.token_bytes(8), "big")), "-days", "365", "-out", pem,
                        "-extfile", ext], check=True, capture_output=True)
        subprocess.run(["openssl", "pkcs12", "-export", "-inkey", key, "-in", pem, "-out", out, "-passout", "pass:"],
                       check=True, capture_output=True)


def upl(accepted, message):
    verdict = "accepted" if accepted else "rejected"
    return "<html><body>\n<!-- .UPL. %s -->\n<!-- .UPL. message %s -->\n<p>%s</p>\n</body></html>\n" % (
        verdict, message, html.escape(message))


def lotw_upload(tq8):
    try:
        records = parse_adif(gzip.decompress(tq8))
    except (OSError, EOFError):
        return upl(False, "Invalid file: not a signed log (.tq8)")
    cert = next((r for r in records if r.get("REC_TYPE") == "tCERT"), None)
    station = next((r for r in records if r.get("REC_TYPE") == "tSTATION"), None)
    contacts = [r for r in records if r.get("REC_TYPE") == "tCONTACT"]
    if not cert or not station or not contacts:
        return upl(False, "Invalid file: no certificate, station or contact records")
    _, ca_pem = ca_files()
    with tempfile.TemporaryDirectory() as t:
        pem, pub, sig, data = (os.path.join(t, n) for n in ("c.pem", "pub.pem", "sig", "data"))
        body = re.sub(r"\s", "", cert.get("CERTIFICATE", ""))
        with open(pem, "w") as f:
            f.write("-----BEGIN CERTIFICATE-----\n%s\n-----END CERTIFICATE-----\n"
                    % "\n".join(body[i:i + 64] for i in range(0, len(body), 64)))
        if subprocess.run(["openssl", "verify", "-CAfile", ca_pem, pem], capture_output=True).returncode != 0:
            return upl(False, "Certificate is not known to this Logbook (not issued by its certificate authority)")
        subject = subprocess.run(["openssl", "x509", "-in", pem, "-noout", "-subject", "-nameopt", "RFC2253"],
                                 capture_output=True, text=True).stdout
        call = (re.search(r"CN=([^,\s]+)", subject) or [None, ""])[1].upper()
        if call != station.get("CALL", "").upper():
            return upl(False, "Station callsign %s does not match the certificate (%s)" % (station.get("CALL"), call))
        subprocess.run(["openssl", "x509", "-in", pem, "-noout", "-pubkey", "-out", pub], check=True, capture_output=True)
        for c in contacts:
            sign_data = ("".join(station.get(k, "").strip() for k in STATION_FIELDS)
                         + "".join(c.get(k, "").strip() for k in CONTACT_FIELDS)).upper()
            with open(sig, "wb") as f:
                f.write(base64.b64decode(re.sub(r"\s", "", c.get("SIGN_LOTW_V2.0", ""))))
            with open(data, "wb") as f:
                f.write(sign_data.encode("utf-8"))
            if subprocess.run(["openssl", "dgst", "-sha1", "-verify", pub, "-signature", sig, data],
                              capture_output=True).returncode != 0:
                return upl(False, "Signature verification failed for the QSO with %s on %s" % (c.get("CALL"), c.get("QSO_DATE")))
    qsos = [{"CALL": c["CALL"], "BAND": c["BAND"], "MODE": c["MODE"], "FREQ": c.get("FREQ", ""),
             "QSO_DATE": c["QSO_DATE"].replace("-", ""), "TIME_ON": re.sub(r"\D", "", c["QSO_TIME"])} for c in contacts]
    added, dup = add("lotw", call, qsos)
    return upl(True, "File queued for processing: %d QSO records added, %d duplicates" % (added, dup))


def lotw_report(q):
    a = account("lotw", login=q.get("login", ""), password=q.get("password", ""))
    if not a:
        return 200, "text/html", "<html><body><p>Username/password incorrect</p></body></html>\n"
    call = a["callsign"].upper()
    qsl = q.get("qso_qsl", "no").lower() == "yes"
    since = q.get("qso_qslsince" if qsl else "qso_qsorxsince", "")
    start, end = q.get("qso_startdate", "").replace("-", ""), q.get("qso_enddate", "").replace("-", "")
    out, last = [], ""
    for r in load("lotw", call):
        date = r["QSO_DATE"]
        if (start and date < start) or (end and date > end):
            continue
        other = match("lotw", call, r)
        stamp = confirmed_at(r, other) if qsl and other else r["_rx"]
        if (qsl and not other) or (since and stamp < since):
            continue
        last = max(last, stamp)
        rec = {"APP_LoTW_OWNCALL": call, "STATION_CALLSIGN": call, "CALL": r["CALL"], "BAND": r["BAND"],
               "FREQ": r.get("FREQ", ""), "MODE": r["MODE"], "QSO_DATE": date, "TIME_ON": r["TIME_ON"],
               "APP_LoTW_RXQSO": r["_rx"], "QSL_RCVD": "Y" if other else "N"}
        if other:
            rec.update({"QSLRDATE": stamp[:10].replace("-", ""), "APP_LoTW_RXQSL": stamp})
        out.append(rec)
    head = {"PROGRAMID": "LoTW", "APP_LoTW_NUMREC": len(out)}
    if last:
        head["APP_LoTW_LASTQSL" if qsl else "APP_LoTW_LASTQSORX"] = last
    return 200, "text/plain", adif(out, head)


# ── Club Log ──────────────────────────────────────────────────────────────

CLUBLOG_BANDS = {"70CM": "70", "23CM": "23", "13CM": "13"}


def clublog_band(band):
    band = band.upper()
    return CLUBLOG_BANDS.get(band, band.rstrip("M"))


def clublog_login(f):
    a = account("clublog", email=f.get("email", ""), password=f.get("password", ""))
    call = f.get("callsign", f.get("call", "")).upper()
    if not a or a["callsign"].upper() != call or not re.fullmatch(r"[0-9a-fA-F]{40}", f.get("api", "")):
        return None
    return call


def since_day(f):
    try:
        return datetime.date(int(f["startyear"]), int(f.get("startmonth", 1)), int(f.get("startday", 1))).strftime("%Y%m%d")
    except (KeyError, ValueError):
        return ""


def clublog(path, f, files):
    if path == "cty.php":
        return 200, "application/zip", cty_zip()
    call = clublog_login(f)
    if call is None:
        return 403, "text/plain", "Invalid login: email, password, callsign or API key not accepted\n"
    if path == "getadif.php":
        start = since_day(f)
        recs = [dict(r, CLUBLOG_QSO_UPLOAD_STATUS="Y") for r in load("clublog", call) if r["QSO_DATE"] >= start]
        return 200, "text/plain", adif(recs)
    if path == "getmatches.php":
        start = since_day(f)
        rows = []
        for r in load("clublog", call):
            other = match("clublog", call, r)
            if other and confirmed_at(r, other)[:10].replace("-", "") >= start:
                rows.append([r["CALL"].upper(), r.get("_id", ""), when(r).strftime("%Y-%m-%d %H:%M:%S"),
                             clublog_band(r["BAND"]), r["MODE"].upper()])
        return 200, "application/json", json.dumps(rows)
    if path == "putlogs.php":
        data = files.get("file", b"")
        added, dup = add("clublog", call, parse_adif(data))
        return 200, "text/plain", "OK: log received, %d QSOs added, %d duplicates\n" % (added, dup)
    if path == "realtime.php":
        added, _ = add("clublog", call, parse_adif(f.get("adif", "") + "<EOR>"))
        return 200, "text/plain", "QSO OK\n" if added else "QSO Duplicate\n"
    if path == "delete.php":
        at = f.get("datetime", "").replace("-", "").replace(":", "").replace(" ", "")
        with LOCK:
            recs = load("clublog", call)
            keep = [r for r in recs if not (r["CALL"].upper() == f.get("dxcall", "").upper()
                                            and r["QSO_DATE"] + r["TIME_ON"].ljust(6, "0") == at
                                            and clublog_band(r["BAND"]) == f.get("bandid"))]
            save("clublog", call, keep)
        return 200, "text/plain", "QSO OK\n" if len(keep) < len(recs) else "QSO Not Deleted\n"
    return 404, "text/plain", "not found\n"


def cty_zip():
    rows = []
    with open(os.path.join(DATA, "cty.csv"), encoding="utf-8") as f:
        for line in f:
            cols = line.rstrip("\n").split(",")
            if len(cols) == 7 and cols[0] != "kind":
                kind, call, adif_no, entity, cont, cqz, ituz = (html.escape(c, quote=True) for c in cols)
                rows.append('<%s call="%s" adif="%s" entity="%s" cont="%s" cqz="%s" ituz="%s"/>'
                            % (kind, call, adif_no, entity, cont, cqz, ituz))
    xml = '<?xml version="1.0" encoding="UTF-8"?>\n<clublog date="%s">\n%s\n</clublog>\n' % (now(), "\n".join(rows))
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        z.writestr("cty.xml", xml)
    return buf.getvalue()


# ── QRZ ───────────────────────────────────────────────────────────────────

def qrz_logbook(f):
    a = account("qrz_logbook", key=f.get("KEY", ""))
    if not a:
        return "RESULT=AUTH&REASON=invalid api key"
    call = a["callsign"].upper()
    action = f.get("ACTION", "").upper()
    if action == "STATUS":
        return "RESULT=OK&COUNT=%d&CALLSIGN=%s" % (len(load("qrz", call)), call)
    if action == "INSERT":
        records = parse_adif(f.get("ADIF", ""))
        added, dup = add("qrz", call, records)
        if not records:
            return "RESULT=FAIL&REASON=no QSO in the ADIF"
        return "RESULT=OK&COUNT=%d&DUPLICATES=%d" % (added, dup)
    if action == "FETCH":
        since = ""
        for part in f.get("OPTION", "").split(","):
            if part.upper().startswith("MODSINCE:"):
                since = part[9:].strip()
        out = []
        for r in load("qrz", call):
            other = match("qrz", call, r)
            modified = confirmed_at(r, other) if other else r["_rx"]
            if modified[:10] >= since:
                out.append(dict(r, APP_QRZLOG_LOGID=r.get("_id", ""), APP_QRZLOG_STATUS="C" if other else "N",
                                QRZCOM_QSO_UPLOAD_STATUS="Y"))
        return "RESULT=OK&COUNT=%d&ADIF=%s" % (len(out), html.escape(adif(out), quote=False))
    return "RESULT=FAIL&REASON=unknown ACTION"


def xml_escape(v):
    return html.escape(str(v), quote=False)


def xml_fields(record):
    return "".join("<%s>%s</%s>" % (k, xml_escape(v), k) for k, v in record.items())


def callbook(call):
    with open(os.path.join(DATA, "callbook.json"), encoding="utf-8") as f:
        return next((r for r in json.load(f) if r["call"].upper() == call.upper()), None)


def qrz_xml(q):
    def reply(inner):
        return '<?xml version="1.0" encoding="utf-8" ?>\n<QRZDatabase version="1.34">\n%s\n</QRZDatabase>\n' % inner
    if "username" in q:
        if not account("qrz_xml", username=q["username"], password=q.get("password", "")):
            return reply("<Session><Error>Username/password incorrect</Error></Session>")
        key = secrets.token_hex(16)
        SESSIONS["qrz"][key] = q["username"]
        return reply("<Session><Key>%s</Key><Count>0</Count><GMTime>%s</GMTime></Session>" % (key, now()))
    key = q.get("s", "")
    if key not in SESSIONS["qrz"]:
        return reply("<Session><Error>Session Timeout</Error></Session>")
    r = callbook(q.get("callsign", ""))
    if not r:
        return reply("<Session><Error>Not found: %s</Error><Key>%s</Key></Session>" % (xml_escape(q.get("callsign", "")), key))
    return reply("<Callsign>%s</Callsign>\n<Session><Key>%s</Key></Session>" % (xml_fields(r), key))


# ── eQSL, HRDLog, HamQTH ─────────────────────────────────────────────────

def eqsl(path, f):
    if path == "DownloadInBox.cfm":
        a = account("eqsl", user=f.get("UserName", ""), password=f.get("Password", ""))
        if not a:
            return "Error: No such Username/Password found\n"
        call, since = a["callsign"].upper(), f.get("RcvdSince", "")
        out = []
        for other in stations("eqsl"):
            for r in load("eqsl", other) if other != call else []:
                if r["CALL"].upper() == call and re.sub(r"\D", "", r["_rx"])[:8] >= since:
                    out.append({"CALL": other, "BAND": r["BAND"], "MODE": r["MODE"], "QSO_DATE": r["QSO_DATE"],
                                "TIME_ON": r["TIME_ON"], "EQSL_QSL_RCVD": "Y", "EQSL_QSLRDATE": r["_rx"][:10].replace("-", ""),
                                "QSL_SENT_VIA": "E"})
        return adif(out)
    if path == "ImportADIF.cfm":
        a = account("eqsl", user=f.get("EQSL_USER", ""), password=f.get("EQSL_PSWD", ""))
        if not a:
            return "<HTML><BODY>Error: No match on eQSL_User/eQSL_Pswd</BODY></HTML>\n"
        records = parse_adif(f.get("ADIFData", ""))
        added, dup = add("eqsl", a["callsign"], records)
        return "<HTML><BODY>Result: %d out of %d records added (%d duplicates)</BODY></HTML>\n" % (added, len(records), dup)
    return None


def hrdlog(path, f):
    a = account("hrdlog", callsign=f.get("Callsign", ""), code=f.get("Code", ""))
    if path == "GetADIF.aspx":
        return (200, adif(load("hrdlog", a["callsign"]))) if a else (403, "Invalid callsign or upload code\n")
    if path == "NewEntry.aspx":
        if not a:
            return 200, "<?xml version=\"1.0\"?><NewEntryResponse><error>Invalid callsign or upload code</error></NewEntryResponse>"
        added, dup = add("hrdlog", a["callsign"], parse_adif(f.get("ADIF", "")))
        return 200, ("<?xml version=\"1.0\"?><NewEntryResponse><result>OK</result><insert>%d</insert>"
                     "<duplicate>%d</duplicate></NewEntryResponse>" % (added, dup))
    return 404, "not found\n"


def hamqth(path, f, files):
    def reply(inner):
        return '<?xml version="1.0"?>\n<HamQTH version="2.8" xmlns="https://www.hamqth.com">\n%s\n</HamQTH>\n' % inner
    if path == "xml.php":
        if "u" in f:
            if not account("hamqth", user=f["u"], password=f.get("p", "")):
                return reply("<session><error>Wrong user name or password</error></session>")
            sid = secrets.token_hex(20)
            SESSIONS["hamqth"][sid] = f["u"]
            return reply("<session><session_id>%s</session_id></session>" % sid)
        if f.get("id", "") not in SESSIONS["hamqth"]:
            return reply("<session><error>Session does not exist or expired</error></session>")
        r = callbook(f.get("callsign", ""))
        if not r:
            return reply("<session><error>Callsign not found</error></session>")
        mapped = {"callsign": r["call"], "nick": r.get("fname", ""), "adr_name": (r.get("fname", "") + " " + r.get("name", "")).strip(),
                  "qth": r.get("addr2", ""), "country": r.get("country", ""), "grid": r.get("grid", ""),
                  "cq": r.get("cqzone", ""), "itu": r.get("ituzone", ""), "iota": r.get("iota", "")}
        return reply("<search>%s</search>" % xml_fields(mapped))
    if path == "prg_log_upload.php":
        a = account("hamqth", user=f.get("u", ""), password=f.get("p", ""))
        if not a:
            return "Wrong user name or password\n"
        added, dup = add("hamqth", f.get("c", a["callsign"]), parse_adif(files.get("f", b"")))
        return "Log uploaded successfully: %d QSOs added, %d duplicates\n" % (added, dup)
    return None


# ── HTTP ──────────────────────────────────────────────────────────────────

class Handler(http.server.BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        pass

    def form(self):
        fields, files = {}, {}
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        kind = self.headers.get("Content-Type", "")
        if kind.startswith("multipart/"):
            msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
                b"Content-Type: " + kind.encode() + b"\r\n\r\n" + body)
            for part in msg.iter_parts():
                name = part.get_param("name", header="content-disposition")
                data = part.get_payload(decode=True) or b""
                if part.get_filename():
                    files[name] = data
                else:
                    fields[name] = data.decode("utf-8", "replace")
        elif body:
            fields = {k: v[0] for k, v in parse_qs(body.decode("utf-8", "replace"), keep_blank_values=True).items()}
        return fields, files

    def answer(self, status, kind, body):
        data = body if isinstance(body, bytes) else body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.route({}, {})

    def do_POST(self):
        self.route(*self.form())

    def route(self, fields, files):
        url = urlsplit(self.path)
        parts = url.path.strip("/").split("/")
        host, path = parts[0].lower(), "/".join(parts[1:])
        f = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        f.update(fields)
        leaf = parts[-1]
        if host == "lotw.arrl.org" and path == "lotwuser/lotwreport.adi":
            return self.answer(*lotw_report(f))
        if host == "lotw.arrl.org" and path == "lotw/upload":
            return self.answer(200, "text/html", lotw_upload(files.get("upfile", b"")))
        if host in ("clublog.org", "cdn.clublog.org"):
            return self.answer(*clublog(path, f, files))
        if host == "logbook.qrz.com" and path == "api":
            return self.answer(200, "text/plain", qrz_logbook(f))
        if host == "xmldata.qrz.com":
            return self.answer(200, "text/xml", qrz_xml(f))
        reply = eqsl(leaf, f) if host == "www.eqsl.cc" else hamqth(leaf, f, files) if host == "www.hamqth.com" else None
        if reply is not None:
            return self.answer(200, "text/html" if host == "www.eqsl.cc" else "text/xml", reply)
        if host == "robot.hrdlog.net":
            status, body = hrdlog(leaf, f)
            return self.answer(status, "text/xml", body)
        self.answer(404, "text/plain", "no such service here: %s\n" % url.path)


# ── SMTP ──────────────────────────────────────────────────────────────────

class Smtp(socketserver.StreamRequestHandler):
    def say(self, line):
        self.wfile.write((line + "\r\n").encode())

    def line(self):
        return self.rfile.readline().decode("utf-8", "replace").rstrip("\r\n")

    def handle(self):
        self.say("220 127.0.0.1 stand-in SMTP")
        sender, rcpts, authed = "", [], False
        while True:
            line = self.line()
            if not line and self.rfile.closed:
                return
            verb = line.split(" ")[0].upper()
            if verb in ("EHLO", "HELO"):
                self.wfile.write(b"250-127.0.0.1\r\n250-AUTH LOGIN PLAIN\r\n250 8BITMIME\r\n")
            elif verb == "AUTH":
                args = line.split(" ")[1:]
                if args[0].upper() == "PLAIN":
                    if len(args) < 2:
                        self.say("334 ")
                        args.append(self.line())
                    _, user, password = base64.b64decode(args[1]).decode().split("\0")
                else:
                    if len(args) > 1:
                        user = base64.b64decode(args[1]).decode()
                    else:
                        self.say("334 VXNlcm5hbWU6")
                        user = base64.b64decode(self.line()).decode()
                    self.say("334 UGFzc3dvcmQ6")
                    password = base64.b64decode(self.line()).decode()
                authed = account("smtp", user=user, password=password) is not None
                self.say("235 2.7.0 Authentication successful" if authed else "535 5.7.8 Authentication credentials invalid")
            elif verb == "MAIL":
                if not authed:
                    self.say("530 5.7.0 Authentication required")
                    continue
                sender, rcpts = line[10:].strip(), []
                self.say("250 OK")
            elif verb == "RCPT":
                rcpts.append(line[8:].strip())
                self.say("250 OK")
            elif verb == "DATA":
                if not rcpts:
                    self.say("503 RCPT first")
                    continue
                self.say("354 End data with <CR><LF>.<CR><LF>")
                lines = []
                while True:
                    raw = self.rfile.readline()
                    if not raw or raw in (b".\r\n", b".\n"):
                        break
                    lines.append(raw[1:] if raw.startswith(b"..") else raw)
                folder = os.path.join(STORE, "mail")
                os.makedirs(folder, exist_ok=True)
                name = os.path.join(folder, datetime.datetime.now().strftime("%Y%m%d-%H%M%S-") + secrets.token_hex(3) + ".eml")
                with open(name, "wb") as f:
                    f.write(("X-Envelope-From: %s\r\nX-Envelope-To: %s\r\n" % (sender, ", ".join(rcpts))).encode() + b"".join(lines))
                self.say("250 OK queued as " + os.path.basename(name))
            elif verb == "QUIT":
                self.say("221 Bye")
                return
            elif verb in ("RSET", "NOOP"):
                sender, rcpts = "", []
                self.say("250 OK")
            elif line == "":
                return
            else:
                self.say("502 Command not implemented")


class Threaded(socketserver.ThreadingMixIn, socketserver.TCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    global STORE
    ap = argparse.ArgumentParser()
    ap.add_argument("--http-port", type=int, default=8098)
    ap.add_argument("--smtp-port", type=int, default=25, help="0 leaves the SMTP receiver off")
    ap.add_argument("--store", default=STORE, help="where the accounts' uploads, the CA and the mail are kept")
    ap.add_argument("--issue-cert", nargs=2, metavar=("CALL", "FILE"), help="write a LoTW callsign certificate (.p12)")
    args = ap.parse_args()
    STORE = os.path.abspath(args.store)
    if args.issue_cert:
        issue_cert(*args.issue_cert)
        return
    if args.smtp_port:
        smtp = Threaded(("127.0.0.1", args.smtp_port), Smtp)
        threading.Thread(target=smtp.serve_forever, daemon=True).start()
    web = http.server.ThreadingHTTPServer(("127.0.0.1", args.http_port), Handler)
    print("outside services on http://127.0.0.1:%d (SMTP %s), store %s" % (args.http_port, args.smtp_port or "off", STORE), flush=True)
    web.serve_forever()


if __name__ == "__main__":
    main()
