// Substituto da classe NFSe_Util.Util, da biblioteca NFSe_Util do fabricante, que não está
// disponível aqui. Só os membros que a Garlerex chama: a assinatura e a busca do certificado fazem
// o trabalho de verdade; os envios terminam na recusa do servidor de licenças (ver Comum).
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Bibliotecas;

namespace NFSe_Util
{
    public class Util
    {
        /// <summary>
        /// Assina o documento inteiro (assinatura XMLDSig envelopada, anexada ao elemento raiz) com
        /// a chave privada do certificado de nome informado. 5300: assinado com sucesso.
        /// </summary>
        public string Assinar(string xml, string tagAssinatura, string tagAtributoId, string certificado, out int cStat, out string msgResultado)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            try
            {
                doc.LoadXml(xml);
            }
            catch (XmlException ex)
            {
                cStat = 5301;
                msgResultado = "Assinar: o XML informado não é válido. " + ex.Message;
                return "";
            }

            X509Certificate2 cert = string.IsNullOrEmpty(certificado) ? null : Comum.PegaCertificado(certificado);
            if (cert == null)
            {
                cStat = 5302;
                msgResultado = "Assinar: certificado digital (" + certificado + ") não localizado.";
                return "";
            }
            if (!cert.HasPrivateKey)
            {
                cStat = 5303;
                msgResultado = "Assinar: o certificado digital (" + cert.Subject + ") não possui chave privada.";
                return "";
            }

            try
            {
                SignedXml signedXml = new SignedXml(doc);
                signedXml.SigningKey = cert.PrivateKey;
                Reference reference = new Reference("");
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform());
                signedXml.AddReference(reference);
                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(cert));
                signedXml.KeyInfo = keyInfo;
                signedXml.ComputeSignature();
                doc.DocumentElement.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            }
            catch (Exception ex)
            {
                cStat = 5304;
                msgResultado = "Assinar: erro ao assinar o XML. " + ex.Message;
                return "";
            }

            cStat = 5300;
            msgResultado = "XML assinado com sucesso.";
            return doc.OuterXml;
        }

        /// <summary>
        /// Nome (Subject) do certificado válido, com chave privada, emitido mais recentemente.
        /// 5400: localizado; 5403: nenhum certificado válido.
        /// </summary>
        public int PegaNomeCertificado(ref string nome, out string msgResultado)
        {
            return Comum.PegaNomeCertificado(ref nome, out msgResultado) ? 5400 : 5403;
        }

        public string GerarNFSeEnvio_v2(string cdMunic, string certificado, int tpAmb, string versao, ref string xml, out int cStat, out string msgResultado,
            out string listaNFSe, out string listaMensagemAlertaRetorno, out string listaMensagemRetorno, out string SoapMsgTx, out string SoapMsgRx,
            string proxy, string usuario, string senha, string licenca)
        {
            listaNFSe = listaMensagemAlertaRetorno = listaMensagemRetorno = SoapMsgTx = SoapMsgRx = "";
            return Comum.RecusaLicenca("GerarNFSeEnvio_v2", licenca, out cStat, out msgResultado);
        }

        public string ConsultaSituacaoLoteRPS(string cdMunicipio, string certificado, int tpAmbiente, string versao, ref string xmlEnvio, out int cStat, out string msgResultado,
            string CNPJPrestador, string IMPrestador, string protocolo, out string nrLote, out string situacao, out string listaMensagemRetorno,
            string proxy, string usuario, string senha, string licenca)
        {
            nrLote = situacao = listaMensagemRetorno = "";
            return Comum.RecusaLicenca("ConsultaSituacaoLoteRPS", licenca, out cStat, out msgResultado);
        }

        public string ConsultaNFSeServicoTomado_v2(string cdMunicipio, string nomeCertificado, int tpAmbiente, string versao, out string msgDados, out int cStat, out string msgResultado,
            string CNPJConsulente, string CPFConsulente, string IMConsulente, string CNPJPrestador, string CPFPrestador, string IMPrestador, string numeroNFSe,
            string dataInicialEmissao, string dataFinalEmissao, string dataInicialCompetencia, string dataFinalCompetencia,
            string CNPJTomador, string CPFTomador, string IMTomador, string CNPJIntermediario, string CPFIntermediario, string IMIntermediario, string pagina,
            out string listaNFSe, out string proximaPag, out string listaMensagemRetorno, out string SoapMsgTx, out string SoapMsgRx,
            string proxy, string usuario, string senha, string licenca)
        {
            msgDados = listaNFSe = proximaPag = listaMensagemRetorno = SoapMsgTx = SoapMsgRx = "";
            return Comum.RecusaLicenca("ConsultaNFSeServicoTomado_v2", licenca, out cStat, out msgResultado);
        }
    }
}
