/*
 * Dispatches NFS-e operations by municipality code: only 3550407 and 3506003 (Bauru) are handled,
 * and any other code gets cStat -8 and an empty result. On the 3550407 branch each method picks
 * the test or production URL from tpAmbiente. It then wraps the caller's XML in a SOAP envelope
 * via CriaEnvelopeSoap, loads the certificate with PegaCertRepositorX509Store and posts through
 * Requisicao.SendRequest, whose outs become msgResultado and cStat. Bauru cancel, batch reception
 * and batch query go through the Abrasf23 client built by ConfigWSBauru, which sends the raw XML
 * without attaching the certificate. Every network path first sets
 * ServicePointManager.SecurityProtocol, a process-wide static, to TLS 1.2.
 */
using System;
using Garlerex;
using Garlerex.Servicos.NFSe.ABRASF2_03;
using Garlerex.WSBauruSP;
using Garlerex.Servicos.NFe;
using System.Net;
using System.Web;

namespace Garlerex.Servicos.NFSe.ABRASF2_03
{
    /// <summary>
    /// Holds no fields; each call builds its own envelope builder, request and client objects, so
    /// nothing is carried between calls.
    /// </summary>
    class Servicos
    {
        /// <summary>
        /// Returns the webservice XML; cStat starts at -9999 and is overwritten by the request (0
        /// for Bauru), -1 without certificate, -5 for a bad environment, -8 for an unsupported city.
        /// </summary>
        internal string NFSeCancelaNFSe(string cdMunicipio, string XML, out string msgResultado, out int cStat, string certificado, string versaoDados, int tpAmbiente, string proxy, string usuario, string senha, string licencaDll)
        {
            cStat = -9999;
            msgResultado = "";
            // O XML retornado pelo Webservice.
            string retXml = "";
            // Verifica se informou o certificado.
            if (string.IsNullOrEmpty(certificado))
            {
                // Checked before the city code, so even an unsupported code reports -1 when the
                // certificate name is empty.
                cStat = -1;
                msgResultado = "Obrigatório informar o certificado digital.";
                return "";
            }
            else
            {
                string nomeMetodo = "";
                string URLWebServices = "";
                
                // Enviando mensagem SOAP para o Webservice.
                switch (cdMunicipio)
                {
                    case "3550407":
                        nomeMetodo = "http://tempuri.org/INFSEGeracao/CancelarNfse";
                        URLWebServices = "";
                        // tpAmbiente must equal one of the two GarlerexDLL.tpAmb constants;
                        // anything else ends at -5 before the protocol setting is touched.
                        if (tpAmbiente == GarlerexDLL.tpAmb.HOMOLOGACAO)
                        {
                            URLWebServices = "http://200.159.89.202:8091/NFSe.Portal.Integracao.Teste/Services.svc";
                        }
                        else if (tpAmbiente == GarlerexDLL.tpAmb.PRODUCAO)
                        {
                            URLWebServices = "http://200.159.89.202:8091/nfse.portal.integracao/Services.svc";
                        }
                        else
                        {
                            cStat = -5;
                            msgResultado = "parâmetro iTpAmbiente inválido.";
                            return "";
                        }

                        // Assigning rather than OR-ing leaves TLS 1.2 as the only enabled protocol
                        // for the whole process, not just for this request.
                        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        msgResultado = "";
                        //Monta o envelope..
                        Garlerex.Servicos.NFSe.ABRASF2_03.CriaEnvelopeSoap criaEnvelopeSoap = new CriaEnvelopeSoap();
                        // versaoDados fills both version parameters of the envelope builder, so
                        // the two always carry the same value.
                        string stringXMLEnviar = criaEnvelopeSoap.CriarEnvelopeSoapCancelarNFSe(XML, versaoDados, versaoDados);
                        //Envia o XML. 
                        Requisicao requisicao = new Requisicao();

                        int cStatInteiro = 0;

                        // Looks up the certificate named by the caller; SendRequest below receives
                        // it with the envelope and replaces msgResultado and cStat with its own
                        // outcome.
                        System.Security.Cryptography.X509Certificates.X509Certificate2 certValido = Garlerex.Util.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStatInteiro, certificado);
                        retXml = requisicao.SendRequest(URLWebServices, nomeMetodo, certValido, stringXMLEnviar, out msgResultado, out cStat, proxy, usuario, senha);
                        break;
                    case "3506003": //Prefeitura de Bauru
                        
                        // ConfigWSBauru returns null for an environment other than 1 or 2.
                        WSBauruSP.Abrasf23 ws = ConfigWSBauru(proxy, usuario, senha, tpAmbiente);
                        if (ws == null)
                        {
                            cStat = -5;
                            msgResultado = "parâmetro iTpAmbiente inválido.";
                            return "";
                        }
                        retXml = ws.cancelarNfse(XML);
                        // cStat is forced to 0 once cancelarNfse returns, whatever the response
                        // contains; the caller must read the returned XML for the real outcome.
                        cStat = 0;
                        break;
                    // retXml keeps its empty initial value, so an unsupported code returns an
                    // empty string together with -8.
                    default:
                        msgResultado = "Munícípio (" + cdMunicipio + ") não é suportado.";
                        cStat = -8;
                        break;
                }

                return retXml;
            }
        }

        /// <summary>
        /// Sends an RPS batch. cStat starts at 0 here, so the Bauru branch, which never sets it,
        /// reports 0 whenever recepcionarLoteRps returns. Only WebException is caught and turned
        /// into -6; any other exception escapes to the caller.
        /// </summary>
        internal string NFSerecepcaoRps(string cdMunicipio, string XML, out string msgResultado, out int cStat, string certificado, string versaoDados, int tpAmbiente, string proxy, string usuario, string senha, string licencaDll)
        {
            cStat = 0;
            msgResultado = "";
            //XML retornado pelo Webservice.
            string retXml = "";
            //Verifica se informou o certificado.
            if (string.IsNullOrEmpty(certificado))
            {
                cStat = -1;
                msgResultado = "Obrigatório informar o certificado digital.";
                return "";
            }
            else
            {
                try
                {
                    string nomeMetodo = "";
                    string URLWebServices = "";
                    //Enviando mensagem SOAP para o Webservice.
                    switch (cdMunicipio)
                    {
                        case "3550407":
                            // Same flow as the cancel method, but with the RecepcionarLoteRps SOAP
                            // action and the envelope from CriarEnvelopeSoapRecepciona.
                            nomeMetodo = "http://tempuri.org/INFSEGeracao/RecepcionarLoteRps";
                            URLWebServices = "";
                            if (tpAmbiente == GarlerexDLL.tpAmb.HOMOLOGACAO)
                            {
                                URLWebServices = "http://200.159.89.202:8091/NFSe.Portal.Integracao.Teste/Services.svc";
                            }
                            else if (tpAmbiente == GarlerexDLL.tpAmb.PRODUCAO)
                            {
                                URLWebServices = "http://200.159.89.202:8091/nfse.portal.integracao/Services.svc";
                            }
                            else
                            {
                                cStat = -5;
                                msgResultado = "parâmetro iTpAmbiente inválido.";
                                return "";
                            }

                            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                            msgResultado = "";
                            //Monta o envelope..
                            Garlerex.Servicos.NFSe.ABRASF2_03.CriaEnvelopeSoap enviaEnvelope = new CriaEnvelopeSoap();
                            string stringXMLEnviar = enviaEnvelope.CriarEnvelopeSoapRecepciona(XML, versaoDados, versaoDados);
                            //Envia o XML.
                            Garlerex.Servicos.NFSe.ABRASF2_03.Requisicao requisicao = new Requisicao();

                            int cStatInteiro = 0;

                            System.Security.Cryptography.X509Certificates.X509Certificate2 certValido = Garlerex.Util.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStatInteiro, certificado);
                            retXml = requisicao.SendRequest(URLWebServices, nomeMetodo, certValido, stringXMLEnviar, out msgResultado, out cStat, proxy, usuario, senha);
                            break;
                        case "3506003": //Prefeitura de Bauru
                            

                            WSBauruSP.Abrasf23 ws = ConfigWSBauru(proxy, usuario, senha, tpAmbiente);
                            if (ws == null)
                            {
                                cStat = -5;
                                msgResultado = "parâmetro iTpAmbiente inválido.";
                                return "";
                            }
                            // cStat keeps the 0 set on entry; the Bauru response is returned
                            // exactly as received.
                            retXml = ws.recepcionarLoteRps(XML);

                            break;
                        default:
                            msgResultado = "Munícípio (" + cdMunicipio + ") não é suportado.";
                            cStat = -8;
                            break;
                    }
                }
                catch (WebException ex)
                {
                    // A WebException from either call lands here; the failed call never assigned
                    // retXml, so the caller gets an empty string with -6.
                    msgResultado = ex.Message + ". Webservice não respondeu.";
                    cStat = -6;
                }

                return retXml;
            }

        }
        /// <summary>
        /// Synchronous RPS batch, handled only for 3550407. Unlike the two methods above, an empty
        /// certificate name is not rejected; the lookup runs first, before the city code is
        /// examined.
        /// </summary>
        internal string NFSerecepcaoRpsSincrono(string cdMunicipio, string XML, out string msgResultado, out int cStat, out string retSoapEnviadaWs, string versao, int tpAmbiente, string proxy, string usuario, string senha, string certificado)
        {
            retSoapEnviadaWs = "";
            msgResultado = "Erro não inexperado.";
            cStat = -9999;

            // O XML retornado pelo Webservice.
            string retXml = "";
            string nomeMetodo = "";
            string URLWebServices = "";

            int cStatInteiro = 0;

            CriaEnvelopeSoap criaEnvelopeSoap = null;
            Requisicao requisicao = null;

            System.Security.Cryptography.X509Certificates.X509Certificate2 certValido = Garlerex.Util.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStatInteiro, certificado);


            switch (cdMunicipio)
            {
                case "3550407":
                    nomeMetodo = "http://tempuri.org/INFSEGeracao/EnviarLoteRpsSincrono";
                    if (tpAmbiente == GarlerexDLL.tpAmb.HOMOLOGACAO)
                    {
                        URLWebServices = "http://200.159.89.202:8091/NFSe.Portal.Integracao.Teste/Services.svc";
                    }
                    else if (tpAmbiente == GarlerexDLL.tpAmb.PRODUCAO)
                    {
                        URLWebServices = "http://200.159.89.202:8091/nfse.portal.integracao/Services.svc";
                    }
                    else
                    {
                        cStat = -5;
                        msgResultado = "parâmetro iTpAmbiente inválido.";
                        return "";
                    }

                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    msgResultado = "";
                    //Monta o envelope..
                    criaEnvelopeSoap = new CriaEnvelopeSoap();
                    // The envelope is stored in the out parameter and that same string is posted,
                    // so the caller sees exactly what was sent; on the -5 and -8 paths it stays
                    // empty.
                    retSoapEnviadaWs = criaEnvelopeSoap.CriarEnvelopeSoapEnviarLoteRpsSincrono(XML, versao, versao);
                    //Envia o XML. 
                    requisicao = new Requisicao();
                    retXml = requisicao.SendRequest(URLWebServices, nomeMetodo, certValido, retSoapEnviadaWs, out msgResultado, out cStat, proxy, usuario, senha);
                    break;
                default:
                    msgResultado = "Munícípio (" + cdMunicipio + ") não é suportado.";
                    cStat = -8;
                    break;
            } //fim Switch de busca de metodo


            // The -5 and -8 paths overwrite -9999, so cStat can still be -9999 here only if
            // SendRequest itself reported it; the response is then dropped.
            if (cStat == -9999)
                return "";
            else
                return retXml;
        }

        /// <summary>
        /// Queries services provided. This is the only method where Bauru also takes the SOAP path
        /// instead of the Abrasf23 client; the switch only picks the action and URL. Note that the
        /// outs come in the order cStat, then msgResultado. Any exception becomes -6 with its
        /// message.
        /// </summary>
        internal string ConsultarNfseServicoPrestado(string cdMunicipio, string certificado, int tpAmbiente,
            string XMLConsulta, string versaoDados, out int cStat, out string msgResultado, string proxy,
            string usuario, string senha, string licenca)

        {
            msgResultado = "Erro não inexperado.";
            cStat = -9999;
            string retXml = "";
            try
            {
                string nomeMetodo = null;

                string URLWebServices = null;


                switch (cdMunicipio)
                {
                    case "3550407":
                        nomeMetodo = "http://tempuri.org/INFSEConsultas/ConsultarNfseServicoPrestado";
                        if (tpAmbiente == GarlerexDLL.tpAmb.HOMOLOGACAO)
                        {
                            URLWebServices = "http://200.159.89.202:8091/NFSe.Portal.Integracao.Teste/Services.svc";
                        }
                        else if (tpAmbiente == GarlerexDLL.tpAmb.PRODUCAO)
                        {
                            URLWebServices = "http://200.159.89.202:8091/nfse.portal.integracao/Services.svc";
                        }
                        else
                        {
                            cStat = -5;
                            msgResultado = "parâmetro iTpAmbiente inválido.";
                            return retXml;
                        }
                        break;

                    case "3506003":
                        nomeMetodo = "http://nfse.abrasf.org.br/Abrasf23/consultarNfseServicoPrestado";
                        if (tpAmbiente == GarlerexDLL.tpAmb.HOMOLOGACAO)
                        {
                            URLWebServices = "https://homologacao.siltecnologia.com.br/tbbauru/services/Abrasf23";
                        }
                        else if (tpAmbiente == GarlerexDLL.tpAmb.PRODUCAO)
                        {
                            URLWebServices = "https://tributario.bauru.sp.gov.br/services/Abrasf23";
                        }
                        else
                        {
                            cStat = -5;
                            msgResultado = "parâmetro iTpAmbiente inválido.";
                            return retXml;
                        }
                        break;
                    default:
                        msgResultado = "Munícípio (" + cdMunicipio + ") não é suportado.";
                        cStat = -8;
                        // Returning here skips the shared send code below, which needs nomeMetodo
                        // and URLWebServices to be set.
                        return retXml;
                }
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                msgResultado = "";

                CriaEnvelopeSoap criaEnvelopeSoap = new CriaEnvelopeSoap();
                // cdMunicipio is passed to the envelope builder, so the envelope can differ
                // between the two cities even though the send step is shared.
                string stringXMLEnviar = criaEnvelopeSoap.CriarEnvelopeSoapConsultarNfseServicoPrestado(XMLConsulta, cdMunicipio, versaoDados, versaoDados);
                System.Security.Cryptography.X509Certificates.X509Certificate2 certValido = Garlerex.Util.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, certificado);
                Requisicao requisicao = new Requisicao();
                // Unless an exception occurs, the final cStat and msgResultado are SendRequest's.
                retXml = requisicao.SendRequest(URLWebServices, nomeMetodo, certValido, stringXMLEnviar, out msgResultado, out cStat, proxy, usuario, senha);
            }
            catch (Exception ex)
            {
                // -6 covers every exception type here, not only network failures; retXml stays
                // empty.
                cStat = -6;
                msgResultado = ex.Message;
            }
            return retXml;
        }

        /// <summary>
        /// Queries an RPS batch. For 3550407 cStat is SendRequest's status; for Bauru it is the
        /// integer in SituacaoLoteRps, so the two branches report on different scales.
        /// </summary>
        internal string ConsultarRPS(string cdMunicipio, string certificado, int tpAmbiente,
            string XMLConsulta, string versaoDados, out int cStat, out string msgResultado, string proxy,
            string usuario, string senha, string licenca)

        {
            msgResultado = "Erro não inexperado.";
            cStat = -9999;
            string retXml = "";
            try
            {
                string nomeMetodo = null;
                string URLWebServices = null;
                switch (cdMunicipio)
                {
                    case "3550407":
                        nomeMetodo = "http://tempuri.org/INFSEConsultas/ConsultarLoteRps";
                        URLWebServices = "";
                        if (tpAmbiente == GarlerexDLL.tpAmb.HOMOLOGACAO)
                        {
                            URLWebServices = "http://200.159.89.202:8091/NFSe.Portal.Integracao.Teste/Services.svc";
                        }
                        else if (tpAmbiente == GarlerexDLL.tpAmb.PRODUCAO)
                        {
                            URLWebServices = "http://200.159.89.202:8091/nfse.portal.integracao/Services.svc";
                        }
                        else
                        {
                            cStat = -5;
                            msgResultado = "parâmetro iTpAmbiente inválido.";
                            return retXml;
                        }

                        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        msgResultado = "";

                        CriaEnvelopeSoap criaEnvelopeSoap = new CriaEnvelopeSoap();
                        string stringXMLEnviar = criaEnvelopeSoap.CriarEnvelopeSoapConsulta(XMLConsulta, versaoDados, versaoDados);
                        System.Security.Cryptography.X509Certificates.X509Certificate2 certValido = Garlerex.Util.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, certificado);
                        Requisicao requisicao = new Requisicao();
                        retXml = requisicao.SendRequest(URLWebServices, nomeMetodo, certValido, stringXMLEnviar, out msgResultado, out cStat, proxy, usuario, senha);
                        break;
                    case "3506003":
                        WSBauruSP.Abrasf23 ws = ConfigWSBauru(proxy, usuario, senha, tpAmbiente);
                        if (ws == null)
                        {
                            cStat = -5;
                            msgResultado = "parâmetro iTpAmbiente inválido.";
                            return retXml;
                        }
                        retXml = ws.consultarLoteRps(XMLConsulta);
                        // Example: a response with SituacaoLoteRps 4 gives cStat 4. If the tag
                        // content is not an integer, int.Parse throws and the catch below turns it
                        // into -6.
                        cStat = int.Parse(Util.ManipulaXML.BuscaConteudoTag(retXml, "SituacaoLoteRps", "ConsultarLoteRpsResposta"));//situacao referente ao lote, não da nota 
                        // Only the Mensagem inside MensagemRetorno is read; when it is empty, the
                        // fixed success text is used instead.
                        msgResultado = Util.ManipulaXML.BuscaConteudoTag(retXml, "Mensagem", "MensagemRetorno");
                        if (string.IsNullOrEmpty(msgResultado))
                            msgResultado = "Webservice consumido com sucesso.";

                        break;
                    default:
                        msgResultado = "Munícípio (" + cdMunicipio + ") não é suportado.";
                        cStat = -8;
                        break;
                }

            }
            catch (Exception ex)
            {
                // Besides transport errors, -6 here also covers a failed parse of the Bauru lot
                // situation.
                cStat = -6;
                msgResultado = ex.Message;
            }
            return retXml;
        }

        /// <summary>
        /// Builds the Bauru proxy client; returns null when tpAmbiente is neither 1 nor 2, which
        /// callers report as cStat -5.
        /// </summary>
        private WSBauruSP.Abrasf23 ConfigWSBauru(string proxy, string usuario, string senha, int tpAmbiente)
        {

            //antes de consumir o WS, forçar o uso do TLS 1.2, necessário para WSs mais recentes
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            //criando uma instancia do webservice remoto
            WSBauruSP.Abrasf23 ws = new WSBauruSP.Abrasf23();
            // An empty proxy leaves the client's default proxy handling alone. WebProxy is built
            // with bypassOnLocal true, so local addresses skip the proxy.
            if (!string.IsNullOrEmpty(proxy))
            {
                //a proxy deve ser informada no formato IP:PORTA
                System.Net.WebProxy wbp = new System.Net.WebProxy(proxy, true);
                // Credentials are attached only when a user name is given; an empty senha is
                // passed as it is.
                if (!string.IsNullOrEmpty(usuario))
                {
                    //passado o usuario e senha de autenticação da proxy, sendo necessário os parametros proxy e usuario 
                    //no formato correto.
                    wbp.Credentials = new System.Net.NetworkCredential(usuario, senha);
                }
                ws.Proxy = wbp;
            }

            /**Acrescenta 5 minutos para timeout **/
            ws.Timeout = 300000;

            // The client, the TLS setting and the proxy are all set up before the environment is
            // checked, so an invalid tpAmbiente still changes the process-wide protocol.
            if (tpAmbiente == GarlerexDLL.tpAmb.HOMOLOGACAO)
            {
                ws.Url = "https://homologacao.siltecnologia.com.br/tbbauru/services/Abrasf23";
            }
            else if (tpAmbiente == GarlerexDLL.tpAmb.PRODUCAO)
            {
                ws.Url = "https://tributario.bauru.sp.gov.br/services/Abrasf23";
            }
            else
            {
                // Dropping the client makes every caller return -5 without sending anything.
                ws = null;
            }
            return ws;
        }

    } //fim da classe
}//fim do namespace
