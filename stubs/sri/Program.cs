// Stand-in for the SRI's offline web services (RecepcionComprobantesOffline and
// AutorizacionComprobantesOffline), which can't be reached from here. It listens on plain HTTP
// at the address given as its one argument (http://127.0.0.1:8080/ by default) until stopped,
// and keeps the invoices it receives in memory, by claveAcceso.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace sri
{
    public class Program
    {
        static Dictionary<string, XmlDocument> recibidos = new Dictionary<string, XmlDocument>();

        static void Main(string[] args)
        {
            string srUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(srUrl);
            listener.Start();
            Console.WriteLine("SRI ESCUCHANDO EN " + srUrl);
            while (true)
            {
                HttpListenerContext contexto = listener.GetContext();
                string respuesta;
                try
                {
                    XmlDocument peticion = new XmlDocument();
                    peticion.Load(contexto.Request.InputStream);
                    switch (contexto.Request.Url.AbsolutePath)
                    {
                        case "/comprobantes-electronicos-ws/RecepcionComprobantesOffline":
                            respuesta = recepcion(peticion.GetElementsByTagName("xml")[0].InnerText);
                            break;
                        case "/comprobantes-electronicos-ws/AutorizacionComprobantesOffline":
                            respuesta = autorizacion(peticion.GetElementsByTagName("claveAccesoComprobante")[0].InnerText);
                            break;
                        default:
                            contexto.Response.StatusCode = 404;
                            respuesta = "NO ENCONTRADO";
                            break;
                    }
                }
                catch (Exception ex)
                {
                    contexto.Response.StatusCode = 500;
                    respuesta = ex.Message;
                }
                Console.WriteLine(contexto.Request.Url.AbsolutePath + " " + contexto.Response.StatusCode);
                byte[] bytes = Encoding.UTF8.GetBytes(respuesta);
                contexto.Response.ContentType = "text/xml; charset=UTF-8";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        /// <summary>
        /// RECIBIDA when the Base64 invoice loads, its enveloped signature verifies with the
        /// certificate in its KeyInfo and its claveAcceso is new; else DEVUELTA with the reason.
        /// </summary>
        static string recepcion(string cod64)
        {
            XmlDocument comprobante = new XmlDocument { PreserveWhitespace = true };
            string clave = "";
            string error = null;
            try
            {
                comprobante.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(cod64)));
                clave = comprobante.GetElementsByTagName("claveAcceso")[0].InnerText;
            }
            catch (Exception)
            {
                error = "35 ARCHIVO NO CUMPLE ESTRUCTURA XML";
            }
            if (error == null)
            {
                try
                {
                    SignedXml signedXml = new SignedXml(comprobante);
                    signedXml.LoadXml((XmlElement)comprobante.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
                    // CheckSignature with no argument verifies only against the key in the
                    // invoice's own KeyInfo, so any self-signed certificate passes here, whereas
                    // the SRI also requires a certificate from an accredited issuer and checks the
                    // invoice against its XML schema.
                    if (!signedXml.CheckSignature()) error = "39 FIRMA INVALIDA";
                }
                catch (Exception)
                {
                    error = "39 FIRMA INVALIDA";
                }
            }
            if (error == null && recibidos.ContainsKey(clave)) error = "43 CLAVE ACCESO REGISTRADA";

            string cuerpo;
            if (error == null)
            {
                recibidos[clave] = comprobante;
                cuerpo = "<estado>RECIBIDA</estado><comprobantes/>";
            }
            else
            {
                cuerpo = "<estado>DEVUELTA</estado><comprobantes><comprobante><claveAcceso>" + SecurityElement.Escape(clave) + "</claveAcceso>"
                    + "<mensajes><mensaje><identificador>" + error.Substring(0, 2) + "</identificador><mensaje>" + error.Substring(3) + "</mensaje>"
                    + "<tipo>ERROR</tipo></mensaje></mensajes></comprobante></comprobantes>";
            }
            return sobre("validarComprobanteResponse", "http://ec.gob.sri.ws.recepcion",
                "<RespuestaRecepcionComprobante>" + cuerpo + "</RespuestaRecepcionComprobante>");
        }

        /// <summary>
        /// AUTORIZADO, with the invoice in CDATA, for a received claveAcceso; else no autorizacion.
        /// </summary>
        static string autorizacion(string clave)
        {
            string cuerpo = "<claveAccesoConsultada>" + SecurityElement.Escape(clave) + "</claveAccesoConsultada>";
            XmlDocument comprobante;
            // Every received invoice is authorized at once here, while the SRI can answer NO
            // AUTORIZADO.
            if (recibidos.TryGetValue(clave, out comprobante))
            {
                string ambiente = comprobante.GetElementsByTagName("ambiente")[0]?.InnerText == "2" ? "PRODUCCIÓN" : "PRUEBAS";
                cuerpo = cuerpo + "<numeroComprobantes>1</numeroComprobantes><autorizaciones><autorizacion><estado>AUTORIZADO</estado>"
                    + "<numeroAutorizacion>" + SecurityElement.Escape(clave) + "</numeroAutorizacion>"
                    + "<fechaAutorizacion>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</fechaAutorizacion>"
                    + "<ambiente>" + ambiente + "</ambiente><comprobante><![CDATA[" + comprobante.OuterXml + "]]></comprobante>"
                    + "<mensajes/></autorizacion></autorizaciones>";
            }
            else
            {
                cuerpo = cuerpo + "<numeroComprobantes>0</numeroComprobantes><autorizaciones/>";
            }
            return sobre("autorizacionComprobanteResponse", "http://ec.gob.sri.ws.autorizacion",
                "<RespuestaAutorizacionComprobante>" + cuerpo + "</RespuestaAutorizacionComprobante>");
        }

        static string sobre(string respuesta, string ns, string cuerpo)
        {
            return "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<ns2:" + respuesta + " xmlns:ns2=\"" + ns + "\">" + cuerpo + "</ns2:" + respuesta + ">"
                + "</soap:Body></soap:Envelope>";
        }
    }
}
