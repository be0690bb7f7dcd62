#!/usr/bin/env python3
"""Makes the test CA that stands in for the VELTARA CA (run once; its output is committed).

root.cer          the test root, also shipped as the VELTARA_ROOTCA_BIN resource
tsa.cer/.key      the timestamp authority's certificate (naming the CA's CRL) and key (PKCS#8 DER)
ocsp.cer/.key     the OCSP responder's certificate and key
root.key          the root's key, with which the stand-in server signs CRLs
valid.pfx, revoked.pfx, expired.pfx   signer certificates with their keys (password "1234")
foreign.pfx       a signer under a root of its own, which the library does not trust
revoked.txt       the CA's list of revoked serials (hex serial, revocation time)
and, into src/CryptoLib02/Resources, the root as VELTARA_ROOTCA_BIN.cer and a blank
self-signed placeholder certificate named after each other CA resource
The CRL and OCSP URLs point at the stand-in server on localhost:8765.
"""
import datetime
import os
from cryptography import x509
from cryptography.x509.oid import NameOID, ExtendedKeyUsageOID, AuthorityInformationAccessOID
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import rsa
from cryptography.hazmat.primitives.serialization import pkcs12

BASE = "http://localhost:8765"
NOW = datetime.datetime(2026, 1, 1, tzinfo=datetime.timezone.utc)
DAY = datetime.timedelta(days=1)


def key():
    return rsa.generate_private_key(public_exponent=65537, key_size=2048)


def name(cn):
    return x509.Name([x509.NameAttribute(NameOID.COUNTRY_NAME, "VN"),
                      x509.NameAttribute(NameOID.ORGANIZATION_NAME, "VELTARA Test"),
                      x509.NameAttribute(NameOID.COMMON_NAME, cn)])


def cert(subject, subject_key, issuer, issuer_key, serial, start, end, extensions):
    b = (x509.CertificateBuilder().subject_name(subject).issuer_name(issuer)
         .public_key(subject_key.public_key()).serial_number(serial)
         .not_valid_before(start).not_valid_after(end))
    for ext, critical in extensions:
        b = b.add_extension(ext, critical)
    return b.sign(issuer_key, hashes.SHA256())


def write(path, data):
    with open(path, "wb") as f:
        f.write(data)


def der(c):
    return c.public_bytes(serialization.Encoding.DER)


def pkcs8(k):
    return k.private_bytes(serialization.Encoding.DER, serialization.PrivateFormat.PKCS8,
                           serialization.NoEncryption())


def main():
    os.chdir(os.path.dirname(os.path.abspath(__file__)))
    root_key = key()
    root_name = name("VELTARA Test Root CA")
    root = cert(root_name, root_key, root_name, root_key, 1, NOW - 30 * DAY, NOW + 3650 * DAY, [
        (x509.BasicConstraints(ca=True, path_length=None), True),
        (x509.KeyUsage(False, False, False, False, False, True, True, False, False), True),
        (x509.SubjectKeyIdentifier.from_public_key(root_key.public_key()), False)])
    write("root.cer", der(root))
    write("root.key", pkcs8(root_key))
    aki = x509.AuthorityKeyIdentifier.from_issuer_public_key(root_key.public_key())

    def leaf(cn, serial, start, end, usage, eku, extra=()):
        k = key()
        exts = [(x509.BasicConstraints(ca=False, path_length=None), True), (usage, True), (aki, False)]
        if eku:
            exts.append((x509.ExtendedKeyUsage(eku), True))
        exts.extend(extra)
        return k, cert(name(cn), k, root_name, root_key, serial, start, end, exts)

    only_sign = x509.KeyUsage(True, False, False, False, False, False, False, False, False)
    crl = (x509.CRLDistributionPoints([x509.DistributionPoint(
        [x509.UniformResourceIdentifier(BASE + "/crl/root.crl")], None, None, None)]), False)
    tsa_key, tsa = leaf("VELTARA Test TSA", 2, NOW - 30 * DAY, NOW + 3650 * DAY, only_sign,
                        [ExtendedKeyUsageOID.TIME_STAMPING], [crl])
    write("tsa.cer", der(tsa))
    write("tsa.key", pkcs8(tsa_key))
    ocsp_key, ocsp = leaf("VELTARA Test OCSP", 3, NOW - 30 * DAY, NOW + 3650 * DAY, only_sign,
                          [ExtendedKeyUsageOID.OCSP_SIGNING])
    write("ocsp.cer", der(ocsp))
    write("ocsp.key", pkcs8(ocsp_key))

    # Mono reads only the classic PKCS#12 encryption (3DES keys, SHA-1 MAC).
    legacy = (serialization.PrivateFormat.PKCS12.encryption_builder().kdf_rounds(2048)
              .key_cert_algorithm(pkcs12.PBES.PBESv1SHA1And3KeyTripleDESCBC).hmac_hash(hashes.SHA1())
              .build(b"1234"))
    signer_usage = x509.KeyUsage(True, True, False, False, False, False, False, False, False)
    urls = [crl,
            (x509.AuthorityInformationAccess([x509.AccessDescription(
                AuthorityInformationAccessOID.OCSP, x509.UniformResourceIdentifier(BASE + "/ocsp"))]), False)]
    signers = [("valid", "Nguyễn Văn An", 16, NOW - 30 * DAY, NOW + 3000 * DAY),
               ("revoked", "Trần Thị Bình", 17, NOW - 30 * DAY, NOW + 3000 * DAY),
               ("expired", "Lê Văn Cường", 18, NOW - 400 * DAY, NOW - 35 * DAY)]
    for file_name, cn, serial, start, end in signers:
        k, c = leaf(cn, serial, start, end, signer_usage, None, urls + [
            (x509.SubjectAlternativeName([x509.RFC822Name(file_name + "@veltara.test")]), False)])
        write(file_name + ".pfx", pkcs12.serialize_key_and_certificates(
            file_name.encode(), k, c, [root], legacy))
    # A signer under a root the library does not trust.
    foreign_key = key()
    foreign_name = name("Foreign Test Root CA")
    foreign_root = cert(foreign_name, foreign_key, foreign_name, foreign_key, 1, NOW - 30 * DAY, NOW + 3650 * DAY,
                        [(x509.BasicConstraints(ca=True, path_length=None), True)])
    k = key()
    c = cert(name("Phạm Thị Dung"), k, foreign_name, foreign_key, 19, NOW - 30 * DAY, NOW + 3000 * DAY,
             [(x509.BasicConstraints(ca=False, path_length=None), True), (signer_usage, True)])
    write("foreign.pfx", pkcs12.serialize_key_and_certificates(b"foreign", k, c, [foreign_root], legacy))
    with open("revoked.txt", "w") as f:
        f.write("# serial (hex) and revocation time (UTC) of each revoked certificate\n")
        f.write("11 2026-01-15T00:00:00Z\n")

    resources = os.path.join("..", "..", "src", "CryptoLib02", "Resources")
    write(os.path.join(resources, "VELTARA_ROOTCA_BIN.cer"), der(root))
    for res in ["CP_BIN", "BTC_BIN", "MIC_BIN", "VIETTELCA_BIN", "VNPTCA_BIN", "BKAVCA_BIN",
                "FPTCA_BIN", "CA2_BIN", "NEWTELCA_BIN", "SafeCA_BIN", "SMARTSIGN_BIN"]:
        k = key()
        n = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, res[:-4] + " placeholder")])
        c = cert(n, k, n, k, 1, NOW - 30 * DAY, NOW + 3650 * DAY,
                 [(x509.BasicConstraints(ca=True, path_length=None), True)])
        write(os.path.join(resources, res + ".cer"), der(c))


if __name__ == "__main__":
    main()
