/*
 * Certificate handler for UnityWebRequest that accepts a server certificate only when an X509Chain
 * can be built for it under the default chain policy. Missing or empty certificate data is
 * rejected, and so are bytes that fail to parse as a certificate, because the
 * CryptographicException is caught and turned into false.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using UnityEngine;
using UnityEngine.Networking;

namespace Network.ZENDALOR.Model
{
    public class certificateHandler : CertificateHandler
    {
        protected override bool ValidateCertificate(byte[] certificateData)
        {
            if (certificateData == null || certificateData.Length == 0)
            {
                return false;
            }

            try
            {
                X509Certificate2 certificate = new X509Certificate2(certificateData);
                X509Chain chain = new X509Chain();
                return chain.Build(certificate);
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
