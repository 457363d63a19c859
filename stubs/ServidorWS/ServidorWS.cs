// Substituto dos webservices que a Garlerex chama e que não estão disponíveis aqui: os webservices
// ABRASF 2.03 de NFS-e das prefeituras 3550407 e 3506003 (Bauru), o serviço de licenças
// (FuncoesRemotas) e a API do IBPT. Servidor HTTP em 127.0.0.1, na porta informada; cada resposta
// é calculada a partir da requisição recebida, e o que foi enviado fica em memória.
// Uso: mono ServidorWS.exe 8091 e depois GARLEREX_URL_WS=http://127.0.0.1:8091
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace ServidorWS
{
    public class ServidorWS
    {
        private const string NS_ABRASF = "http://www.abrasf.org.br/nfse.xsd";

        private readonly HttpListener listener = new HttpListener();
        private readonly object trava = new object();
        // Por prefeitura: lotes pelo protocolo e NFS-e pelo número.
        private readonly Dictionary<string, Dictionary<string, List<Nfse>>> lotes = new Dictionary<string, Dictionary<string, List<Nfse>>>();
        /// <summary>
        /// The lotes and notes exist only in these in-memory dictionaries, so stopping this program
        /// loses every NFS-e issued through it, unlike a prefecture's service, which keeps the
        /// notes it has issued.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Nfse>> notas = new Dictionary<string, Dictionary<string, Nfse>>();
        private int sequencia;

        private class Nfse
        {
            public string Numero, CodigoVerificacao, DataEmissao, Rps, DataCancelamento;
        }

        public static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 8091;
            ServidorWS servidor = new ServidorWS(porta);
            Console.WriteLine("ServidorWS (substituto) em http://127.0.0.1:" + porta + "/ - Ctrl+C encerra.");
            Thread.Sleep(Timeout.Infinite);
        }

        public ServidorWS(int porta)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            listener.Start();
            new Thread(Atender) { IsBackground = true }.Start();
        }

        private void Atender()
        {
            while (listener.IsListening)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                int status = 200;
                string resposta;
                string tipo = "text/xml; charset=utf-8";
                try
                {
                    string corpo;
                    using (StreamReader leitor = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                        corpo = leitor.ReadToEnd();
                    string caminho = contexto.Request.Url.AbsolutePath;
                    if (contexto.Request.HttpMethod == "GET" && caminho.StartsWith("/api/v1/"))
                    {
                        tipo = "application/xml; charset=utf-8";
                        resposta = ConsultarIBPT(caminho, contexto.Request.QueryString, out status);
                    }
                    else
                        resposta = Soap(caminho, (contexto.Request.Headers["SOAPAction"] ?? "").Trim('"'), corpo, out status);
                }
                catch (Exception ex)
                {
                    status = 500;
                    resposta = Envelope("<soapenv:Fault><faultcode>soapenv:Server</faultcode><faultstring>" + SecurityElement.Escape(ex.Message) + "</faultstring></soapenv:Fault>");
                }

                byte[] bytes = Encoding.UTF8.GetBytes(resposta);
                contexto.Response.StatusCode = status;
                contexto.Response.ContentType = tipo;
                contexto.Response.ContentLength64 = bytes.Length;
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        private static string Envelope(string body)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>" + body + "</soapenv:Body></soapenv:Envelope>";
        }

        private static XmlElement Elemento(XmlNode no, string nome)
        {
            return no == null ? null : (no.NodeType == XmlNodeType.Document ? ((XmlDocument)no).DocumentElement : no)
                .SelectSingleNode("descendant-or-self::*[local-name()='" + nome + "']") as XmlElement;
        }

        private static string Texto(XmlNode no, string nome)
        {
            XmlElement e = Elemento(no, nome);
            return e == null ? "" : e.InnerText.Trim();
        }

        private string Soap(string caminho, string acao, string corpo, out int status)
        {
            status = 200;
            XmlDocument envelope = new XmlDocument();
            envelope.LoadXml(corpo);
            string operacao = acao.Substring(acao.LastIndexOf('/') + 1);

            if (operacao == "ValidarLicenca")
            {
                // O serviço de licenças sempre recusa.
                return Envelope("<ValidarLicencaResponse xmlns=\"http://tempuri.org/\"><ValidarLicencaResult>-10</ValidarLicencaResult><msgResultado>" +
                    SecurityElement.Escape("licença recusada pelo serviço de licenças para o CNPJ " + Texto(envelope, "CNPJ") + " no produto " + Texto(envelope, "produto") + ".") +
                    "</msgResultado></ValidarLicencaResponse>");
            }

            string municipio = caminho.EndsWith("/Services.svc", StringComparison.OrdinalIgnoreCase) ? "3550407"
                : caminho.EndsWith("/services/Abrasf23", StringComparison.OrdinalIgnoreCase) ? "3506003" : null;
            string xmlEnvio = Texto(envelope, municipio == "3550407" ? "xmlEnvio" : "xml");
            XmlDocument requisicao = new XmlDocument();
            string resposta;
            string nomeResultado;
            try
            {
                requisicao.LoadXml(xmlEnvio);
            }
            catch (XmlException ex)
            {
                requisicao = null;
                xmlEnvio = ex.Message;
            }

            lock (trava)
            {
                switch (municipio == null ? "" : operacao.ToLowerInvariant())
                {
                    case "recepcionarloterps":
                        nomeResultado = "RecepcionarLoteRpsResult";
                        resposta = requisicao == null ? Erro("EnviarLoteRpsResposta", "X01", "XML da requisição não é válido: " + xmlEnvio) : ReceberLote(municipio, requisicao, false);
                        break;
                    case "enviarloterpssincrono":
                        nomeResultado = "EnviarLoteRpsSincronoResult";
                        resposta = requisicao == null ? Erro("EnviarLoteRpsSincronoResposta", "X01", "XML da requisição não é válido: " + xmlEnvio) : ReceberLote(municipio, requisicao, true);
                        break;
                    case "consultarloterps":
                        nomeResultado = "ConsultarLoteRpsResult";
                        resposta = ConsultarLote(municipio, requisicao);
                        break;
                    case "cancelarnfse":
                        nomeResultado = "CancelarNfseResult";
                        resposta = Cancelar(municipio, requisicao);
                        break;
                    case "consultarnfseservicoprestado":
                        nomeResultado = "ConsultarNfseResult";
                        resposta = ConsultarNfse(municipio, requisicao);
                        break;
                    default:
                        status = 500;
                        return Envelope("<soapenv:Fault><faultcode>soapenv:Client</faultcode><faultstring>" + SecurityElement.Escape("Operação não suportada: " + caminho + " " + acao) + "</faultstring></soapenv:Fault>");
                }
            }

            if (municipio == "3550407")
                return Envelope("<" + operacao + "Response xmlns=\"http://tempuri.org/\"><" + nomeResultado + ">" + SecurityElement.Escape(resposta) + "</" + nomeResultado + "></" + operacao + "Response>");
            return Envelope("<ns:" + operacao + "Response xmlns:ns=\"http://nfse.abrasf.org.br\"><return>" + SecurityElement.Escape(resposta) + "</return></ns:" + operacao + "Response>");
        }

        private static string Erro(string raiz, string codigo, string mensagem)
        {
            return "<" + raiz + " xmlns=\"" + NS_ABRASF + "\"><ListaMensagemRetorno><MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" +
                SecurityElement.Escape(mensagem) + "</Mensagem><Correcao>Verifique a requisição enviada.</Correcao></MensagemRetorno></ListaMensagemRetorno></" + raiz + ">";
        }

        private static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        private static string CompNfse(Nfse nota)
        {
            // The NFS-e built here holds only its number, verification code, issue date and the
            // Rps as sent, and carries no signature of the prefecture, which a real NFS-e does.
            return "<CompNfse><Nfse versao=\"2.03\"><InfNfse Id=\"NFSe" + nota.Numero + "\"><Numero>" + nota.Numero + "</Numero><CodigoVerificacao>" + nota.CodigoVerificacao +
                "</CodigoVerificacao><DataEmissao>" + nota.DataEmissao + "</DataEmissao><DeclaracaoPrestacaoServico>" + nota.Rps + "</DeclaracaoPrestacaoServico></InfNfse></Nfse>" +
                (nota.DataCancelamento == null ? "" : "<NfseCancelamento><Confirmacao><DataHora>" + nota.DataCancelamento + "</DataHora></Confirmacao></NfseCancelamento>") + "</CompNfse>";
        }

        /// <summary>
        /// Recebe o lote: dá a ele um protocolo e a data atual, e a cada Rps um número de NFS-e e um
        /// código de verificação.
        /// </summary>
        private string ReceberLote(string municipio, XmlDocument requisicao, bool sincrono)
        {
            string raiz = sincrono ? "EnviarLoteRpsSincronoResposta" : "EnviarLoteRpsResposta";
            // Neither the lote's signature nor its schema, Prestador or Rps contents are checked
            // here: any lote with at least one Rps gets a protocol and NFS-e numbers, whereas the
            // prefectures' ABRASF services reject a lote that fails their validation.
            List<XmlElement> listaRps = requisicao.SelectNodes("//*[local-name()='ListaRps']/*[local-name()='Rps']").Cast<XmlElement>().ToList();
            if (listaRps.Count == 0)
                return Erro(raiz, "X02", "O lote não contém nenhum Rps.");

            if (!lotes.ContainsKey(municipio))
            {
                lotes[municipio] = new Dictionary<string, List<Nfse>>();
                notas[municipio] = new Dictionary<string, Nfse>();
            }
            string data = Agora();
            string protocolo = DateTime.Now.ToString("yyyyMMdd") + (++sequencia).ToString("D6");
            List<Nfse> lote = new List<Nfse>();
            foreach (XmlElement rps in listaRps)
            {
                Nfse nota = new Nfse { Numero = (++sequencia).ToString(), DataEmissao = data, Rps = rps.InnerXml };
                using (SHA1 sha1 = SHA1.Create())
                    nota.CodigoVerificacao = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(protocolo + nota.Numero + nota.Rps))).Replace("-", "").Substring(0, 9);
                lote.Add(nota);
                notas[municipio][nota.Numero] = nota;
            }
            lotes[municipio][protocolo] = lote;

            return "<" + raiz + " xmlns=\"" + NS_ABRASF + "\"><NumeroLote>" + Texto(requisicao, "NumeroLote") + "</NumeroLote><DataRecebimento>" + data +
                "</DataRecebimento><Protocolo>" + protocolo + "</Protocolo>" + (sincrono ? "<ListaNfse>" + string.Concat(lote.Select(CompNfse)) + "</ListaNfse>" : "") + "</" + raiz + ">";
        }

        private string ConsultarLote(string municipio, XmlDocument requisicao)
        {
            string protocolo = Texto(requisicao, "Protocolo");
            List<Nfse> lote = null;
            if (!lotes.ContainsKey(municipio) || !lotes[municipio].TryGetValue(protocolo, out lote))
                return Erro("ConsultarLoteRpsResposta", "X03", "Protocolo (" + protocolo + ") não localizado.");
            // The lote is always reported as situation 4, processed without errors, from the first
            // query on, while a prefecture's asynchronous reception can still answer that the lote
            // has not been processed yet.
            return "<ConsultarLoteRpsResposta xmlns=\"" + NS_ABRASF + "\"><SituacaoLoteRps>4</SituacaoLoteRps><ListaNfse>" + string.Concat(lote.Select(CompNfse)) + "</ListaNfse></ConsultarLoteRpsResposta>";
        }

        private Nfse Nota(string municipio, string numero)
        {
            Nfse nota = null;
            if (notas.ContainsKey(municipio))
                notas[municipio].TryGetValue(numero, out nota);
            return nota;
        }

        private string Cancelar(string municipio, XmlDocument requisicao)
        {
            // Only the note's Numero is read; the Prestador, municipality code and cancellation
            // code of the request are never compared, so any request can cancel any note issued
            // here, unlike the prefectures' services, which check them.
            string numero = Texto(Elemento(requisicao, "IdentificacaoNfse"), "Numero");
            Nfse nota = Nota(municipio, numero);
            if (nota == null)
                return Erro("CancelarNfseResposta", "X04", "NFS-e (" + numero + ") não localizada.");
            if (nota.DataCancelamento != null)
                return Erro("CancelarNfseResposta", "X05", "NFS-e (" + numero + ") já está cancelada.");
            nota.DataCancelamento = Agora();
            return "<CancelarNfseResposta xmlns=\"" + NS_ABRASF + "\"><RetCancelamento><NfseCancelamento><Confirmacao><DataHora>" + nota.DataCancelamento +
                "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
        }

        private string ConsultarNfse(string municipio, XmlDocument requisicao)
        {
            // Only NumeroNfse selects the note, and at most one note comes back, whereas the real
            // query can also filter by period or Tomador and return several notes.
            string numero = Texto(requisicao, "NumeroNfse");
            Nfse nota = Nota(municipio, numero);
            if (nota == null)
                return Erro("ConsultarNfseServicoPrestadoResposta", "X04", "NFS-e (" + numero + ") não localizada.");
            return "<ConsultarNfseServicoPrestadoResposta xmlns=\"" + NS_ABRASF + "\"><ListaNfse>" + CompNfse(nota) + "</ListaNfse></ConsultarNfseServicoPrestadoResposta>";
        }

        // Alíquotas aproximadas (nacional, estadual, importado, municipal) por tipo, código e UF.
        private static readonly Dictionary<string, decimal[]> aliquotas = new Dictionary<string, decimal[]>
        {
            { "produtos|22021000|SP", new[] { 15.20m, 18.00m, 19.35m, 0m } },
            { "produtos|22021000|RJ", new[] { 15.20m, 20.00m, 19.35m, 0m } },
            { "produtos|84713012|SP", new[] { 12.40m, 7.00m, 16.10m, 0m } },
            { "servicos|0107|SP", new[] { 13.45m, 0m, 15.45m, 2.90m } },
        };

        private static string ConsultarIBPT(string caminho, System.Collections.Specialized.NameValueCollection consulta, out int status)
        {
            string tipo = caminho.Substring("/api/v1/".Length).Trim('/');
            string codigo = consulta["codigo"] ?? "";
            string uf = (consulta["uf"] ?? "").ToUpperInvariant();
            decimal[] aliquota;
            decimal valor;
            // Any non-empty token is accepted here, while the real IBPT API checks the token it
            // receives.
            if (string.IsNullOrEmpty(consulta["token"]))
            {
                status = 401;
                return "<Erro><Mensagem>Token não informado.</Mensagem></Erro>";
            }
            // Only the four type, code and UF combinations in aliquotas are known, with fixed
            // rates, and anything else gives 404, while the IBPT tables cover every NCM code and
            // every UF.
            if (!aliquotas.TryGetValue(tipo + "|" + codigo + "|" + uf, out aliquota))
            {
                status = 404;
                return "<Erro><Mensagem>" + SecurityElement.Escape("Código " + codigo + " não localizado para a UF " + uf + ".") + "</Mensagem></Erro>";
            }
            decimal.TryParse(consulta["valor"], NumberStyles.Number, CultureInfo.InvariantCulture, out valor);
            status = 200;
            string[] nomes = { "Nacional", "Estadual", "Importado", "Municipal" };
            StringBuilder xml = new StringBuilder("<RetornoIBPT><Codigo>" + SecurityElement.Escape(codigo) + "</Codigo><UF>" + uf + "</UF><EX>" + SecurityElement.Escape(consulta["ex"] ?? "") +
                "</EX><Valor>" + valor.ToString("0.00", CultureInfo.InvariantCulture) + "</Valor>");
            for (int i = 0; i < nomes.Length; i++)
                xml.Append("<" + nomes[i] + ">" + aliquota[i].ToString("0.00", CultureInfo.InvariantCulture) + "</" + nomes[i] + "><ValorTributo" + nomes[i] + ">" +
                    Math.Round(valor * aliquota[i] / 100, 2).ToString("0.00", CultureInfo.InvariantCulture) + "</ValorTributo" + nomes[i] + ">");
            return xml.Append("</RetornoIBPT>").ToString();
        }
    }
}
