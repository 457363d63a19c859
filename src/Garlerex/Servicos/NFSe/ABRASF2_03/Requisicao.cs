/*
 * Sends a SOAP envelope in one blocking HTTP POST, optionally presenting a client certificate and
 * going through a proxy. It returns the response body as text, decompressing gzip or deflate
 * content first. cStat is 1001 for a 2xx status and -6 otherwise, and the body is returned in both
 * cases.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Garlerex.Servicos.NFSe.ABRASF2_03
{
    class Requisicao
    {
        internal string SendRequest(string url, string soapAction, X509Certificate2 certificado, string soapEnvelopeXml, out string msgResultado, out int cStat, string proxy, string usuario, string senha)
        {
            msgResultado = "Erro não inexperado.";
            cStat = -9999;
            string responseFromServer = "";

            var webRequestHandler = new WebRequestHandler();
            if (certificado != null)
                webRequestHandler.ClientCertificates.Add(certificado);

            //a proxy deve ser informada no formato IP:PORTA; usuário e senha só com o usuário informado
            if (!string.IsNullOrEmpty(proxy))
            {
                // The second argument lets local addresses bypass the proxy.
                System.Net.WebProxy wbp = new System.Net.WebProxy(proxy, true);
                if (!string.IsNullOrEmpty(usuario))
                    wbp.Credentials = new System.Net.NetworkCredential(usuario, senha);
                webRequestHandler.Proxy = wbp;
            }

            HttpClient client = new HttpClient(webRequestHandler);
            // No "Expect: 100-continue" header is sent, so the body goes out with the request
            // instead of waiting for the server's go-ahead.
            client.DefaultRequestHeaders.ExpectContinue = false;

            client.DefaultRequestHeaders.Add("Accept", "*/*");
            client.DefaultRequestHeaders.Add("SOAPAction", soapAction);
            client.DefaultRequestHeaders.TransferEncodingChunked = null;



            HttpContent content = new StringContent(soapEnvelopeXml, Encoding.UTF8, "text/xml");
            // .Result blocks the caller; a connection failure surfaces as an AggregateException
            // thrown from this method.
            var response = client.PostAsync(new Uri(Garlerex.Util.EnderecoWS.Ajustar(url)), content).Result;

            Stream responseStream = null;
            if (response != null)
            {
                var result = response.Content.ReadAsStreamAsync().ContinueWith(t => { responseStream = t.Result; });
                result.Wait();


                // Content-Encoding is compared by exact value; any other encoding is read as it
                // is.
                if (response.Content.Headers.ContentEncoding.Contains("gzip"))
                    responseStream = new GZipStream(responseStream, CompressionMode.Decompress);
                else if (response.Content.Headers.ContentEncoding.Contains("deflate"))
                    responseStream = new DeflateStream(responseStream, CompressionMode.Decompress);

                using (StreamReader rd = new StreamReader(responseStream))
                {
                    responseFromServer = rd.ReadToEnd();
                }
            }
            // Error bodies, such as SOAP faults, are still returned alongside cStat -6.
            if (response.IsSuccessStatusCode)
            {
                cStat = 1001;
                msgResultado = "Requisição processada pelo webservice.";
            }
            else
            {
                cStat = -6;
                msgResultado = "Erro de comunicação com o webservice. (" + response.ReasonPhrase + ")";
            }


            return responseFromServer;
        }
    }
}
