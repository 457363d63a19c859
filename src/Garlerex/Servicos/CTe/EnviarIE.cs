/*
 * Sends a delivery-attempt event for an authorized CT-e, taking every input and returning every
 * output as one XML string. CTeEnviarIE parses XmlvParams into a tParams struct and validates it.
 * It fills in the certificate and checks the licence against the issuer CNPJ inside the CT-e key.
 * It then builds the group of delivered NF-e keys and, when an image path is given, a hash of the
 * key plus the image, and calls EnviaIECTe. On status 135 the returned XML is written to
 * arquivoDestino. Every exit after parsing replaces XmlvParams with the result elements from
 * ConverteToXML.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using Garlerex.Util;
using System.IO;
using System.Web;

namespace Garlerex.Servicos.CTe
{
    public class EnviarIE
    {
        /// <summary>
        /// Used for the certificate lookup, the Base64 encoding, the SHA-1 hash and the send.
        /// </summary>
        private CTe_Util.Util cte = new CTe_Util.Util();

        /// <summary>
        /// Returns false on any early stop and true once the web service has been called. In both
        /// cases the outcome is in cStat and msgResultado, serialized back into XmlvParams.
        /// </summary>
        public Boolean CTeEnviarIE(ref string XmlvParams)
        {
            string chIdEvento;
            string hashTentativaEntrega = "";
            string XMLGrupoInfoEntrega = "";
            // LoadXml throws on malformed text, so a bad XmlvParams raises an exception rather
            // than coming back as a result string.
            tParams vParams = TraformarStringXmlToStruct(XmlvParams);

            /* Validar os campos obrigatórios antes de prosseguir */
            Boolean terErro = ValidaParametros("CTeEnviarIE:", vParams.arquivoDestino, vParams.siglaWS, vParams.versao, vParams.tipoAmbiente, vParams.chCTe, vParams.tpMotivo, vParams.xJustMotivo, vParams.pathImageTentativaEntregaHash, 
                                vParams.chsNFeEntrega, ref vParams.msgResultado, vParams.nProtCTe, ref vParams.cStat);
            // Validation failures set a negative cStat, or leave it at 0 for the versao and
            // ambiente checks, and are written back before returning false.
            if (terErro)
            {
                XmlvParams = ConverteToXML(vParams);
                return false;          
            }

            /* Se não foi informado o nome do certificado tenta pegar no Key Store */
            if (string.IsNullOrEmpty(vParams.NomeCertificado))
            {
                // When no certificate name is given, PegaNomeCertificado supplies one. A result
                // above 1 stops here, and its message is returned in XmlvParams.
                int retorno = cte.PegaNomeCertificado(ref vParams.NomeCertificado, ref vParams.msgResultado);
                if(retorno > 1)
                {
                    XmlvParams = ConverteToXML(vParams);
                    return false;
                }
            }

            // The issuer's CNPJ: 14 characters from offset 6 of the 44-digit key (cUF 2, AAMM 4).
            chIdEvento = vParams.chCTe.Substring(6, 14);

            // The true flag and the issuer's CNPJ are the ones checked against the licence. The
            // chCTe length of 44 was already confirmed during validation, so Substring cannot
            // throw.
            if (!ValidaLicenca.ValidarLicenca(vParams.licenca, vParams.tipoAmbiente, ValidaLicenca.Produto.CTeLibrary, out vParams.msgResultado, out vParams.cStat, true, chIdEvento))
            {
                XmlvParams = ConverteToXML(vParams);
                return false;
            }

            // InfEntrega turns chsNFeEntrega into the XML group sent with the event. It signals
            // failure only through cStat -99; any other value lets the send go ahead.
            GrupoInfEntrega objGrupoInfEntrega = new GrupoInfEntrega();
            XMLGrupoInfoEntrega = objGrupoInfEntrega.InfEntrega("CTeEnviarIE:", vParams.chsNFeEntrega, out vParams.msgResultado, out vParams.cStat);
            if (vParams.cStat == -99)
            {
                XmlvParams = ConverteToXML(vParams);
                return false;
            }

            // Without an image path the hash stays empty, and dhHashTentativaEntrega is passed on
            // as given.
            if (!string.IsNullOrEmpty(vParams.pathImageTentativaEntregaHash))
            {
                // o campo hashTentativaEntrega deve ser o SHA1 da chCTe concatenada com a imagem da entrega
                string imageTentativaEntregaBase64 = cte.encodeBase64(vParams.pathImageTentativaEntregaHash, ref vParams.cStat, ref vParams.msgResultado);
                // 7340 is the status encodeBase64 uses for success. Any other value stops here, with
                // the encoder's status and message written back into XmlvParams.
                if (vParams.cStat != 7340)
                {
                    XmlvParams = ConverteToXML(vParams);
                    return false;
                }
                // The Base64 text of the image, not its raw bytes, is appended to the 44-character
                // key before hashing.
                hashTentativaEntrega = cte.calcSha1(vParams.chCTe + imageTentativaEntregaBase64);
                if(string.IsNullOrEmpty(vParams.dhHashTentativaEntrega))
                {
                    // A missing hash timestamp defaults to the local time with its UTC offset,
                    // formatted as yyyy-MM-ddTHH:mm:ss followed by an offset such as -03:00.
                    vParams.dhHashTentativaEntrega = System.DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz");
                }
            }

            // retornoXML receives the service's XML. cStat, msgResultado, msgDados, msgRetWS,
            // nProtocolo and dtProtocolo are passed by reference.
            vParams.retornoXML = cte.EnviaIECTe(vParams.siglaWS, vParams.tipoAmbiente, vParams.NomeCertificado, vParams.versao, ref vParams.msgDados, ref vParams.msgRetWS, ref vParams.cStat, ref vParams.msgResultado,
                vParams.nroSeqIECTe, vParams.chCTe, vParams.nProtCTe, vParams.dhTentativaEntrega, vParams.nroTentativaEntrega, vParams.tpMotivo, vParams.xJustMotivo, vParams.latitude, vParams.longitude, hashTentativaEntrega, vParams.dhHashTentativaEntrega,
                XMLGrupoInfoEntrega, vParams.dhEvento, ref vParams.nProtocolo, ref vParams.dtProtocolo, vParams.proxy, vParams.usuario, vParams.senha, vParams.licenca);

           
            // Statuses 27 and 15 return false. Every other status, a rejection included, returns
            // true and leaves the verdict to cStat.
            if (vParams.cStat == 27 || vParams.cStat == 15)
            {
                XmlvParams = ConverteToXML(vParams);
                return false;   
            }  

            // Only status 135 with a non-empty return is saved. A failed write sets cStatSalvaArq
            // to -999 but still leads to a true result; when nothing is saved, cStatSalvaArq stays
            // 0.
            if (vParams.cStat == 135 && !string.IsNullOrEmpty(vParams.retornoXML))
            {
                vParams.cStatSalvaArq = 0;
                bool gravado = ManipulaArquivos.GravarArquivo(out vParams.msgResultSalvaArq, vParams.retornoXML, vParams.arquivoDestino);
                if (!gravado) { vParams.cStatSalvaArq = -999; } // Erro desconhecido, talvez Permissão negada.
            }

            XmlvParams = ConverteToXML(vParams);
            return true;
        }

        /// <summary>
        /// Returns true at the first failed check, with msgResultado set. Most checks also set
        /// cStat: -3 for the file and image paths, -4 for siglaWS, -6 for the key, -7 for tpMotivo,
        /// -8 for the justification, -10 for the NF-e keys and -11 for the protocol. The versao and
        /// ambiente checks set only the message.
        /// </summary>
        private bool ValidaParametros(string NOME_FUNCAO, string arqRetorno, string siglaWS, string versao, int tpAmbiente, string chaveCTe, int tpMotivo,
            string xJustMotivo, string pathArqGerarhashTentativaEntrega, string chsNFeEntrega, ref string msgResultado, string nProtCTe, ref int cStat)
        {

            // An empty or missing arqRetorno skips both file-name checks.
            if (!string.IsNullOrEmpty(arqRetorno) && !System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(arqRetorno)))
            {
                msgResultado = NOME_FUNCAO + " impossível criar o arquivo " + arqRetorno + ". Verifique se o caminho é válido e/ou se tem permissão de gravação!";
                cStat = -3;
                return true;
            }
            else if (arqRetorno != null && arqRetorno.EndsWith("\\"))
            {
                // A path such as "C:\saida\" passes the first check, because its directory part is
                // "C:\saida", and is rejected here because it names no file.
                msgResultado = NOME_FUNCAO + " nome do arquivo " + arqRetorno + " não é válido.";
                cStat = -3;
                return true;
            }
            else if (!string.IsNullOrEmpty(pathArqGerarhashTentativaEntrega) && !System.IO.File.Exists(pathArqGerarhashTentativaEntrega))
            {
                msgResultado = NOME_FUNCAO + " aquivo com a imagem da tentativa de entrega não existe (" + pathArqGerarhashTentativaEntrega + ").";
                cStat = -3;
                return true;
            }
            
            else if (string.IsNullOrEmpty(siglaWS))
            {
                msgResultado = NOME_FUNCAO + "a sigla do WS é obrigatória! Note que a sigla do WS não é necessariamente a sigla da UF. Se a UF não tiver servidor próprio, por exmeplo a sigla pode ser 'RS', 'SVAN' ou 'SVRS'!";
                cStat = -4;
                return true;
            }
            else if (string.IsNullOrEmpty(versao))
            {
                msgResultado = NOME_FUNCAO + " erro ao informar a versão do XML. Esta função está disponível a partir da versão 4.00 do CT-e.";
                return true;
            }
            else if (tpAmbiente != GarlerexDLL.tpAmb.PRODUCAO && tpAmbiente != GarlerexDLL.tpAmb.HOMOLOGACAO)
            {
                msgResultado = NOME_FUNCAO + " o código de tipo de ambiente não é válido.";
                return true;
            }
            else if (string.IsNullOrEmpty(chaveCTe) || chaveCTe.Length != 44)
            {
                // Only the length is checked; the characters are not tested for digits.
                msgResultado = NOME_FUNCAO + " a chave do CTe não é válida ou não foi informada. A chave deve ter exatos 44 dígitos.";
                cStat = -6;
                return true;
            }
            else if (tpMotivo < 1 || tpMotivo > 4)
            {
                msgResultado = NOME_FUNCAO + " o tipo do motivo não é válida ou não foi informada. Informe: 1-Recebedor não encontrado, 2-Recusa do recebedor, 3-Endereço inexistente ou 4-Outros";
                cStat = -7;
                return true;
            }
            else
            {
                // A justification of at least 25 characters is required only for motive 4. For
                // motives 1 to 3, xJustMotivo is not checked.
                if (tpMotivo == 4)
                {
                    if (string.IsNullOrEmpty(xJustMotivo))
                    {
                        msgResultado = NOME_FUNCAO + " obrigatório informar o parâmetro sxJustMotivo quando informado 4-Outros no parâmetro iTpMotivo.";
                        cStat = -8;
                        return true;
                    }
                    else if (xJustMotivo.Length < 25)
                    {
                        msgResultado = NOME_FUNCAO + " o parâmetro sxJustMotivo deve ter no mínimo 25 caracteres.";
                        cStat = -8;
                        return true;
                    }
                }
                
                // chsNFeEntrega needs only 44 or more characters here; its content is interpreted
                // later by InfEntrega.
                if (string.IsNullOrEmpty(chsNFeEntrega) || chsNFeEntrega.Length < 44)
                {
                    msgResultado = NOME_FUNCAO + " a chave da NFe não é válida ou não foi informada.";
                    cStat = -10;
                    return true;
                }
                else if (string.IsNullOrEmpty(nProtCTe))
                {
                    msgResultado = NOME_FUNCAO + " o protocolo de autorização do CT-e não foi informado.";
                    cStat = -11;
                    return true;
                }
                return false;

            }
        }

        /// <summary>
        /// Holds every input read from XmlvParams and every output written back. CTeEnviarIE fills
        /// its fields in place through ref and out arguments on its local copy. Being a struct, it
        /// is copied whenever it is passed or returned by value.
        /// </summary>
        private struct tParams
        {
            public string siglaWS; //obrigatorio
            public int tipoAmbiente; //obrigatorio - valores: 1-produção, 2-homologação
            public string NomeCertificado; //Opcional
            public string versao; //obrigatorio
            public string arquivoDestino;
            public string msgDados;
            public string msgRetWS;
            public int cStat;
            /// <summary>
            /// Status of saving retornoXML, kept apart from cStat: 0 when saved or not attempted,
            /// -999 when the write failed.
            /// </summary>
            public int cStatSalvaArq;
            public string msgResultado;
            /// <summary>
            /// Message from GravarArquivo about the save.
            /// </summary>
            public string msgResultSalvaArq;
            public int nroSeqIECTe;
            /// <summary>
            /// Read from the chaveCTe element.
            /// </summary>
            public string chCTe;
            public string nProtCTe; // protocolo de autorização do CT-e
            public string dhTentativaEntrega;
            public int nroTentativaEntrega;
            public int tpMotivo; 
            public string xJustMotivo;
            public double latitude;
            public double longitude;
            /// <summary>
            /// Read from the arqTentativaEntrega element; it holds a path to the image, not a hash.
            /// </summary>
            public string pathImageTentativaEntregaHash;
            public string dhHashTentativaEntrega;
            public string chsNFeEntrega;
            public string dhEvento;
            public string nProtocolo;
            public string dtProtocolo;
            /// <summary>
            /// XML returned by EnviaIECTe, sent back to the caller and saved on status 135.
            /// </summary>
            public string retornoXML;
            public string proxy;
            public string usuario;
            public string senha;
            public string licenca;
        };

        /// <summary>
        /// Reads the parameters from the document's root element, with or without an XML
        /// declaration before it.
        /// </summary>
        private tParams TraformarStringXmlToStruct(string paramsXml)
        {
            tParams vParams = new tParams();

            XmlDocument doc = new XmlDocument();
            // With whitespace preserved, the text between elements becomes child nodes named
            // #whitespace, which match no case and are skipped.
            doc.PreserveWhitespace = true;

            doc.LoadXml(paramsXml);

            //Acessar o nó raiz da estrutura XML document
            XmlNode paramNode = doc.DocumentElement;
            string nome, valor;

            // Each child of the root is matched by element name. Unknown names are ignored, and a
            // repeated name keeps its last value. A numeric field that fails to parse stays 0, so
            // a tpMotivo of "x" later fails validation with -7.
            for (int i = 0; i < paramNode.ChildNodes.Count; i++)
            {
                nome = paramNode.ChildNodes[i].Name;
                valor = paramNode.ChildNodes[i].InnerText.Trim();

                switch (nome)
                {
                    case "siglaWS":
                        vParams.siglaWS = valor.Trim();
                        break;
                    case "tipoAmbiente":
                        int intValor;
                        if (Int32.TryParse(valor, out intValor)) { vParams.tipoAmbiente = intValor; }
                        break;
                    case "nomeCertificado":
                        vParams.NomeCertificado = valor.Trim();
                        break;
                    case "versao":
                        vParams.versao = valor.Trim();
                        break;
                    case "arquivoDestino":
                        vParams.arquivoDestino = valor.Trim();
                        break;
                    case "nroSeqIECTe":
                        if (Int32.TryParse(valor, out intValor)) { vParams.nroSeqIECTe = intValor; }                        
                        break;
                    case "chaveCTe":
                        vParams.chCTe = valor.Trim();
                        break;
                    case "protocoloCTe":
                        vParams.nProtCTe = valor.Trim();
                        break;
                    case "dhTentativaEntrega":
                        vParams.dhTentativaEntrega = valor.Trim();
                        break;
                    case "nroTentativaEntrega":
                        if (Int32.TryParse(valor, out intValor)) { vParams.nroTentativaEntrega = intValor; }
                        break;
                    case "tpMotivo":
                        if (Int32.TryParse(valor, out intValor)) { vParams.tpMotivo = intValor; }
                        break;
                    case "xJustMotivo":
                        vParams.xJustMotivo = valor.Trim();
                        break;
                    case "latitude":
                        double doubleValor;
                        // double.TryParse uses the current culture, so the decimal separator
                        // accepted for latitude and longitude depends on the machine's settings.
                        if (double.TryParse(valor, out doubleValor)) { vParams.latitude = doubleValor; }
                        break;
                    case "longitude":
                        if (double.TryParse(valor, out doubleValor)) { vParams.longitude = doubleValor; }
                        break;
                    case "arqTentativaEntrega":
                        vParams.pathImageTentativaEntregaHash = valor.Trim();
                        break;
                    case "dhHashTentativaEntrega":
                        vParams.dhHashTentativaEntrega = valor.Trim();
                        break;
                    case "chavesNFeEntrega":
                        vParams.chsNFeEntrega = valor.Trim();
                        break;
                    case "dhEvento":
                        vParams.dhEvento = valor.Trim();
                        break;
                    case "proxy":
                        vParams.proxy = valor.Trim();
                        break;
                    case "usuario":
                        vParams.usuario = valor.Trim();
                        break;
                    case "senha":
                        vParams.senha = valor.Trim();
                        break;
                    case "licenca":
                        vParams.licenca = valor.Trim();
                        break;

                }
            }

            return vParams;
        }

        /// <summary>
        /// Writes only the result fields under a Param root, without echoing the inputs. Integers
        /// become text, a null string becomes an empty element, and XDocument.ToString emits no XML
        /// declaration.
        /// </summary>
        private string ConverteToXML(tParams vParams)
        {
            XDocument xDoc = new XDocument(
                new XElement("Param",
                new XElement("msgDados", vParams.msgDados),
                new XElement("msgRetWS", vParams.msgRetWS),
                new XElement("cStat", vParams.cStat),
                new XElement("msgResultado", vParams.msgResultado),
                new XElement("cStatSalvaArq", vParams.cStatSalvaArq),
                new XElement("msgResultSalvaArq", vParams.msgResultSalvaArq),
                new XElement("nProtocolo", vParams.nProtocolo),
                new XElement("dtProtocolo", vParams.dtProtocolo),
                new XElement("retornoXML", vParams.retornoXML))
            );

            return xDoc.ToString();
        }

    }
}
