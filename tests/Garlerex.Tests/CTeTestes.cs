/*
 * Exercises the CT-e service classes up to their first refusal. Each test calls an entry point
 * with the shared LICENCA and expects false, an empty result or a rejected XML, then checks the
 * message and status code. xUnit builds a new instance per test, so the constructor's Iniciar call
 * runs before every case. Input XML is written with Arquivo or placed under Pasta. Several tests
 * also assert that no output file appears, showing that the refusal comes before anything is
 * written.
 */
using System.IO;
using System.Xml.Linq;
using Garlerex.Servicos.CTe;
using Xunit;
using static Garlerex.Tests.Ambiente;

namespace Garlerex.Tests
{
    public class CTeTestes
    {
        /// <summary>
        /// Minimal CT-e carrying only the environment type and issuer CNPJ; J1 and J2 show it is
        /// enough to get past file reading and reach the license refusal.
        /// </summary>
        private const string CTE = "<CTe><infCte><ide><tpAmb>2</tpAmb></ide><emit><CNPJ>11222333000181</CNPJ></emit></infCte></CTe>";

        public CTeTestes()
        {
            Iniciar();
        }

        [Fact]
        public void J1_EnviarCTe_ParaNaLicencaOuNaValidacao()
        {
            string recibo, msg, dh, dados;
            int cdRetorno;
            // With a real file and the shared license, the call must fail with the CTeLibrary
            // license refusal and status -10.
            Assert.False(new Enviar().EnviarCTe(Arquivo(CTE), "SP", out recibo, "", "", "", "", LICENCA, out msg, out cdRetorno, out dh, "4.00", out dados, true, null));
            Assert.Equal(Recusa("CTeEnviar: ", "CTeLibrary"), msg);
            Assert.Equal(-10, cdRetorno);

            // An empty file path is caught by parameter validation; StartsWith is used because
            // only the start of the message is pinned.
            Assert.False(new Enviar().EnviarCTe("", "SP", out recibo, "", "", "", "", LICENCA, out msg, out cdRetorno, out dh, "4.00", out dados, true, ""));
            Assert.StartsWith("CTeEnviar:o parâmetro 'sArquivoXML' é obrigatório.", msg);
        }

        [Fact]
        public void J2_EnviarCTeGTVe_ParaNaLicencaOuNaValidacao()
        {
            string dados, retWS, msg, assinado, prot, dProt;
            int cStat;
            string origem = Arquivo(CTE);
            // The destination sits beside the source file, so the second call below can reuse the
            // source path as destination.
            string destino = Path.Combine(Path.GetDirectoryName(origem), "gtve.xml");
            Assert.False(new EnviarGTVe().EnviarCTeGTVe("SP", "4.00", "", out dados, out retWS, out cStat, out msg, out assinado, out prot, out dProt, "", "", "", LICENCA, origem, destino));
            Assert.Equal(Recusa("CTeGTVeEnviar: ", "CTeLibrary"), msg);
            // The GTV-e output file must not exist after a license refusal.
            Assert.False(File.Exists(destino));

            // Passing the source path as destination must be turned away with a message saying the
            // two cannot be the same.
            Assert.False(new EnviarGTVe().EnviarCTeGTVe("SP", "4.00", "", out dados, out retWS, out cStat, out msg, out assinado, out prot, out dProt, "", "", "", LICENCA, origem, origem));
            Assert.Contains("não pode ser o mesmo", msg);
        }

        [Fact]
        public void J3_CTeEnviarIE_EscreveARecusaNoXml_ComOCNPJDaChave()
        {
            string destino = Path.Combine(Pasta(), "ie.xml");
            string parametros = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Param><siglaWS>SP</siglaWS><tipoAmbiente>2</tipoAmbiente><versao>4.00</versao>" +
                "<arquivoDestino>" + destino + "</arquivoDestino><chaveCTe>" + CHAVE_CTE + "</chaveCTe><protocoloCTe>135260000000001</protocoloCTe><tpMotivo>1</tpMotivo>" +
                "<chavesNFeEntrega>" + CHAVE_NFE + "</chavesNFeEntrega><licenca>" + LICENCA + "</licenca></Param>";
            // Keep the untouched parameter XML, because CTeEnviarIE overwrites parametros by ref
            // with its result XML.
            string entrada = parametros;
            Assert.False(new EnviarIE().CTeEnviarIE(ref parametros));
            // The ref string comes back as XML whose cStat and msgResultado children carry the
            // outcome: here -10 and the refusal built with an empty prefix.
            XElement ret = XElement.Parse(parametros);
            Assert.Equal("-10", (string)ret.Element("cStat"));
            Assert.Equal(Recusa("", "CTeLibrary"), (string)ret.Element("msgResultado"));

            // Quebra de linha depois da declaração, e sem o arquivo de destino: a recusa também chega.
            foreach (string variante in new[] { entrada.Replace("?><Param>", "?>\n<Param>"), entrada.Replace("<arquivoDestino>" + destino + "</arquivoDestino>", "") })
            {
                // Both variants, a newline after the declaration and no arquivoDestino element,
                // must still parse and reach the license refusal with -10.
                parametros = variante;
                Assert.False(new EnviarIE().CTeEnviarIE(ref parametros));
                Assert.Equal("-10", (string)XElement.Parse(parametros).Element("cStat"));
            }

            // Motive 4 with the short justification "curta" yields -8 instead of the license code
            // -10, so this input is stopped before the license refusal.
            parametros = entrada.Replace("<tpMotivo>1</tpMotivo>", "<tpMotivo>4</tpMotivo><xJustMotivo>curta</xJustMotivo>");
            Assert.False(new EnviarIE().CTeEnviarIE(ref parametros));
            Assert.Equal("-8", (string)XElement.Parse(parametros).Element("cStat"));
        }

        [Fact]
        public void J4_EnviarOsCTeGTV_ChegaARecusaDoSubstituto()
        {
            string protocolo, dados, retWS, msg, nProt, dProt;
            int cStat;
            string destino = Path.Combine(Pasta(), "gtv.xml");
            Assert.False(new EnviarOSGTV().EnviarOsCTeGTV(out protocolo, "SP", 2, "", "4.00", out dados, out retWS, out cStat, out msg, CHAVE_CTE, 1,
                "2026-12-14T10:00:00-03:00", out nProt, out dProt, "", "", "", LICENCA, "<infGTV><nDoc>1</nDoc></infGTV>", destino));
            // Status 27 with an EnviaInfGTV message means the license server's reply refused it;
            // the protocol stays empty and no GTV file is written.
            Assert.Equal(27, cStat);
            Assert.StartsWith("EnviaInfGTV: licença recusada pelo servidor de licenças.", msg);
            Assert.Equal("", protocolo);
            Assert.False(File.Exists(destino));
        }

        [Fact]
        public void J5_EnviarPrestDesacordoCTe_ParaNaLicenca()
        {
            string dados, retWS, msg, nProt, dh;
            int cStat;
            string ret = new EnviarPrestDesacordo().EnviarPrestDesacordoCTe("SP", 2, "", "4.00", Path.Combine(Pasta(), "desacordo.xml"), out dados, out retWS, out cStat, out msg,
                CHAVE_CTE, "11.222.333/0001-81", "Serviço não foi prestado conforme contratado.", "2026-12-14T10:00:00-03:00", out nProt, out dh, "", "", "", LICENCA);
            // This entry point returns a string, and an empty return with cStat -10 is the refusal
            // outcome; the CNPJ is passed formatted with dots, slash and dash.
            Assert.Equal("", ret);
            Assert.Equal(-10, cStat);
            Assert.Equal(Recusa("CTeEnviarPrestDesacordo ", "CTeLibrary"), msg);
        }
    }
}
