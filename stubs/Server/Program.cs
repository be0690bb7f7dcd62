// Stand-in for the VELTARA document server, the timestamp authority and the CA's CRL and OCSP
// services, on loopback. It stores and returns real files, and signs timestamp tokens, CRLs and
// OCSP answers with the test CA in stubs/ca, all computed from the requests.
//
//   Server.exe serve PORT FOLDER CA_FOLDER     serve until the process ends
//   Server.exe install PFX PASSWORD            put a signer certificate with its key into
//                                              Mono's CurrentUser "My" store
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace VeltaraServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "serve")
            {
                using (StandInServer server = new StandInServer(int.Parse(args[1]), args[2], args[3]))
                {
                    server.Start();
                    Console.WriteLine("listening on " + server.BaseUrl);
                    Thread.Sleep(Timeout.Infinite);
                }
                return 0;
            }
            if (args.Length == 3 && args[0] == "install")
            {
                Console.WriteLine(InstallCertificate(args[1], args[2]).Subject);
                return 0;
            }
            Console.Error.WriteLine("usage: Server.exe serve PORT FOLDER CA_FOLDER | install PFX PASSWORD");
            return 2;
        }

        /// <summary>
        /// Mono finds a certificate's private key in the key container named after the uppercase
        /// hex of Mono.Security's certificate hash, so the key is persisted there before the
        /// certificate is added to the store.
        /// </summary>
        public static X509Certificate2 InstallCertificate(string pfxPath, string password)
        {
            X509Certificate2 certificate = new X509Certificate2(pfxPath, password, X509KeyStorageFlags.Exportable);
            RSAParameters parameters = ((RSA)certificate.PrivateKey).ExportParameters(true);
            Type monoCertificate = Type.GetType("Mono.Security.X509.X509Certificate, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", true);
            object parsed = Activator.CreateInstance(monoCertificate, certificate.RawData);
            byte[] hash = (byte[])monoCertificate.GetProperty("Hash").GetValue(parsed, null);
            RSACryptoServiceProvider provider = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = BitConverter.ToString(hash).Replace("-", "") });
            provider.ImportParameters(parameters);
            provider.PersistKeyInCsp = true;
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(new X509Certificate2(certificate.RawData));
            store.Close();
            return certificate;
        }
    }
}
