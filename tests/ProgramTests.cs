/*
 * Runs the invoice-signing program as a child dotnet process in a temporary folder and checks what
 * it prints and the files it writes. The constructor makes a self-signed RSA certificate valid
 * from one day ago to one day ahead and exports it as cert.p12 with the password "clave". Ejecutar
 * builds BASE.xml from factura.xml and passes that file name, cert.p12 and the password to the
 * program. Two tests point SRI_URL at closed port 1 and check only the printed ambiente and the
 * signed file. The third test starts the sri stub on a free port and expects reception and
 * authorization to succeed. xUnit creates a new instance for each test, so each test gets its own
 * folder and certificate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace pruebasFE.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The tests expect this to be the claveAcceso in factura.xml, both in the signed file and
        /// as the stub's numeroAutorizacion.
        /// </summary>
        const string Clave = "1312202601179001167400110010010000000011234567816";
        readonly string carpeta = Directory.CreateTempSubdirectory().FullName;
        readonly X509Certificate2 certificado;

        public ProgramTests()
        {
            using RSA rsa = RSA.Create(2048);
            CertificateRequest pedido = new CertificateRequest("CN=Prueba", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            certificado = pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            File.WriteAllBytes(Path.Combine(carpeta, "cert.p12"), certificado.Export(X509ContentType.Pkcs12, "clave"));
        }

        // Writes BASE.xml from the sample invoice with its ambiente element replaced, and runs
        // the program on it as a user does; standard input is redirected and closed.
        string Ejecutar(string ambiente, string sriUrl)
        {
            string factura = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "factura.xml"));
            // Replace matches only the exact text <ambiente>1</ambiente>, so an empty argument
            // removes the element, which SinAmbienteTerminaAntesDeFirmar relies on.
            File.WriteAllText(Path.Combine(carpeta, "BASE.xml"), factura.Replace("<ambiente>1</ambiente>", ambiente));
            ProcessStartInfo inicio = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = carpeta,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string argumento in new[] { Path.Combine(AppContext.BaseDirectory, "Program.dll"), "BASE", "cert.p12", "clave" })
                inicio.ArgumentList.Add(argumento);
            inicio.Environment["SRI_URL"] = sriUrl;
            using Process proceso = Process.Start(inicio);
            proceso.StandardInput.Close();
            string salida = proceso.StandardOutput.ReadToEnd() + proceso.StandardError.ReadToEnd();
            proceso.WaitForExit();
            return salida;
        }

        // Port 1 on loopback is closed, so both SOAP calls fail at once and the program ends.
        [Theory]
        [InlineData("<ambiente>1</ambiente>", "AMBIENTE PRUEBAS")]
        [InlineData("<ambiente>2</ambiente>", "AMBIENTE PRODUCCION")]
        [InlineData("<ambiente>7</ambiente>", "AMBIENTE NO DEFINIDO")]
        public void ImprimeElAmbienteYFirma(string ambiente, string esperado)
        {
            Assert.Contains(esperado, Ejecutar(ambiente, "http://127.0.0.1:1"));

            XmlDocument firmado = new XmlDocument { PreserveWhitespace = true };
            // The program writes its signed output as BASE.firmado.xml beside BASE.xml in the
            // working folder.
            firmado.Load(Path.Combine(carpeta, "BASE.firmado.xml"));
            Assert.Equal(Clave, firmado.GetElementsByTagName("claveAcceso")[0].InnerText);
            SignedXml signedXml = new SignedXml(firmado);
            signedXml.LoadXml((XmlElement)firmado.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // With verifySignatureOnly set to true, only the signature value is checked against
            // the test certificate's key, and certificate validation is skipped, which the
            // self-signed certificate would fail.
            Assert.True(signedXml.CheckSignature(certificado, true));
        }

        [Fact]
        public void SinAmbienteTerminaAntesDeFirmar()
        {
            Ejecutar("", "http://127.0.0.1:1");
            // The program is expected to stop before signing when there is no ambiente element, so
            // no signed file may appear.
            Assert.False(File.Exists(Path.Combine(carpeta, "BASE.firmado.xml")));
        }

        [Fact]
        public void RecibeYAutorizaEnElSri()
        {
            // Port 0 makes the OS pick a free loopback port; the listener is stopped again so that
            // the stub can bind that port.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            string sriUrl = "http://127.0.0.1:" + ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            ProcessStartInfo inicio = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            inicio.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "sri.dll"));
            // HttpListener prefixes must end in a forward slash.
            inicio.ArgumentList.Add(sriUrl + "/");
            using Process sri = Process.Start(inicio);
            try
            {
                // The stub prints its first line only after listener.Start, so reading that line
                // ensures it accepts requests before the program runs.
                sri.StandardOutput.ReadLine();
                Assert.Contains("<estado>RECIBIDA</estado>", Ejecutar("<ambiente>1</ambiente>", sriUrl));

                // The stub copies the claveAcceso into numeroAutorizacion, so the saved
                // authorization must contain Clave there.
                string autorizacion = File.ReadAllText(Path.Combine(carpeta, "BASE.autorizacion.xml"));
                Assert.Contains("<estado>AUTORIZADO</estado>", autorizacion);
                Assert.Contains("<numeroAutorizacion>" + Clave + "</numeroAutorizacion>", autorizacion);
            }
            finally
            {
                // The stub loops forever and never exits on its own, so its whole process tree is
                // killed here, even when an assertion fails.
                sri.Kill(true);
            }
        }
    }
}
