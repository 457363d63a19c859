/*
 * Unit checks for the shared helpers: CNPJ/CPF normalisation, tag lookup inside fragments, SOAP
 * envelope removal, schema validation, endpoint rewriting, license validation and an IBPT lookup
 * that gets no reply. Several tests set the process-wide variable named by
 * EnderecoWS.VARIAVEL_URL_WS. EnderecoWS.Ajustar rewrites service addresses from that variable, so
 * the value a test sets decides where the later calls in that test connect.
 */
using System;
using System.IO;
using System.Xml;
using Garlerex.Servicos.NFe;
using Garlerex.Util;
using Xunit;
using static Garlerex.Tests.Ambiente;

namespace Garlerex.Tests
{
    public class RegrasTestes
    {
        private string msg;
        private int cStat;

        public RegrasTestes()
        {
            Iniciar();
        }

        /// <summary>
        /// Valid documents come back as digits only, and a wrong check digit gives "". Input of
        /// another length, such as 12-345, is returned stripped to 12345.
        /// </summary>
        [Theory]
        [InlineData("11.222.333/0001-81", "11222333000181")]
        [InlineData("11222333000182", "")]
        [InlineData("11222333000191", "")]
        [InlineData("529.982.247-25", "52998224725")]
        [InlineData("52998224715", "")]
        [InlineData("52998224724", "")]
        [InlineData("12-345", "12345")]
        public void TratarCNPJCPF_ConfereOsDigitosVerificadores(string documento, string esperado)
        {
            Assert.Equal(esperado, TrataDados.TratarCNPJCPF(documento));
        }

        [Fact]
        public void BuscaConteudoTag_NoFragmento_ComAtributos_ESoDentroDoPai()
        {
            // A pipe-separated list of two Nfse elements, where the first carries attributes; the
            // lookup must return the first match, 7.
            string lsNFSe = "<Nfse versao=\"2.03\"><InfNfse Id=\"N7\"><Numero>7</Numero><CodigoVerificacao>AB1</CodigoVerificacao></InfNfse></Nfse>|<Nfse><InfNfse><Numero>8</Numero></InfNfse></Nfse>|";
            Assert.Equal("7", ManipulaXML.BuscaConteudoTag(lsNFSe, "Numero", "InfNfse"));
            Assert.Equal("AB1", ManipulaXML.BuscaConteudoTag(lsNFSe, "CodigoVerificacao", "InfNfse"));
            // Searching for Numero must not stop at NumeroLote, which begins with the same
            // letters.
            Assert.Equal("9", ManipulaXML.BuscaConteudoTag("<r><NumeroLote>3</NumeroLote><Numero>9</Numero></r>", "Numero", "r"));
            // The search stays inside the named parent: x within b gives 2. With b empty the
            // result is "", even though an x follows b.
            Assert.Equal("2", ManipulaXML.BuscaConteudoTag("<a><x>1</x></a><b><x>2</x></b>", "x", "b"));
            Assert.Equal("", ManipulaXML.BuscaConteudoTag("<a><x>1</x></a><b></b><x>3</x>", "x", "b"));
            // A parent tag that never occurs gives an empty result.
            Assert.Equal("", ManipulaXML.BuscaConteudoTag(lsNFSe, "Numero", "Confirmacao"));
        }

        /// <summary>
        /// Four envelope shapes: escaped text, CDATA with its own declaration, an inline element,
        /// and another prefix with return in place of OpResult. Each must yield Resp with text 5.
        /// </summary>
        [Theory]
        [InlineData("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><OpResponse xmlns=\"http://tempuri.org/\"><OpResult>&lt;Resp xmlns=\"urn:x\"&gt;&lt;Numero&gt;5&lt;/Numero&gt;&lt;/Resp&gt;</OpResult></OpResponse></s:Body></s:Envelope>")]
        [InlineData("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><OpResponse><OpResult><![CDATA[<?xml version=\"1.0\" encoding=\"utf-8\"?><Resp><Numero>5</Numero></Resp>]]></OpResult></OpResponse></s:Body></s:Envelope>")]
        [InlineData("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><OpResponse><OpResult><Resp xmlns=\"urn:x\"><Numero>5</Numero></Resp></OpResult></OpResponse></s:Body></s:Envelope>")]
        [InlineData("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body><ns:opResponse xmlns:ns=\"http://nfse.abrasf.org.br\"><return>&lt;Resp&gt;&lt;Numero&gt;5&lt;/Numero&gt;&lt;/Resp&gt;</return></ns:opResponse></soapenv:Body></soapenv:Envelope>")]
        public void RemoveEnvelope_DevolveOXmlDaResposta(string resposta)
        {
            XmlDocument doc = new XmlDocument();
            // The result must load as a standalone XML document, so escaping, CDATA and the
            // wrapper elements have to be gone.
            doc.LoadXml(ManipulaXML.RemoveEnvelope(resposta, "OpResult"));
            Assert.Equal("Resp", doc.DocumentElement.LocalName);
            Assert.Equal("5", doc.DocumentElement.InnerText);
        }

        [Fact]
        public void ValidaXMLSchema_RecusaLoteForaDoSchema_ESchemaAusente()
        {
            string schema = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NFSe_Util", "NFSe_Schemas", "2.03", "nfse_v2-03-2016.xsd");
            string lote = File.ReadAllText(Lote());
            // Validation against the 2.03 schema passes on the signed lot; msg is the assertion
            // text so a failure shows the schema error.
            Assert.True(ManipulaXML.ValidaXMLSchema(schema, "http://www.abrasf.org.br/nfse.xsd", Assinar(lote), out msg, out cStat), msg);

            // Removing QuantidadeRps makes validation fail with -3 and a message mentioning
            // ListaRps.
            Assert.False(ManipulaXML.ValidaXMLSchema(schema, "http://www.abrasf.org.br/nfse.xsd", lote.Replace("<QuantidadeRps>1</QuantidadeRps>", ""), out msg, out cStat));
            Assert.Equal(-3, cStat);
            Assert.Contains("ListaRps", msg);

            // A schema path that does not exist gives -9 rather than a validation error.
            Assert.False(ManipulaXML.ValidaXMLSchema(schema + ".x", "http://www.abrasf.org.br/nfse.xsd", lote, out msg, out cStat));
            Assert.Equal(-9, cStat);
        }

        [Fact]
        public void EnderecoWS_TrocaServidorEPorta_MantendoCaminhoEConsulta()
        {
            // With the variable set, Ajustar takes scheme, host and port from it and keeps path
            // and query unchanged, including %20; the https address therefore becomes http on port
            // 8091.
            Environment.SetEnvironmentVariable(EnderecoWS.VARIAVEL_URL_WS, "http://127.0.0.1:8091");
            Assert.Equal("http://127.0.0.1:8091/nfse.portal.integracao/Services.svc", EnderecoWS.Ajustar("http://200.159.89.202:8091/nfse.portal.integracao/Services.svc"));
            Assert.Equal("http://127.0.0.1:8091/api/v1/produtos?token=a%20b&uf=SP", EnderecoWS.Ajustar("https://apidoni.ibpt.org.br/api/v1/produtos?token=a%20b&uf=SP"));

            // Clearing the variable makes Ajustar return the address unchanged.
            Environment.SetEnvironmentVariable(EnderecoWS.VARIAVEL_URL_WS, null);
            Assert.Equal("https://tributario.bauru.sp.gov.br/services/Abrasf23", EnderecoWS.Ajustar("https://tributario.bauru.sp.gov.br/services/Abrasf23"));
        }

        [Fact]
        public void ValidarLicenca_RecusaVazia_RecusaDoServico_ESemResposta()
        {
            // An empty license gives -1.
            Assert.False(ValidaLicenca.ValidarLicenca("", 1, ValidaLicenca.Produto.NFSeLibrary, out msg, out cStat, false, CNPJ));
            Assert.Equal(-1, cStat);

            // The document 00000000000001 is refused with -10 and the refusal message built for
            // that document.
            Assert.False(ValidaLicenca.ValidarLicenca(LICENCA, 2, ValidaLicenca.Produto.CTeLibrary, out msg, out cStat, true, "00000000000001"));
            Assert.Equal(-10, cStat);
            Assert.Equal(Recusa("", "CTeLibrary", "00000000000001"), msg);

            // Pointing the service address at the port from PortaLivre leaves no server to answer,
            // which gives -2.
            Environment.SetEnvironmentVariable(EnderecoWS.VARIAVEL_URL_WS, "http://127.0.0.1:" + PortaLivre());
            Assert.False(ValidaLicenca.ValidarLicenca(LICENCA, 1, ValidaLicenca.Produto.NFeLibrary, out msg, out cStat, false, CNPJ));
            Assert.Equal(-2, cStat);
        }

        [Fact]
        public void ConsultarIBPT_SemResposta_DepoisDasTentativas()
        {
            string ret;
            Environment.SetEnvironmentVariable(EnderecoWS.VARIAVEL_URL_WS, "http://127.0.0.1:" + PortaLivre());
            // With no server on the port, ConsultarIBPT fails with -6, a message saying the IBPT
            // webservice did not respond, and an empty ret.
            Assert.False(new BuscarCargaTributariaIBPTProduto(1).ConsultarIBPT("TOKEN", CNPJ, "22021000", "SP", "", "", "", "1.00", "", out ret, out cStat, out msg, 3));
            Assert.Equal(-6, cStat);
            Assert.StartsWith("Webservice do IBPT não respondeu.", msg);
            Assert.Equal("", ret);
        }
    }
}
