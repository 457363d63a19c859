/*
 * Exercises the ABRASF 2.03 NFS-e classes in two stages. Each wrapper is first called with the
 * shared license and must stop at the license refusal. The Servicos methods are then called
 * directly to issue, query and cancel notes, and the extracted response payloads are checked tag
 * by tag with ManipulaXML.BuscaConteudoTag. The out targets are shared instance fields, and the
 * ConsultarNfse helper writes cStat and msg into them too, so a later cStat assertion reads
 * whichever call ran last. Theories run with two municipality codes that answer with different
 * status codes and differ in signing.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Garlerex.Servicos.NFSe;
using Garlerex.Servicos.NFSe.ABRASF2_03;
using Garlerex.Util;
using NFSe_DLL.Servicos.NFSe.ABRASF2_03;
using Xunit;
using static Garlerex.Tests.Ambiente;
using ServicosNFSe = Garlerex.Servicos.NFSe.ABRASF2_03.Servicos;

namespace Garlerex.Tests
{
    public class NFSeTestes
    {
        /// <summary>
        /// Shared out targets reused by every call in a test; the class is recreated per test, so
        /// nothing carries over between tests.
        /// </summary>
        private string msg, enviado, resposta, lista, situacao, numero, codigo, listaNFSe, alertas, tx, rx;
        private int cStat;

        public NFSeTestes()
        {
            Iniciar();
        }

        [Fact]
        public void J10_GerarLoteRPSV203_GeraOLoteValido_ERecusaProvedor()
        {
            // The file named by Lote("7") must hold the lot header elements in this exact order,
            // up to the opening of the first RPS declaration.
            string lote = File.ReadAllText(Lote("7"));
            Assert.Contains("<NumeroLote>7</NumeroLote><CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj><InscricaoMunicipal>12345</InscricaoMunicipal><QuantidadeRps>1</QuantidadeRps><ListaRps><Rps><InfDeclaracaoPrestacaoServico", lote);

            string cert = CERTIFICADO, xml, msgGrav;
            int cStatGrav;
            string destino = Path.Combine(Pasta(), "lote.xml");
            // Provider ABC is unsupported and gives -5 with the code echoed in the message; no lot
            // file is written.
            Assert.False(new GeraLoteRPSV203().GerarLoteRPSV203("3550407", Arquivo(RPS), "ABC", ref cert, destino, "7", out xml, out msg, out cStat, out msgGrav, out cStatGrav));
            Assert.Equal(-5, cStat);
            Assert.Equal("NFSeGeraLoteRPSv2: provedor informado não é suportado (ABC).", msg);
            Assert.False(File.Exists(destino));

            // Only the lot number differs from the successful call below, so "L7" is what produces
            // -3 here.
            Assert.False(new GeraLoteRPSV203().GerarLoteRPSV203("3550407", Arquivo(RPS), "SIL", ref cert, destino, "L7", out xml, out msg, out cStat, out msgGrav, out cStatGrav));
            Assert.Equal(-3, cStat);

            // Um RPS que começa pela declaração XML também vira lote.
            Assert.True(new GeraLoteRPSV203().GerarLoteRPSV203("3550407", Arquivo("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + RPS), "SIL", ref cert, destino, "7", out xml, out msg, out cStat, out msgGrav, out cStatGrav), msg);
        }

        [Theory]
        [InlineData("3550407")]
        [InlineData("3506003")]
        public void J11_ConsultarLoteRPS203_ParaNaLicenca_EAtrasDelaConsultaOLote(string municipio)
        {
            // With the shared license the wrapper must stop at the NFSeLibrary refusal before any
            // lot query.
            Assert.False(new ConsultaLoteRPS203().ConsultarLoteRPS203(municipio, CERTIFICADO, 2, out enviado, out cStat, out msg, CNPJ, "12345", "1", out lista, out situacao,
                out numero, out codigo, "2.03", out resposta, "", "", "", LICENCA));
            Assert.Equal(Recusa("NFSeConsultaLoteRPS_V2: ", "NFSeLibrary"), msg);

            string protocolo;
            // EmitirNFSe returns the note number, which must not be empty, and hands back the
            // protocol used in the lot query below.
            Assert.NotEqual("", EmitirNFSe(municipio, out protocolo));
            // The {0} placeholder receives the protocol through string.Format, so the same
            // template serves the found and not-found queries.
            string consulta = "<ConsultarLoteRpsEnvio><Prestador><CpfCnpj><Cnpj>" + CNPJ + "</Cnpj></CpfCnpj></Prestador><Protocolo>{0}</Protocolo></ConsultarLoteRpsEnvio>";
            string ret = new ServicosNFSe().ConsultarRPS(municipio, CERTIFICADO, 2, string.Format(consulta, protocolo), "2.03", out cStat, out msg, "", "", "", LICENCA);
            // The same successful query reports status 4 for 3506003 and 1001 for the other
            // municipality.
            Assert.Equal(municipio == "3506003" ? 4 : 1001, cStat);
            // Resposta pulls out the ConsultarLoteRpsResult payload; after emission the lot
            // situation must read 4.
            Assert.Equal("4", ManipulaXML.BuscaConteudoTag(Resposta(ret, "ConsultarLoteRpsResult"), "SituacaoLoteRps", "ConsultarLoteRpsResposta"));

            // An unknown protocol, 999, is answered with a MensagemRetorno text naming it rather
            // than with an empty payload.
            ret = new ServicosNFSe().ConsultarRPS(municipio, CERTIFICADO, 2, string.Format(consulta, "999"), "2.03", out cStat, out msg, "", "", "", LICENCA);
            Assert.Equal("Protocolo (999) não localizado.", ManipulaXML.BuscaConteudoTag(Resposta(ret, "ConsultarLoteRpsResult"), "Mensagem", "MensagemRetorno"));
        }

        [Theory]
        [InlineData("3550407")]
        [InlineData("3506003")]
        public void J12_ConsultarNfseServicoPrestado203_ParaNaLicenca_EAtrasDelaConsultaANota(string municipio)
        {
            string dhCancelamento;
            Assert.False(new ConsultaNfseServicoPrestado203().ConsultarNfseServicoPrestado203(municipio, CERTIFICADO, 2, out enviado, out cStat, out msg, CNPJ, "12345",
                out lista, out listaNFSe, out dhCancelamento, "1", out codigo, "2.03", out resposta, "", "", "", LICENCA));
            Assert.Equal(Recusa("NFSeConsultaLoteRPS_V2: ", "NFSeLibrary"), msg);

            string protocolo;
            string nota = EmitirNFSe(municipio, out protocolo);
            // ConsultarNfse writes the shared cStat, so the 1001 check below applies to this
            // query.
            string ret = ConsultarNfse(municipio, nota);
            Assert.Equal(1001, cStat);
            Assert.Equal(nota, ManipulaXML.BuscaConteudoTag(ret, "Numero", "InfNfse"));
            // The verification code is exactly 9 characters, and a note that has not been
            // cancelled has no Confirmacao DataHora.
            Assert.Equal(9, ManipulaXML.BuscaConteudoTag(ret, "CodigoVerificacao", "InfNfse").Length);
            Assert.Equal("", ManipulaXML.BuscaConteudoTag(ret, "DataHora", "Confirmacao"));

            // Note number 0 is not found, and this is reported in MensagemRetorno.
            Assert.Equal("NFS-e (0) não localizada.", ManipulaXML.BuscaConteudoTag(ConsultarNfse(municipio, "0"), "Mensagem", "MensagemRetorno"));
        }

        /// <summary>
        /// Builds a query by note number for page 1, sends it through Servicos and returns the
        /// ConsultarNfseResult payload; it overwrites the shared cStat and msg.
        /// </summary>
        private string ConsultarNfse(string municipio, string nota)
        {
            string consulta = "<ConsultarNfseServicoPrestadoEnvio><Prestador><CpfCnpj><Cnpj>" + CNPJ + "</Cnpj></CpfCnpj></Prestador><NumeroNfse>" + nota + "</NumeroNfse><Pagina>1</Pagina></ConsultarNfseServicoPrestadoEnvio>";
            return Resposta(new ServicosNFSe().ConsultarNfseServicoPrestado(municipio, CERTIFICADO, 2, consulta, "2.03", out cStat, out msg, "", "", "", LICENCA), "ConsultarNfseResult");
        }

        [Fact]
        public void J13_ConsultarSituacaoLoteRPS_ParaNaValidacaoOuNaLicenca()
        {
            string nrLote;
            var consulta = new ConsultaSituacaoLoteRPS();
            // A lot path that does not exist gives a not-found message quoting that path.
            Assert.False(consulta.ConsultarSituacaoLoteRPS("3550407", CERTIFICADO, 2, "2.03", out enviado, "/nao/existe.xml", out resposta, out cStat, out msg, CNPJ, "12345", "1",
                out nrLote, out situacao, out lista, "", "", "", LICENCA));
            Assert.Equal("NFSeConsultaSituacaoLoteRPS: Arquivo /nao/existe.xml não localizado!", msg);

            // With an existing lot, an empty certificate and a formatted CNPJ, the call still
            // reaches the license refusal and sets -10.
            Assert.False(consulta.ConsultarSituacaoLoteRPS("3550407", "", 2, "2.03", out enviado, Lote(), out resposta, out cStat, out msg, "11.222.333/0001-81", "12345", "1",
                out nrLote, out situacao, out lista, "", "", "", LICENCA));
            Assert.Equal(Recusa("NFSeConsultaSituacaoLoteRPS: ", "NFSeLibrary"), msg);
            Assert.Equal(-10, cStat);
        }

        [Fact]
        public void J14_GerarNFSeEnvioV2_ChegaARecusaDoSubstituto()
        {
            // Wraps the RPS in GerarNfseEnvio and writes it to a file; the response file is placed
            // beside it.
            string entrada = Arquivo("<GerarNfseEnvio>" + RPS + "</GerarNfseEnvio>");
            string destino = Path.Combine(Path.GetDirectoryName(entrada), "resposta.xml");
            // Even with an empty certificate, the call gets as far as the license server's reply:
            // return "", status 27, and no response file.
            string ret = new GeraNFSeEnvioV2().GerarNFSeEnvioV2("3550407", "", 2, "2.03", entrada, destino, out cStat, out msg, out listaNFSe, out alertas, out lista, out tx, out rx, "", "", "", LICENCA);
            Assert.Equal("", ret);
            Assert.Equal(27, cStat);
            Assert.StartsWith("GerarNFSeEnvio_v2: licença recusada pelo servidor de licenças.", msg);
            Assert.False(File.Exists(destino));
        }

        [Fact]
        public void J15_ConsultarNFSeServicoTomado_DevolveARecusaNoXml()
        {
            // The template's {0} is the provider document, filled three times below with a
            // formatted, a plain and a wrongly checked CNPJ.
            string parametros = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Param><CdMunicipio>3550407</CdMunicipio><TipoAmbiente>2</TipoAmbiente><Versao>2.03</Versao>" +
                "<CNPJCPFConsulente>" + CNPJ + "</CNPJCPFConsulente><CNPJCPFPrestador>{0}</CNPJCPFPrestador><DataInicialEmissao>2026-12-01</DataInicialEmissao><Pagina>1</Pagina>" +
                "<Licenca>" + LICENCA + "</Licenca></Param>";
            string xml = string.Format(parametros, "11.222.333/0001-81");
            // The method returns an empty string and rewrites xml by ref. The new XML keeps input
            // fields such as DataInicialEmissao and adds cStat and MsgResultado.
            Assert.Equal("", new ConsultaNFSeServicoTomado().ConsultarNFSeServicoTomado(ref xml));
            XElement ret = XElement.Parse(xml);
            Assert.Equal("-10", (string)ret.Element("cStat"));
            Assert.Equal(Recusa("NFSeConsultarServicoTomado: ", "NFSeLibrary"), (string)ret.Element("MsgResultado"));
            Assert.Equal("2026-12-01", (string)ret.Element("DataInicialEmissao"));

            // Com quebra de linha depois da declaração, e a própria saída (sem declaração) de volta.
            xml = string.Format(parametros, CNPJ).Replace("?><Param>", "?>\r\n<Param>");
            for (int i = 0; i < 2; i++)
            {
                new ConsultaNFSeServicoTomado().ConsultarNFSeServicoTomado(ref xml);
                Assert.Equal(Recusa("NFSeConsultarServicoTomado: ", "NFSeLibrary"), (string)XElement.Parse(xml).Element("MsgResultado"));
            }

            // A CNPJ ending 182 fails the check digit and gives -1 with a validity message instead
            // of the license refusal.
            xml = string.Format(parametros, "11222333000182");
            new ConsultaNFSeServicoTomado().ConsultarNFSeServicoTomado(ref xml);
            ret = XElement.Parse(xml);
            Assert.Equal("-1", (string)ret.Element("cStat"));
            Assert.Equal("NFSeConsultarServicoTomado: o CNPJ/CPF do prestador não é válido.", (string)ret.Element("MsgResultado"));
        }

        [Theory]
        [InlineData("3550407")]
        [InlineData("3506003")]
        public void J16_CancelarNFSe203_ParaNaLicenca_EAtrasDelaCancelaANota(string municipio)
        {
            string dhCancelamento;
            // The wrapper must stop at the NFSeLibrary refusal before attempting any cancellation.
            Assert.False(new CancelaNFSe203().CancelarNFSe203(municipio, CERTIFICADO, 2, out enviado, out cStat, out msg, CNPJ, "12345", "1", "1", "2.03",
                out resposta, out dhCancelamento, out lista, "", "", "", LICENCA));
            Assert.Equal(Recusa("NFSeCancelarNFSe_V2: ", "NFSeLibrary"), msg);

            string protocolo;
            string nota = EmitirNFSe(municipio, out protocolo);
            string pedido = "<CancelarNfseEnvio><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + nota + "</Numero><CpfCnpj><Cnpj>" + CNPJ + "</Cnpj></CpfCnpj>" +
                "<CodigoMunicipio>" + municipio + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>1</CodigoCancelamento></InfPedidoCancelamento></Pedido></CancelarNfseEnvio>";
            // Only 3506003 gets the cancellation request signed with Assinar before sending.
            if (municipio == "3506003")
                pedido = Assinar(pedido);
            string ret = Resposta(new ServicosNFSe().NFSeCancelaNFSe(municipio, pedido, out msg, out cStat, CERTIFICADO, "2.03", 2, "", "", "", LICENCA), "CancelarNfseResult");
            // Status is 0 for 3506003 and 1001 for the other municipality.
            Assert.Equal(municipio == "3506003" ? 0 : 1001, cStat);
            string dataHora = ManipulaXML.BuscaConteudoTag(ret, "DataHora", "Confirmacao");
            // Only the first 10 characters of the confirmation time, the date, are compared with
            // today's yyyy-MM-dd.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), dataHora.Substring(0, 10));
            // A later query of the same note must show the identical timestamp, so the
            // cancellation is stored and not only echoed.
            Assert.Equal(dataHora, ManipulaXML.BuscaConteudoTag(ConsultarNfse(municipio, nota), "DataHora", "Confirmacao"));

            // Cancelling the same note a second time is answered with an already-cancelled message
            // naming the note.
            ret = Resposta(new ServicosNFSe().NFSeCancelaNFSe(municipio, pedido, out msg, out cStat, CERTIFICADO, "2.03", 2, "", "", "", LICENCA), "CancelarNfseResult");
            Assert.Equal("NFS-e (" + nota + ") já está cancelada.", ManipulaXML.BuscaConteudoTag(ret, "Mensagem", "MensagemRetorno"));
        }

        [Theory]
        [InlineData("3550407", 1001)]
        [InlineData("3506003", 0)]
        public void J17_EnviarLoteRPSv203Assinc_ParaNaLicenca_EAtrasDelaEnviaOLote(string municipio, int cStatEnvio)
        {
            string nrLote, dtRecebimento, protocolo, msgGravacao;
            int cStatGravacao;
            string pathLote = Lote();
            // On refusal this wrapper returns an empty string; the expected prefix carries two
            // spaces after the colon.
            Assert.Equal("", new EnviaLoteRPSv203().EnviarLoteRPSv203Assinc(municipio, CERTIFICADO, 2, "2.03", pathLote, Path.Combine(Pasta(), "ret.xml"), out cStat, out msg, CNPJ,
                out nrLote, out dtRecebimento, out protocolo, out lista, out msgGravacao, out cStatGravacao, "", "", "", LICENCA));
            Assert.Equal(Recusa("NFSeEnviaLoteRPSv203:  ", "NFSeLibrary"), msg);

            // EnviarLote sets cStat, which must equal the theory's value: 1001 or 0 depending on
            // municipality.
            string ret = EnviarLote(municipio, out cStat);
            Assert.Equal(cStatEnvio, cStat);
            Assert.Equal("1", ManipulaXML.BuscaConteudoTag(ret, "NumeroLote", "EnviarLoteRpsResposta"));
            // The receipt date is compared on its first 10 characters against today.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), ManipulaXML.BuscaConteudoTag(ret, "DataRecebimento", "EnviarLoteRpsResposta").Substring(0, 10));
            Assert.NotEqual("", ManipulaXML.BuscaConteudoTag(ret, "Protocolo", "EnviarLoteRpsResposta"));
        }

        [Fact]
        public void J18_EnviarLoteRPSv203Sincrono_ParaNaLicenca_EAtrasDelaEmiteANota()
        {
            string nrNFSe, dtReceb, prot, lsMsgRetLote, soapEnviada, soapRecebida;
            int cdGrav;
            Assert.False(new EnviaLoteRPSv203Sincrono().EnviarLoteRPSv203Sincrono("3550407", CERTIFICADO, 2, "2.03", Lote(), out enviado, out cStat, out msg, CNPJ, out nrNFSe,
                out dtReceb, out prot, out listaNFSe, out lista, out alertas, out lsMsgRetLote, out soapEnviada, out soapRecebida, out cdGrav, "", "", "", LICENCA));
            // The expected prefix here also carries two spaces after the colon.
            Assert.Equal(Recusa("NFSeEnviaLoteRPSSincrono_V2:  ", "NFSeLibrary"), msg);

            // The lot root is renamed to the synchronous request element and then signed, because
            // the sent document must match that operation.
            string lote = Assinar(File.ReadAllText(Lote()).Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio"));
            // In this Servicos call the certificate is the last argument, not the second, and
            // soapEnviada receives the SOAP request that was built.
            string ret = Resposta(new ServicosNFSe().NFSerecepcaoRpsSincrono("3550407", lote, out msg, out cStat, out soapEnviada, "2.03", 2, "", "", "", CERTIFICADO), "EnviarLoteRpsSincronoResult");
            Assert.Equal(1001, cStat);
            Assert.Contains("<tem:EnviarLoteRpsSincrono>", soapEnviada);
            // The issued note number must be digits only, and the service value must be written as
            // 100.00.
            Assert.Matches("^[0-9]+$", ManipulaXML.BuscaConteudoTag(ret, "Numero", "InfNfse"));
            Assert.Contains("<ValorServicos>100.00</ValorServicos>", ret);

            // The same signed lot sent for 3506003 gives -8.
            new ServicosNFSe().NFSerecepcaoRpsSincrono("3506003", lote, out msg, out cStat, out soapEnviada, "2.03", 2, "", "", "", CERTIFICADO);
            Assert.Equal(-8, cStat);
        }
    }
}
