/*
 * Builds a self-signed certificate for this host, keeps it and its random password in
 * TLPPProperties, and adds it to a certificate store. generateSelfSignedCertificate sets the
 * password first. It then asks generateSelfSignedCertToByteArray for PFX bytes protected by that
 * password, loads them as SSLCertificate, and passes the same bytes and password to
 * InstallCertificateFromByteArray. Failures are logged and reported as false rather than thrown.
 * InstallCertificateFromFile does the same store step for a PFX file on disk.
 */
using System;
using System.IO;

using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Permissions;

using Certificates;

namespace TLPPService
{
    class CertificateSubs
    {
        /// <summary>
        /// Returns false only when creating or loading the certificate throws. Installation
        /// failures are logged inside InstallCertificateFromByteArray and do not change the result.
        /// The password is assigned before the try, so it stays set even when false is returned.
        /// </summary>
        public static bool generateSelfSignedCertificate()
        {
            // create password
            TLPPProperties.SSLCertificatePassword = Common.getRandomPWString(16);

            try
            {
                // create certificate in byte array and convert it in X509 certificate
                byte[] cert = generateSelfSignedCertToByteArray(TLPPProperties.SSLCertificatePassword);
                // The password must be the one handed to the generator, because the PFX bytes are
                // protected with it.
                TLPPProperties.SSLCertificate = new X509Certificate2(cert, TLPPProperties.SSLCertificatePassword);

                // install certificate in certificate store on local computer
                InstallCertificateFromByteArray(cert, TLPPProperties.SSLCertificatePassword);
            }
            catch (Exception ex)
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Critical, Logging.TLPPModuleNames.CertificateSubs, "Error creating self signed certificate. " + ex.ToString());
                return false; 
            }
            return true;
        }

        #region Generate self signed certificate    

        // generate self signed certificate and return it in a byte array      
        private static byte[] generateSelfSignedCertToByteArray(string CertPW)
        {
            // get host name for certificate
            String strHostName = Dns.GetHostName();
            String strDomainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;            
            // The subject is cn= plus the host name, with the domain appended when one is set. For
            // example, host srv01 in domain corp.local gives cn=srv01.corp.local, and an empty
            // domain leaves cn=srv01.
            String strFQDN = "cn=" + strHostName;
            if (strDomainName.Length != 0) strFQDN = strFQDN + "." + strDomainName;

            // create certificate in byte array and convert it in X509 certificate
            try
            {
                // Validity runs from two days before now to twelve months after now, both taken in
                // local time.
                return Certificate.CreateSelfSignCertificatePfx(strFQDN, DateTime.Now.AddDays(-2), DateTime.Now.AddMonths(12), CertPW);
            }
            catch
            {
            }
            // Any exception from the generator is swallowed and reported to the caller as null.
            return null;
        }

        // install certificate in certificate store on local computer
        private static bool InstallCertificateFromByteArray(byte[] certificateInByteArray, string certificatePassword)
        {
            // StoreName.My without a location opens the current user's personal store. The store
            // is opened for writing before the certificate is loaded.
            try
            {
                // create certificate from byte array
                X509Store store = new X509Store(StoreName.My);
                store.Open(OpenFlags.ReadWrite);
                // PersistKeySet keeps the private key in its key container after this object goes
                // away, so the stored certificate keeps its key.
                X509Certificate2 cert = new X509Certificate2(certificateInByteArray, certificatePassword, X509KeyStorageFlags.PersistKeySet);
                store.Add(cert);
                store.Close();
            }
            catch (Exception)
            {
                // A failure in opening, loading or adding is logged without the exception details
                // and reported as false.
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.CertificateSubs, "Failed to install certificate in the certificate store.");
                return false;
            }
     
            return true;
        }
        #endregion

        #region File handling - Certificates
        /// <summary>
        /// Loads a password-protected certificate file and adds it to the same personal store.
        /// </summary>
        private static bool InstallCertificateFromFile(string certificatePath, string certificatePassword)
        {
            try
            {
                X509Store store = new X509Store(StoreName.My);
                store.Open(OpenFlags.ReadWrite);
                X509Certificate2 cert = null;
                // The inner catch separates a bad path or password, logged with the exception,
                // from store failures. Store failures fall to the outer catch, which logs a hint
                // about the file and its index entry.
                try
                {
                    cert = new X509Certificate2(certificatePath, certificatePassword, X509KeyStorageFlags.PersistKeySet);
                }
                catch (Exception ex)
                { 
                    Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.CertificateSubs, "Failed to load certificate " + certificatePath + ". " + ex);
                    return false;
                }
                store.Add(cert);
                store.Close();
            }
            catch (Exception )
            {
                Logging.logMessage(Logging.SyslogSeverityTypes.Error, Logging.TLPPModuleNames.CertificateSubs, "Failed to install " + certificatePath + ".  Check the certificate index entry and verify the certificate file exists.");
                return false;
            }
            return true;
        }
        #endregion     
    }
}
