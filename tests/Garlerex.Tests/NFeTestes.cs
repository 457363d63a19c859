/*
 * Covers three NF-e event classes and the IBPT tax lookup. Each event test first checks the
 * fragment generator: two calls are concatenated, wrapped and flattened by SemFormatacao, and
 * compared with an exact string. The event entry point must then stop at the NFeLibrary license
 * refusal and return an empty string. A second call with a short key, an invalid environment or an
 * invalid indicator gives the matching validation message. tpAmb goes by ref, so the tests hold it
 * in a local variable and reset it where a new value is needed.
 */
using System.IO;
using System.Xml.Linq;
using Garlerex.Servicos.NFe;
using Xunit;
using static Garlerex.Tests.Ambiente;

namespace Garlerex.Tests
{
    public class NFeTestes
    {
        private string nProt, dProt, dados, retWS, msg, msgGravacao;
        private int cStat;

        public NFeTestes()
        {
            Iniciar();
        }

        /// <summary>
        /// Wraps the fragments in a root so siblings parse as one element, then serialises without
        /// indentation, so the comparison depends only on content and order.
        /// </summary>
        private static string SemFormatacao(string fragmentos)
        {
            return XElement.Parse("<x>" + fragmentos + "</x>").ToString(SaveOptions.DisableFormatting);
        }

        [Fact]
        public void J6_ImportaALC_ZFM_ParaNaLicenca_EFragmentoDeDoisItens()
        {
            var ev = new NFeImportaALC_ZFMNaoConvertidaIsencaoEv();
            // The expected text shows numbers written as given, such as 10.5, 2.25, 7 and 1.5,
            // with no fixed count of decimals.
            string gConsumo = ev.NFeGerargConsumoZFM(1, 10.5, 2.25, 3, "UN") + ev.NFeGerargConsumoZFM(2, 0.1, 7, 1.5, "KG");
            Assert.Equal("<x><gConsumo><nItem>1</nItem><vIBS>10.5</vIBS><vCBS>2.25</vCBS><gControleEstoque><qtde>3</qtde><unidade>UN</unidade></gControleEstoque></gConsumo>" +
                "<gConsumo><nItem>2</nItem><vIBS>0.1</vIBS><vCBS>7</vCBS><gControleEstoque><qtde>1.5</qtde><unidade>KG</unidade></gControleEstoque></gConsumo></x>", SemFormatacao(gConsumo));

            int tpAmb = 2;
            // A formatted CNPJ and the full 44-character key reach the license refusal; the event
            // call returns an empty string.
            string ret = ev.NFeImportarALC_ZFMNaoConvertidaIsencaoEv("SVRS", ref tpAmb, "", "1.00", 1, "11.222.333/0001-81", "35", CHAVE_NFE, "2026-12-14T10:00:00-03:00", 1, "1.0",
                gConsumo, Path.Combine(Pasta(), "ev.xml"), out msgGravacao, out nProt, out dProt, out dados, out retWS, out cStat, out msg, "", "", "", LICENCA);
            Assert.Equal("", ret);
            Assert.Equal(Recusa("NFeImportarALC_ZFMNaoConvertidaIsencaoEv: ", "NFeLibrary"), msg);

            // Substring(1) drops one character, leaving 43, so the key-length message is expected
            // instead of the license refusal.
            ev.NFeImportarALC_ZFMNaoConvertidaIsencaoEv("SVRS", ref tpAmb, "", "1.00", 1, CNPJ, "35", CHAVE_NFE.Substring(1), "", 1, "1.0",
                gConsumo, "", out msgGravacao, out nProt, out dProt, out dados, out retWS, out cStat, out msg, "", "", "", LICENCA);
            Assert.Equal("NFeImportarALC_ZFMNaoConvertidaIsencaoEv: a chave da NF-e está em branco, ou não possui 44 caracteres.", msg);
        }

        [Fact]
        public void J7_NaoOcorrFornecPgtoAntecipado_ParaNaLicenca_EFragmentoDeDoisItens()
        {
            var ev = new NFeInformaNaoOcorrFornecPgtoAntecipadoEv();
            string gItem = ev.NFeGerargItemNaoFornecido(1, 1.25, 3.5, 2, "CX") + ev.NFeGerargItemNaoFornecido(3, 0, 0.75, 10, "UN");
            Assert.Equal("<x><gItemNaoFornecido><nItem>1</nItem><vIBS>1.25</vIBS><vCBS>3.5</vCBS><gControleEstoque><qNaoFornecida>2</qNaoFornecida><uNaoFornecida>CX</uNaoFornecida></gControleEstoque></gItemNaoFornecido>" +
                "<gItemNaoFornecido><nItem>3</nItem><vIBS>0</vIBS><vCBS>0.75</vCBS><gControleEstoque><qNaoFornecida>10</qNaoFornecida><uNaoFornecida>UN</uNaoFornecida></gControleEstoque></gItemNaoFornecido></x>", SemFormatacao(gItem));

            // Environment 1 with valid data still ends at the license refusal.
            int tpAmb = 1;
            string ret = ev.NFeInformarNaoOcorrFornecPgtoAntecipadoEv("SVRS", ref tpAmb, "", "1.00", 1, CNPJ, "35", CHAVE_NFE, "2026-12-14T10:00:00-03:00", 1, "1.0",
                gItem, Path.Combine(Pasta(), "ev.xml"), out msgGravacao, out nProt, out dProt, out dados, out retWS, out cStat, out msg, "", "", "", LICENCA);
            Assert.Equal("", ret);
            Assert.Equal(Recusa("NFeInformarNaoOcorrFornecPgtoAntecipadoEv: ", "NFeLibrary"), msg);

            // tpAmb 3 is outside the accepted values and yields the environment-type message.
            tpAmb = 3;
            ev.NFeInformarNaoOcorrFornecPgtoAntecipadoEv("SVRS", ref tpAmb, "", "1.00", 1, CNPJ, "35", CHAVE_NFE, "", 1, "1.0",
                gItem, "", out msgGravacao, out nProt, out dProt, out dados, out retWS, out cStat, out msg, "", "", "", LICENCA);
            Assert.Equal("NFeInformarNaoOcorrFornecPgtoAntecipadoEv: o código de tipo de ambiente não é válida.", msg);
        }

        [Fact]
        public void J8_TransCredCBS_ParaNaLicencaOuNoIndicador()
        {
            var ev = new NFeManifestacaPedTransCredCBSEv();
            int tpAmb = 2;
            string destino = Path.Combine(Pasta(), "ev.xml");
            string ret = ev.NFeManifestacarPedTransCredCBSEv("SVRS", ref tpAmb, "", "1.00", 1, CNPJ, "35", CHAVE_NFE, "2026-12-14T10:00:00-03:00", 1, "1.0",
                "1", destino, out msgGravacao, out nProt, out dProt, out dados, out retWS, out cStat, out msg, "", "", "", LICENCA);
            Assert.Equal("", ret);
            Assert.Equal(Recusa("NFeManifestacarPedTransCredCBSEv: ", "NFeLibrary"), msg);

            // Indicator "2" is rejected with a message listing the accepted values 0 and 1; the
            // earlier call with "1" reached the license refusal instead.
            ev.NFeManifestacarPedTransCredCBSEv("SVRS", ref tpAmb, "", "1.00", 1, CNPJ, "35", CHAVE_NFE, "", 1, "1.0",
                "2", destino, out msgGravacao, out nProt, out dProt, out dados, out retWS, out cStat, out msg, "", "", "", LICENCA);
            Assert.Equal("NFeManifestacarPedTransCredCBSEv: o indicador de concordância não é válida. Informe 0-Não aceite ou 1-Aceite.", msg);
        }

        [Fact]
        public void J9_IBPT_ParaNaLicenca_EAtrasDelaConsultaOSubstituto()
        {
            string ret;
            var ibpt = new BuscarCargaTributariaIBPTProduto(1);
            // ConsultaCargaTributaria takes the license and fails on its refusal. ConsultarIBPT
            // takes no license, returns true with status 200, and gives XML with national 38.00
            // and state 45.00.
            Assert.False(ibpt.ConsultaCargaTributaria("TOKEN", CNPJ, "22021000", "SP", "", "Refrigerante", "UN", "250.00", "", LICENCA, out ret, out cStat, out msg, 2));
            Assert.Equal(Recusa("ConsultaCargaTributaria: ", "NFeLibrary"), msg);

            Assert.True(ibpt.ConsultarIBPT("TOKEN", CNPJ, "22021000", "SP", "", "Refrigerante", "UN", "250.00", "", out ret, out cStat, out msg, 2));
            Assert.Equal(200, cStat);
            XElement xml = XElement.Parse(ret);
            Assert.Equal("38.00", (string)xml.Element("ValorTributoNacional"));
            Assert.Equal("45.00", (string)xml.Element("ValorTributoEstadual"));

            // With an empty description and unit, a constructor argument of 2 and a last argument
            // of 1, the lookup fails with status 404.
            Assert.False(new BuscarCargaTributariaIBPTProduto(2).ConsultarIBPT("TOKEN", CNPJ, "22021000", "SP", "", "", "", "250.00", "", out ret, out cStat, out msg, 1));
            Assert.Equal(404, cStat);
        }
    }
}
