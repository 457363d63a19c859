using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Garlerex.Servicos.NFSe.ABRASF2_03;
using ServicosNFSe = Garlerex.Servicos.NFSe.ABRASF2_03.Servicos;
using Garlerex.Util;
using Xunit;

// Os testes mudam a variável de ambiente GARLEREX_URL_WS, então rodam um de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garlerex.Tests
{
    /// <summary>
    /// O que os testes compartilham: o servidor substituto (stubs/ServidorWS) numa porta livre de
    /// 127.0.0.1, com GARLEREX_URL_WS apontando para ele, e os dados de entrada.
    /// </summary>
    internal static class Ambiente
    {
        internal const string LICENCA = "LICENCA-DE-TESTE";
        internal const string CNPJ = "11222333000181";
        internal const string CERTIFICADO = "GARLEREX TESTE:11222333000181";
        internal const string CHAVE_CTE = "35261211222333000181570010000001231123456789";
        internal const string CHAVE_NFE = "35261211222333000181550010000004561123456780";
        internal const string RPS = "<InfDeclaracaoPrestacaoServico Id=\"RPS1\"><Rps><IdentificacaoRps><Numero>1</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>" +
            "<DataEmissao>2026-12-14</DataEmissao><Status>1</Status></Rps><Competencia>2026-12-14</Competencia><Servico><Valores><ValorServicos>100.00</ValorServicos></Valores>" +
            "<Discriminacao>Suporte técnico</Discriminacao></Servico><Prestador><CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj><InscricaoMunicipal>12345</InscricaoMunicipal></Prestador></InfDeclaracaoPrestacaoServico>";

        private static ServidorWS.ServidorWS servidor;
        internal static string UrlWS;

        internal static void Iniciar()
        {
            if (servidor == null)
            {
                // O AppDomain dos testes do xunit tem a ApplicationBase sem a barra final, então o
                // Path.GetDirectoryName(BaseDirectory) das classes aponta para a pasta acima; o
                // schema é copiado também para lá.
                string schema = Path.Combine("NFSe_Util", "NFSe_Schemas", "2.03", "nfse_v2-03-2016.xsd");
                string destino = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), schema);
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, schema), destino, true);

                int porta = PortaLivre();
                servidor = new ServidorWS.ServidorWS(porta);
                UrlWS = "http://127.0.0.1:" + porta;
            }
            Environment.SetEnvironmentVariable(EnderecoWS.VARIAVEL_URL_WS, UrlWS);
        }

        internal static int PortaLivre()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porta;
        }

        internal static string Pasta()
        {
            string pasta = Path.Combine(Path.GetTempPath(), "garlerex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        internal static string Arquivo(string conteudo, string nome = "entrada.xml")
        {
            string path = Path.Combine(Pasta(), nome);
            File.WriteAllText(path, conteudo);
            return path;
        }

        /// <summary>
        /// A mensagem de recusa do serviço de licenças substituto, com o prefixo do chamador.
        /// </summary>
        internal static string Recusa(string prefixo, string produto, string cnpj = CNPJ)
        {
            return prefixo + "licença recusada pelo serviço de licenças para o CNPJ " + cnpj + " no produto " + produto + ".";
        }

        /// <summary>
        /// Um lote de RPS gerado por GeraLoteRPSV203 a partir do RPS de teste, e o seu caminho.
        /// </summary>
        internal static string Lote(string lote = "1")
        {
            string cert = "", xml, msg, msgGrav;
            int cStat, cStatGrav;
            string pathLote = Path.Combine(Pasta(), "lote.xml");
            Assert.True(new GeraLoteRPSV203().GerarLoteRPSV203("3550407", Arquivo(RPS, "rps.xml"), "SIL", ref cert, pathLote, lote, out xml, out msg, out cStat, out msgGrav, out cStatGrav), msg);
            return pathLote;
        }

        internal static string Assinar(string xml)
        {
            int cStat;
            string msg;
            string assinado = new NFSe_Util.Util().Assinar(xml, "", "", CERTIFICADO, out cStat, out msg);
            Assert.Equal(5300, cStat);
            return assinado;
        }

        /// <summary>
        /// A resposta sem o envelope SOAP, como os TrataRetorno das classes fazem.
        /// </summary>
        internal static string Resposta(string xml, string tagResult)
        {
            return xml.IndexOf("Envelope") > -1 ? ManipulaXML.RemoveEnvelope(xml, tagResult) : xml;
        }

        /// <summary>
        /// Envia o lote assinado pela recepção assíncrona da prefeitura e devolve a resposta.
        /// </summary>
        internal static string EnviarLote(string cdMunicipio, out int cStat)
        {
            string msg;
            string ret = new ServicosNFSe().NFSerecepcaoRps(cdMunicipio, Assinar(File.ReadAllText(Lote())), out msg, out cStat, CERTIFICADO, "2.03", 2, "", "", "", LICENCA);
            return Resposta(ret, "RecepcionarLoteRpsResult");
        }

        /// <summary>
        /// Envia um lote e devolve o protocolo e o número da NFS-e que o servidor deu ao Rps.
        /// </summary>
        internal static string EmitirNFSe(string cdMunicipio, out string protocolo)
        {
            int cStat;
            protocolo = ManipulaXML.BuscaConteudoTag(EnviarLote(cdMunicipio, out cStat), "Protocolo", "EnviarLoteRpsResposta");
            string msg;
            string consulta = "<ConsultarLoteRpsEnvio><Prestador><CpfCnpj><Cnpj>" + CNPJ + "</Cnpj></CpfCnpj></Prestador><Protocolo>" + protocolo + "</Protocolo></ConsultarLoteRpsEnvio>";
            string ret = new ServicosNFSe().ConsultarRPS(cdMunicipio, CERTIFICADO, 2, consulta, "2.03", out cStat, out msg, "", "", "", LICENCA);
            return ManipulaXML.BuscaConteudoTag(Resposta(ret, "ConsultarLoteRpsResult"), "Numero", "InfNfse");
        }
    }
}
