/*
 * Signs an XML electronic voucher with a PKCS#12 certificate as an enveloped XAdES-BES signature,
 * then posts the signed file to the SRI offline reception SOAP service and asks the offline
 * authorization service about the access key read from that signed file, saving the reply. Main
 * takes a base file name, a certificate path and its password. The voucher's ambiente element
 * picks test or production endpoints for both services, and the SRI_URL environment variable can
 * redirect them. Signing has to run first, because reception and the access key lookup both read
 * the signed file it writes.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using FirmaXadesNet;
using FirmaXadesNet.Signature.Parameters;
using FirmaXadesNet.Crypto;
using FirmaXadesNet.Signature;
using System.Xml;

/*
 * COMPROBANTES ELECTRONICOS
 * FIRMA E INTEGRACION C#
 * SERVICIOS WEB OFFLINE
 * PARAMETROS
 *   NUMEROUNICO   CERTIFICADOP12   PWD
 * ASUME QUE TIENE 
 *       ARCHIVO XML =  NumeroUnico.xml
 *       ARCHIVO XML FIRMADO =  NumeroUnico.firmado.xml
 *       ARCHIVO XML AUTORIZACION =  NumeroUnico.autorizacion.xml
 */
namespace pruebasFE
{
    public class Program
    {
        static void Main(string[] args)
        {
            // For a base name such as factura1, the code reads factura1.xml, writes
            // factura1.firmado.xml and saves the authorization reply as factura1.autorizacion.xml;
            // fewer than three arguments throw before any work is done.
            string archivoXML = args[0] + ".xml";
            string signXML = args[0] + ".firmado.xml";
            string archiAutoXML = args[0] + ".autorizacion.xml";
            string cert = args[1];
            string pwd = args[2];

            int rs = 0;
            int autorizado = 0;

            //LECTURA DEL EXML
            XmlDocument document = new XmlDocument();
            document.Load(archivoXML);

            // Only the first ambiente element in document order is used, so the voucher must
            // contain one.
            XmlNodeList elemList = document.GetElementsByTagName("ambiente");
            string srAmbiente = elemList[0].InnerText;

            Console.Write("AMBIENTE ");
            // The comparison is on exact text: "1" is test and "2" is production; any other value,
            // such as " 1", prints NO DEFINIDO and leaves both service URLs empty later.
            if (srAmbiente == "1")
            {
                Console.WriteLine("PRUEBAS");
            }
            else
            {
                if (srAmbiente == "2")
                {
                    Console.WriteLine("PRODUCCION");
                }
                else
                {
                    Console.WriteLine("NO DEFINIDO");
                }
            }

            Console.WriteLine();


            //FIRMA DEL XML
            FirmaXAdesBes(archivoXML, signXML, cert, pwd);
            // By this point signXML exists on disk, and the reception call and the access key
            // lookup below both read it.
            Console.WriteLine("INICIO DE RECEPCION");
            Console.WriteLine("");
            //RECEPCION DEL XME FIRMADO
            rs = recepcion(signXML, srAmbiente);
            Console.WriteLine();

            //LECTURA DE LA CLAVE DE ACCESO DEL XML FIRMADO
            XmlDocument signedDocument = new XmlDocument();
            signedDocument.Load(signXML);
            // The access key comes from the signed copy; authorization runs whatever value
            // reception returned.
            XmlNodeList claveList = signedDocument.GetElementsByTagName("claveAcceso");
            string claveAcceso = claveList[0].InnerText;

            //AUTORIZACION 
            try
            {
                // Only exceptions from the authorization call are caught and printed here;
                // failures while loading, signing or reading the key propagate out of Main.
                autorizado = autorizacion(claveAcceso, archiAutoXML, srAmbiente);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Produces the signed file from XMLFILE, replacing any existing XMLFILESIGN.
        /// </summary>
        static void FirmaXAdesBes(String XMLFILE, String XMLFILESIGN, String P12FILE, String PWD)
        {
            //FIRMA DEL XML SEGUN DOCUMENTACION DEL SRI
            XadesService xadesService = new XadesService();

            // Set signature parameters
            SignatureParameters parametros = new SignatureParameters();
            
            // Opens the PKCS#12 file with the given password; a wrong password makes the
            // constructor throw before any output is written.
            var x509Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(P12FILE, PWD);
            SignatureDocument signatureDocument;

            using FileStream fileStream = new FileStream(XMLFILE, FileMode.Open);
            // The signing time is the local clock at the moment of signing.
            parametros.SigningDate = DateTime.Now;
            // Uses RSA with SHA-1; ENVELOPED places the signature element inside the signed
            // document.
            parametros.SignatureMethod = SignatureMethod.RSAwithSHA1;
            parametros.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.ENVELOPED;
            parametros.Signer = new Signer(x509Certificate);
            // Sign reads the voucher from the open stream, and Save writes the signed result to
            // the output path.
            signatureDocument = xadesService.Sign(fileStream, parametros);
            signatureDocument.Save(XMLFILESIGN);
            fileStream.Close();
        }
        static int recepcion(String fileXML, String srAmbiente)
        {
            //METODO DE RECEPCION DEL XML ( offline ) SRI
            //SE UTILIZA XmlDocument PARA LECTURA DE LA RESPUESTA ( XML )
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // Sets TLS 1.2 process-wide before any request; rs stays 0 unless the reply's estado
            // is RECIBIDA.
            int rs = 0;
            //CARGA EL XML DESDE EL ARCHIVO CON UTF8 (****)
            String textoXML;
            
            try
            {
                using (StreamReader srr = new StreamReader(fileXML))
                {
                    // The file text is re-encoded as UTF-8 and Base64-encoded so the XML travels
                    // inside the xml element without escaping; for example the text <a/> becomes
                    // PGEvPg==.
                    textoXML = srr.ReadToEnd();
                    System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                    Byte[] bytes = encoding.GetBytes(textoXML);
                    String cod64 = Convert.ToBase64String(bytes);
                    
                    string srUrl = "";
                    // ambiente 1 = pruebas
                    if (srAmbiente == "1")
                    {
                        srUrl = "https://celcer.sri.gob.ec/comprobantes-electronicos-ws/RecepcionComprobantesOffline";
                    }
                    // ambiente 2 = producción
                    if (srAmbiente == "2")
                    {                        
                        srUrl = "https://cel.sri.gob.ec/comprobantes-electronicos-ws/RecepcionComprobantesOffline";
                    }
                    // SRI_URL, when set (such as http://127.0.0.1:8080), gives the scheme, host and port;
                    // the path stays. An empty srUrl stays empty.
                    string sriUrl = Environment.GetEnvironmentVariable("SRI_URL");
                    if (srUrl != "" && !String.IsNullOrEmpty(sriUrl)) srUrl = new Uri(new Uri(sriUrl), new Uri(srUrl).AbsolutePath).ToString();

                    // Builds the validarComprobante envelope in the reception namespace, carrying
                    // the Base64 voucher in an unprefixed xml element.
                    String soapenv = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ec=\"http://ec.gob.sri.ws.recepcion\">";
                    soapenv = soapenv + "<soapenv:Header/>";
                    soapenv = soapenv + "<soapenv:Body>";
                    soapenv = soapenv + "<ec:validarComprobante>";
                    soapenv = soapenv + "<xml>" + cod64 + "</xml>";
                    soapenv = soapenv + "</ec:validarComprobante>";
                    soapenv = soapenv + "</soapenv:Body>";
                    soapenv = soapenv + "</soapenv:Envelope>";
                    // ASCII covers the whole envelope, since Base64 and the literal markup are
                    // ASCII, so ContentLength equals the number of bytes written.
                    Byte[] requestBytes = System.Text.Encoding.ASCII.GetBytes(soapenv);
                    HttpWebRequest request = WebRequest.Create(srUrl) as HttpWebRequest;
                    request.Method = "POST";
                    request.ContentLength = requestBytes.Length;
                    request.ContentType = "text/xml";
                    // The body must be written and the stream closed before GetResponse sends the
                    // request.
                    Stream newStream = request.GetRequestStream();
                    newStream.Write(requestBytes, 0, requestBytes.Length);
                    newStream.Close();

                    using HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                    // GetResponse throws a WebException on error statuses, so those reach the
                    // catch below and return 0 rather than entering the else branch.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        Stream stream = response.GetResponseStream();
                        StreamReader sr = new System.IO.StreamReader(stream);
                        string responseService = sr.ReadToEnd();
                        Console.WriteLine(responseService);
                        Console.WriteLine();
                        Console.WriteLine("FIN DE RECEPCION");
                        System.Console.WriteLine("PRESIONE UNA TECLA");
                        // Waits for a key press before parsing the reply; when console input is
                        // redirected, ReadKey throws and the catch returns 0.
                        System.Console.ReadKey();
                        XmlDocument document = new XmlDocument();
                        document.LoadXml(responseService);
                        XmlNodeList elemList = document.GetElementsByTagName("estado");
                        // Only the first estado element is checked: RECIBIDA gives 1, and any
                        // other text leaves 0.
                        if (elemList[0].InnerText == "RECIBIDA") rs = 1;

                    }
                    else
                    {
                        rs = 0;
                    }
                    srr.Close();
                    response.Close();
                }
            }
            catch (Exception)
            {
                // Any failure, whether file, network, HTTP status or XML parse, gives 0.
                rs = 0;
            }
            return rs;
        }
        static int autorizacion(string clave, string fileXML, string srAmbiente)
        {
            //METODO DE AUTORIZACION DEL XML ( offline ) SRI
            //SE UTILIZA XmlDocument PARA LECTURA DE LA RESPUESTA ( XML )
            int rs = 0;
            // Endpoint selection and the SRI_URL rewrite follow the same rules as in recepcion,
            // here for the authorization service.
            string srUrl = "";
            // ambiente 1 = pruebas
            if (srAmbiente == "1")
            {
                srUrl = "https://celcer.sri.gob.ec/comprobantes-electronicos-ws/AutorizacionComprobantesOffline";
            }
            // ambiente 2 = producción
            if (srAmbiente == "2")
            {
                srUrl = "https://cel.sri.gob.ec/comprobantes-electronicos-ws/AutorizacionComprobantesOffline";
            }
            // SRI_URL, as in recepcion
            string sriUrl = Environment.GetEnvironmentVariable("SRI_URL");
            if (srUrl != "" && !String.IsNullOrEmpty(sriUrl)) srUrl = new Uri(new Uri(sriUrl), new Uri(srUrl).AbsolutePath).ToString();
            // Builds the autorizacionComprobante envelope in the authorization namespace, with the
            // access key as the only parameter.
            String soapenv = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ec=\"http://ec.gob.sri.ws.autorizacion\">";
            soapenv = soapenv + "<soapenv:Header/>";
            soapenv = soapenv + "<soapenv:Body>";
            soapenv = soapenv + "<ec:autorizacionComprobante>";
            soapenv = soapenv + "<claveAccesoComprobante>" + clave + "</claveAccesoComprobante>";
            soapenv = soapenv + "</ec:autorizacionComprobante>";
            soapenv = soapenv + "</soapenv:Body>";
            soapenv = soapenv + "</soapenv:Envelope>";
            Byte[] requestBytes = System.Text.Encoding.ASCII.GetBytes(soapenv);
            HttpWebRequest request = WebRequest.Create(srUrl) as HttpWebRequest;
            request.Method = "POST";
            request.ContentLength = requestBytes.Length;
            request.ContentType = "text/xml";
            Stream newStream = request.GetRequestStream();
            newStream.Write(requestBytes, 0, requestBytes.Length);
            newStream.Close();
            using HttpWebResponse response = request.GetResponse() as HttpWebResponse;
            // This method has no catch, so request and parse errors propagate to Main's handler.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                using (Stream stream = response.GetResponseStream())
                {
                    // Buffers the whole response body in 32 KB chunks; the position is rewound so
                    // the XML loads from the first byte.
                    MemoryStream memoryStream = new MemoryStream();
                    byte[] buffer = new byte[32768];
                    int bytesRead;
                    while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        memoryStream.Write(buffer, 0, bytesRead);
                    }
                    memoryStream.Position = 0; // Restablecer la posición al inicio                    
                    StreamReader streamReader = new StreamReader(memoryStream);
                    XmlDocument document = new XmlDocument();
                    document.Load(streamReader);
                    XmlNodeList elemList = document.GetElementsByTagName("estado");

                    // Only the first estado element decides the result: AUTORIZADO gives 1, and
                    // any other state gives 0.
                    if (elemList[0].InnerText == "AUTORIZADO")
                    {
                        rs = 1;
                    }
                    // Saves the whole SOAP response, whatever its estado, but only when the HTTP
                    // status was OK.
                    document.Save(fileXML);
                }
            }
            response.Close();
            return rs;
            
        }
    }
}
