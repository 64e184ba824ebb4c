// Stand-in for the CryptoAPI-based certificate helper (namespace Certificates) that the TLPP calls
// (006 CertificateSubs.cs): builds a self-signed X.509 certificate and its PKCS#12 file with Mono.Security.
using System;
using System.Collections;
using System.Security.Cryptography;
using Mono.Security.X509;

namespace Certificates
{
    internal static class Certificate
    {
        // x500 "cn=host", validity from..to; returns the PFX bytes protected by password
        public static byte[] CreateSelfSignCertificatePfx(string x500, DateTime from, DateTime to, string password)
        {
            RSA key = new RSACryptoServiceProvider(2048);
            X509CertificateBuilder builder = new X509CertificateBuilder(3);
            byte[] serial = Guid.NewGuid().ToByteArray();
            serial[0] &= 0x7F;
            builder.SerialNumber = serial;
            builder.IssuerName = x500;
            builder.SubjectName = x500;
            builder.NotBefore = from.ToUniversalTime();
            builder.NotAfter = to.ToUniversalTime();
            builder.SubjectPublicKey = key;
            builder.Hash = "SHA256";
            byte[] raw = builder.Sign(key);

            Hashtable attributes = new Hashtable();
            attributes.Add(PKCS9.localKeyId, new ArrayList { new byte[] { 1, 0, 0, 0 } });
            PKCS12 pfx = new PKCS12();
            pfx.Password = password;
            pfx.AddCertificate(new X509Certificate(raw), attributes);
            pfx.AddPkcs8ShroudedKeyBag(key, attributes);
            return pfx.GetBytes();
        }
    }
}
