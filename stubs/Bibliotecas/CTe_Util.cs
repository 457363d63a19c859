// Substituto da classe CTe_Util.Util, da biblioteca CTe_Util do fabricante, que não está
// disponível aqui. Só os membros que a Garlerex chama: certificado, base64 e SHA-1 fazem o
// trabalho de verdade; os envios terminam na recusa do servidor de licenças (ver Comum).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Bibliotecas;

namespace CTe_Util
{
    public class Util
    {
        /// <summary>
        /// Nome (Subject) do certificado válido, com chave privada, emitido mais recentemente.
        /// 0: localizado; 2: nenhum certificado válido.
        /// </summary>
        public int PegaNomeCertificado(ref string nome, ref string msgResultado)
        {
            return Comum.PegaNomeCertificado(ref nome, out msgResultado) ? 0 : 2;
        }

        /// <summary>
        /// Conteúdo do arquivo em base64. 7340: sucesso.
        /// </summary>
        public string encodeBase64(string path, ref int cStat, ref string msgResultado)
        {
            try
            {
                string base64 = Convert.ToBase64String(File.ReadAllBytes(path));
                cStat = 7340;
                return base64;
            }
            catch (Exception ex)
            {
                cStat = 7341;
                msgResultado = "encodeBase64: não foi possível ler o arquivo " + path + ". " + ex.Message;
                return "";
            }
        }

        /// <summary>
        /// SHA-1 dos bytes UTF-8 do texto, em base64 (hashTentativaEntrega).
        /// </summary>
        public string calcSha1(string texto)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                return Convert.ToBase64String(sha1.ComputeHash(Encoding.UTF8.GetBytes(texto)));
            }
        }

        public string EnviaCTeSinc(string siglaWS, string versao, string nomeCertificado, string xml, ref string msgDados, ref string msgRetConsultaXml, ref int cdRetorno,
            ref string msgResultado, ref string retorno, ref string nrReciboEnvio, ref string retDhProtocolo, string proxy, string usuario, string senha, string licenca)
        {
            return Comum.RecusaLicenca("EnviaCTeSinc", licenca, out cdRetorno, out msgResultado);
        }

        public int EnviaCTe(string siglaWS, ref string xml, ref string nrReciboEnvio, string nomeCertificado, string versao, ref string msgDados, ref string msgRetWSXml,
            ref string msgResultado, ref string retorno, string proxy, string usuario, string senha, string licenca)
        {
            int cStat;
            Comum.RecusaLicenca("EnviaCTe", licenca, out cStat, out msgResultado);
            return cStat;
        }

        public string EnviaGTVe(string siglaWS, string versao, string nomeCertificado, string xml, ref string retMsgDados, ref string retMsgRetWS, ref int cStat,
            ref string retMsgResultado, ref string retGTVeAssinadoXML, ref string retNProtocolo, ref string retDProtocolo, string proxy, string usuario, string senha, string licenca)
        {
            return Comum.RecusaLicenca("EnviaGTVe", licenca, out cStat, out retMsgResultado);
        }

        public string EnviaIECTe(string siglaWS, int tipoAmbiente, string nomeCertificado, string versao, ref string msgDados, ref string msgRetWS, ref int cStat,
            ref string msgResultado, int nroSeqIECTe, string chCTe, string nProtCTe, string dhTentativaEntrega, int nroTentativaEntrega, int tpMotivo, string xJustMotivo,
            double latitude, double longitude, string hashTentativaEntrega, string dhHashTentativaEntrega, string XMLGrupoInfoEntrega, string dhEvento,
            ref string nProtocolo, ref string dtProtocolo, string proxy, string usuario, string senha, string licenca)
        {
            return Comum.RecusaLicenca("EnviaIECTe", licenca, out cStat, out msgResultado);
        }

        public string EnviaInfGTV(string siglaWS, int tipoAmbiente, string nomeCertificado, string versao, ref string retMsgDados, ref string retMsgRetWS, ref int cStat,
            ref string retMsgResultado, string chaveCTe, int nroInfGTV, string arquivoXMLInfGTV, string dhEvento, ref string retNProtocolo, ref string retDProtocolo,
            string proxy, string usuario, string senha, string licenca)
        {
            return Comum.RecusaLicenca("EnviaInfGTV", licenca, out cStat, out retMsgResultado);
        }

        public string EnviaPrestDesacordo(string siglaWS, int ambiente, string nomeCertificado, string versao, ref string msgDadosXml, ref string msgRetWSXml, ref int cStat,
            ref string msgResultado, string chaveCTe, string CNPJTomador, string xObs, string dhEvento, ref string nProtocolo, ref string retDhProtocolo,
            string proxy, string usuario, string senha, string licenca)
        {
            return Comum.RecusaLicenca("EnviaPrestDesacordo", licenca, out cStat, out msgResultado);
        }
    }
}
