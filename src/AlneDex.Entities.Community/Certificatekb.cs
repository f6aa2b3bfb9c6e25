/*
 * Defines the stored business certificate entity and a transaction that builds one from raw X.509
 * bytes. A caller sets Input, calls Execute, then reads Output. Execute loads the certificate,
 * copies the input bytes and the thumbprint, and computes the recognition flag. The resulting
 * entity is neither saved nor given a Code here.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.Entities.Community.Certificatekb
{
    public abstract class BusinessCertificateGenerated : BaseEntity
    {
        public static Repository<BusinessCertificate> Repository { get; } = new Repository<BusinessCertificate>();
    }

    public class BusinessCertificate : BusinessCertificateGenerated
    {
        public string Code { get; set; }

        public byte[] BinaryData { get; set; }

        /// <summary>
        /// Filled from X509Certificate2.Thumbprint, the certificate's SHA-1 hash as a hex string.
        /// </summary>
        public string ThumbPrint { get; set; }

        public bool IsRecognized { get; set; }
    }
}

namespace AlneDex.Entities.Community.Certificatekb.BusinessTransactions
{
    /// <summary>
    /// Creates a business certificate from X.509 data. Its rule stands in for the certificate validator
    /// service, which is not to be had here: a certificate is recognized while today lies within its
    /// validity period. Data that is no certificate throws.
    /// </summary>
    public class BusinessCertificateCreateBusinessTransaction : BusinessTransaction
    {
        /// <summary>
        /// The transaction is named by this class's full type name.
        /// </summary>
        public BusinessCertificateCreateBusinessTransaction(ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo)
            : base(typeof(BusinessCertificateCreateBusinessTransaction).FullName, applicationInfo, sessionInfo, processInfo, false)
        {
        }

        public BusinessCertificateCreateBusinessTransactionInput Input { get; set; }

        public BusinessCertificateCreateBusinessTransactionOutput Output { get; private set; }

        public void Execute()
        {
            // The loaded certificate is disposed once its fields have been read. BinaryData is set
            // to the caller's input array, not to bytes taken back from the certificate.
            using (X509Certificate2 x509 = X509CertificateLoader.LoadCertificate(Input.CertificateData))
            {
                // NotBefore and NotAfter are in local time, so local DateTime.Now is the matching
                // clock. Reading it once makes both bounds compare against the same instant.
                DateTime now = DateTime.Now;
                // Both bounds are inclusive. A certificate whose NotAfter equals now is still
                // recognized, and one whose NotBefore is one second later is not.
                Output = new BusinessCertificateCreateBusinessTransactionOutput
                {
                    Certificate = new BusinessCertificate
                    {
                        BinaryData = Input.CertificateData,
                        ThumbPrint = x509.Thumbprint,
                        IsRecognized = x509.NotBefore <= now && now <= x509.NotAfter
                    }
                };
            }
        }
    }

    public class BusinessCertificateCreateBusinessTransactionInput
    {
        public byte[] CertificateData { get; set; }

        public byte[] DeviceData { get; set; }

        public byte[] OCSPRequestData { get; set; }
    }

    public class BusinessCertificateCreateBusinessTransactionOutput
    {
        public BusinessCertificate Certificate { get; set; }
    }
}
