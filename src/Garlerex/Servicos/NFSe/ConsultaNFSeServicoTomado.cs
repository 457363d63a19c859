/*
 * Runs a query for invoices of services taken, driven by one XML string of parameters. The public
 * method parses that string into a private struct and cleans the invoice number and the four
 * dates. It fills in a certificate name when none is given, validates the municipality, the
 * environment and four CNPJ/CPF values, checks the license, and then passes everything to the
 * shared utility's query. Results and status go back in the same struct, which is serialized into
 * the caller's ref string on every return after parsing. The parse and serialize helpers use the
 * same element names, so a result string can be fed back as input.
 */
using System;
using System.Xml;
using Garlerex.Util;

namespace Garlerex.Servicos.NFSe
{
    public class ConsultaNFSeServicoTomado
    {
        /// <summary>
        /// Shared utility instance, used both to look up a default certificate name and to run the
        /// query itself.
        /// </summary>
        private NFSe_Util.Util nfse = new NFSe_Util.Util();

        /// <summary>
        /// Carries inputs and outputs together through one call. MsgDados and cStat are written out
        /// by ConverteToXML but never read by TraformarStringXmlToStruct, so any values a caller
        /// supplies for them are dropped.
        /// </summary>
        private struct tParams
        {
            public String CdMunicipio;

            public String NomeCertificado;
            public Int32 TipoAmbiente;
            public String Versao;
            public String MsgDados;
            public Int32 cStat;
            public String MsgResultado;
            public String CNPJCPFConsulente;
            public String IMConsulente;
            public String CNPJCPFPrestador;
            public String IMPrestador;
            /// <summary>
            /// Read from and written to an element spelled NumeroNfse, not NumeroNFSe.
            /// </summary>
            public String NumeroNFSe;
            public String DataInicialEmissao;
            public String DataFinalEmissao;
            public String DataInicialCompetencia;
            public String DataFinalCompetencia;
            public String CNPJCPFTomador;
            public String IMTomador;
            public String CNPJCPFIntermediario;
            public String IMIntermediario;
            /// <summary>
            /// Kept as text and passed to the query unchanged, with no numeric check.
            /// </summary>
            public String Pagina;
            public String ListaNFSe;
            public String ProximaPag;
            public String ListaMensagemRetorno;
            public String SoapMsgTx;
            public String SoapMsgRx;
            public String Proxy;
            public String Usuario;
            public String Senha;
            public String Licenca;
        }

        /// <summary>
        /// XmlvParams is both input and output. It is replaced by the serialized struct with results
        /// filled in, on success and on every early stop, where the method returns an empty string.
        /// </summary>
        public String ConsultarNFSeServicoTomado(ref String XmlvParams)
        {
            DateTime dt;

            var vParams = this.TraformarStringXmlToStruct(XmlvParams);

            // Keeps only the digits of the invoice number before it is sent.
            vParams.NumeroNFSe = TrataDados.RetornaApenasNumeros(vParams.NumeroNFSe);

            // DateTime.Parse follows the current culture and throws FormatException on text it
            // cannot read. That exception is not caught, so it leaves this method before
            // XmlvParams is rewritten. A value that carries a time keeps only its date, in
            // yyyy-MM-dd form.
            if (!String.IsNullOrEmpty(vParams.DataInicialEmissao)) { dt = DateTime.Parse(vParams.DataInicialEmissao); vParams.DataInicialEmissao = dt.ToString("yyyy-MM-dd"); }
            if (!String.IsNullOrEmpty(vParams.DataFinalEmissao)) { dt = DateTime.Parse(vParams.DataFinalEmissao); vParams.DataFinalEmissao = dt.ToString("yyyy-MM-dd"); }

            if (!String.IsNullOrEmpty(vParams.DataInicialCompetencia)) { dt = DateTime.Parse(vParams.DataInicialCompetencia); vParams.DataInicialCompetencia = dt.ToString("yyyy-MM-dd"); }
            if (!String.IsNullOrEmpty(vParams.DataFinalCompetencia)) { dt = DateTime.Parse(vParams.DataFinalCompetencia); vParams.DataFinalCompetencia = dt.ToString("yyyy-MM-dd"); }

            // With no certificate name given, the utility picks one and writes it back into the
            // struct, so the serialized result shows the name that was used.
            if (String.IsNullOrEmpty(vParams.NomeCertificado))
            {
                vParams.cStat = nfse.PegaNomeCertificado(ref vParams.NomeCertificado, out vParams.MsgResultado);
                // Any status above 5402 counts as failure here. The status and message from the
                // lookup are serialized back as they are.
                if (vParams.cStat > 5402) { XmlvParams = this.ConverteToXML(vParams); return ""; }
            }

            // Filled by the validator: each party's normalized document goes into either the CNPJ
            // or the CPF variable, decided by its length, and the other stays empty.
            String vCNPJPrestador;
            String vCPFPrestador;
            String vCNPJTomador;
            String vCPFTomador;
            String vCNPJConsulente;
            String vCPFConsulente;
            String vCNPJIntermediario;
            String vCPFIntermediario;

            // The validator returns true on the first failure and sets only the message, so the
            // status is set here.
            if (this.ValidarConsultarNFSeServicoTomado("NFSeConsultarServicoTomado:", ref vParams.MsgResultado, vParams.CdMunicipio, vParams.TipoAmbiente, vParams.CNPJCPFPrestador, out vCNPJPrestador, out vCPFPrestador, vParams.CNPJCPFTomador, out vCNPJTomador, out vCPFTomador, vParams.CNPJCPFConsulente, out vCNPJConsulente, out vCPFConsulente, vParams.CNPJCPFIntermediario, out vCNPJIntermediario, out vCPFIntermediario))
            {
                // A status of -1 marks a parameter error, serialized back with its message.
                vParams.cStat = -1;
                XmlvParams = this.ConverteToXML(vParams);
                return "";
            }

            // The consulente value passed here is the raw text read from the input, not the
            // normalized one. The fifth argument is true only when the municipality or the
            // consulente matches one of the literal values listed. On failure the validator has
            // already set cStat and the message, and only a prefix is added.
            if (!ValidaLicenca.ValidarLicenca(vParams.Licenca, vParams.TipoAmbiente, ValidaLicenca.Produto.NFSeLibrary, out vParams.MsgResultado, out vParams.cStat, (vParams.CdMunicipio == "3501608" || vParams.CNPJCPFConsulente == "05164989000192" || vParams.CNPJCPFConsulente == "02449691000130" || vParams.CNPJCPFConsulente == "07728545000168"), vParams.CNPJCPFConsulente))
            {
                vParams.MsgResultado = "NFSeConsultarServicoTomado: " + vParams.MsgResultado;
                XmlvParams = this.ConverteToXML(vParams);
                return "";
            }

            // On this path cStat, MsgResultado, MsgDados, the lists, the next-page value and both
            // SOAP messages all come from the utility. Struct fields can be passed as out because
            // vParams is a local variable.
            String result = nfse.ConsultaNFSeServicoTomado_v2(vParams.CdMunicipio, vParams.NomeCertificado, vParams.TipoAmbiente, vParams.Versao, out vParams.MsgDados, out vParams.cStat, out vParams.MsgResultado, vCNPJConsulente, vCPFConsulente, vParams.IMConsulente, vCNPJPrestador, vCPFPrestador, vParams.IMPrestador, vParams.NumeroNFSe, vParams.DataInicialEmissao, vParams.DataFinalEmissao, vParams.DataInicialCompetencia, vParams.DataFinalCompetencia, vCNPJTomador, vCPFTomador, vParams.IMTomador, vCNPJIntermediario, vCPFIntermediario, vParams.IMIntermediario, vParams.Pagina, out vParams.ListaNFSe, out vParams.ProximaPag, out vParams.ListaMensagemRetorno, out vParams.SoapMsgTx, out vParams.SoapMsgRx, vParams.Proxy, vParams.Usuario, vParams.Senha, vParams.Licenca);

            // Written back even when the query reports an error status, so the caller always gets
            // the status and messages.
            XmlvParams = this.ConverteToXML(vParams);

            return result;
        }

        /// <summary>
        /// Returns true on the first check that fails and leaves msgResultado holding that check's
        /// message. All eight outputs are cleared first, so every early return leaves them empty.
        /// The municipality is only tested for presence, not for format or length.
        /// </summary>
        private Boolean ValidarConsultarNFSeServicoTomado(String NOME_FUNCAO, ref String msgResultado,
                            String cMunicipio,
                            int tipoAmbiente, /* 1 = Produção; 2 = Homologação*/
                            String CNPJCPFPrestador, out String CNPJPrestador, out String CPFPrestador,
                            String CNPJCPFTomador, out String CNPJTomador, out String CPFTomador,
                            String CNPJCPFConsulente, out String CNPJConsulente, out String CPFConsulente,
                            String CNPJCPFIntermediario, out String CNPJIntermediario, out String CPFIntermediario
            )
        {
            CNPJPrestador = "";
            CPFPrestador = "";
            CNPJTomador = "";
            CPFTomador = "";
            CNPJConsulente = "";
            CPFConsulente = "";
            CNPJIntermediario = "";
            CPFIntermediario = "";

            //*=== cMunic =================================================================================================
            if (String.IsNullOrEmpty(cMunicipio))
            {
                msgResultado = NOME_FUNCAO + " o parâmetro 'sCdMunicípio' deve conter o código do IBGE do município que será consultado.";
                return true;
            }

            //*=== ptpAmb =================================================================================================
            if (!(tipoAmbiente == GarlerexDLL.tpAmb.PRODUCAO || tipoAmbiente == GarlerexDLL.tpAmb.HOMOLOGACAO))
            {
                msgResultado = NOME_FUNCAO + " o código de tipo de ambiente não é válida.";
                return true;
            }

            // Normalizes only this local copy. The struct field keeps the caller's original text,
            // and that text is what gets serialized back. A normalized value of 14 characters is
            // treated as a CNPJ and one of 11 as a CPF. Any other non-empty length passes with
            // both outputs left empty.
            if (!String.IsNullOrEmpty(CNPJCPFPrestador))
            {
                CNPJCPFPrestador = TrataDados.TratarCNPJCPF(CNPJCPFPrestador);
                if (CNPJCPFPrestador == "")
                {
                    msgResultado = NOME_FUNCAO + " o CNPJ/CPF do prestador não é válido.";
                    return true;
                }
                if (CNPJCPFPrestador.Length == 14)
                    CNPJPrestador = CNPJCPFPrestador;
                else if (CNPJCPFPrestador.Length == 11)
                    CPFPrestador = CNPJCPFPrestador;
            }

            // Same rule as for the prestador: an empty result from the normalizer is rejected, and
            // otherwise length 14 or 11 picks the output.
            if (!String.IsNullOrEmpty(CNPJCPFTomador))
            {
                CNPJCPFTomador = TrataDados.TratarCNPJCPF(CNPJCPFTomador);
                if (CNPJCPFTomador == "")
                {
                    msgResultado = NOME_FUNCAO + " o CNPJ/CPF do tomador não é válido.";
                    return true;
                }
                if (CNPJCPFTomador.Length == 14)
                    CNPJTomador = CNPJCPFTomador;
                else if (CNPJCPFTomador.Length == 11)
                    CPFTomador = CNPJCPFTomador;
            }

            // Same split for the consulente. Only the split outputs reach the query, but the
            // license check above reads the unnormalized struct field.
            if (!String.IsNullOrEmpty(CNPJCPFConsulente))
            {
                CNPJCPFConsulente = TrataDados.TratarCNPJCPF(CNPJCPFConsulente);
                if (CNPJCPFConsulente == "")
                {
                    msgResultado = NOME_FUNCAO + " o CNPJ/CPF do consulente não é válido.";
                    return true;
                }
                if (CNPJCPFConsulente.Length == 14)
                    CNPJConsulente = CNPJCPFConsulente;
                else if (CNPJCPFConsulente.Length == 11)
                    CPFConsulente = CNPJCPFConsulente;
            }

            // Same split for the intermediary, the last check. Passing it returns false, meaning
            // the parameters are valid.
            if (!String.IsNullOrEmpty(CNPJCPFIntermediario))
            {
                CNPJCPFIntermediario = TrataDados.TratarCNPJCPF(CNPJCPFIntermediario);
                if (CNPJCPFIntermediario == "")
                {
                    msgResultado = NOME_FUNCAO + " o CNPJ/CPF do Intermediário não é válido.";
                    return true;
                }
                if (CNPJCPFIntermediario.Length == 14)
                    CNPJIntermediario = CNPJCPFIntermediario;
                else if (CNPJCPFIntermediario.Length == 11)
                    CPFIntermediario = CNPJCPFIntermediario;
            }

            return false;
        }

        /// <summary>
        /// Reads the parameter element, the document's root, with or without an XML declaration
        /// before it. Unknown element names are ignored, and missing ones stay null.
        /// </summary>
        private tParams TraformarStringXmlToStruct(String paramsXml)
        {
            var vParams = new tParams();
            String nome;
            String valor;

            XmlDocument xDoc = new XmlDocument();
            // Whitespace nodes are kept as children, but their names match no case. InnerText is
            // trimmed afterwards anyway.
            xDoc.PreserveWhitespace = true;
            // Malformed XML throws XmlException. Nothing here catches it, so the public method
            // fails before XmlvParams is replaced.
            xDoc.LoadXml(paramsXml);
            XmlNode xNodeParam = xDoc.DocumentElement;

            Int32 iValor;
            // Walks only the direct children of the root. InnerText joins all the text beneath a
            // child, so markup nested inside a value is flattened to its text.
            for (Int32 i = 0; i < xNodeParam.ChildNodes.Count; i++)
            {
                nome = xNodeParam.ChildNodes[i].Name;
                valor = xNodeParam.ChildNodes[i].InnerText.Trim();

                // Matching is case-sensitive. If an element appears twice, the later one wins, and
                // whitespace or comment nodes match no case.
                switch (nome)
                {
                    case "CdMunicipio": vParams.CdMunicipio = valor; break;
                    case "NomeCertificado": vParams.NomeCertificado = valor; break;
                    // Non-numeric text leaves TipoAmbiente at the struct default of 0, which the
                    // environment check then rejects unless 0 is one of the two accepted
                    // constants.
                    case "TipoAmbiente": if (Int32.TryParse(valor, out iValor)) vParams.TipoAmbiente = iValor; break;
                    case "Versao": vParams.Versao = valor; break;
                    case "MsgResultado": vParams.MsgResultado = valor; break;
                    case "CNPJCPFConsulente": vParams.CNPJCPFConsulente = valor; break;
                    case "IMConsulente": vParams.IMConsulente = valor; break;
                    case "CNPJCPFPrestador": vParams.CNPJCPFPrestador = valor; break;
                    case "IMPrestador": vParams.IMPrestador = valor; break;
                    case "NumeroNfse": vParams.NumeroNFSe = valor; break;
                    case "DataInicialEmissao": vParams.DataInicialEmissao = valor; break;
                    case "DataFinalEmissao": vParams.DataFinalEmissao = valor; break;
                    case "DataInicialCompetencia": vParams.DataInicialCompetencia = valor; break;
                    case "DataFinalCompetencia": vParams.DataFinalCompetencia = valor; break;
                    case "CNPJCPFTomador": vParams.CNPJCPFTomador = valor; break;
                    case "IMTomador": vParams.IMTomador = valor; break;
                    case "CNPJCPFIntermediario": vParams.CNPJCPFIntermediario = valor; break;
                    case "IMIntermediario": vParams.IMIntermediario = valor; break;
                    case "Pagina": vParams.Pagina = valor; break;
                    case "ListaNFSe": vParams.ListaNFSe = valor; break;
                    case "ProximaPag": vParams.ProximaPag = valor; break;
                    case "ListaMensagemRetorno": vParams.ListaMensagemRetorno = valor; break;
                    case "SoapMsgTx": vParams.SoapMsgTx = valor; break;
                    case "SoapMsgRx": vParams.SoapMsgRx = valor; break;
                    case "Proxy": vParams.Proxy = valor; break;
                    case "Usuario": vParams.Usuario = valor; break;
                    case "Senha": vParams.Senha = valor; break;
                    case "Licenca": vParams.Licenca = valor; break;
                }
            }

            return vParams;
        }

        private String ConverteToXML(tParams vParams)
        {
            // A null field becomes an empty element, so a round trip turns null into an empty
            // string. For example, a null Versao is written as an empty Versao element and read
            // back as "". Int32 fields are written as decimal text, which TryParse reads back.
            System.Xml.Linq.XDocument xmlDoc = new System.Xml.Linq.XDocument(
                new System.Xml.Linq.XElement(
                    "Param",
                    new System.Xml.Linq.XElement("CdMunicipio", vParams.CdMunicipio),
                    new System.Xml.Linq.XElement("NomeCertificado", vParams.NomeCertificado),
                    new System.Xml.Linq.XElement("TipoAmbiente", vParams.TipoAmbiente),
                    new System.Xml.Linq.XElement("Versao", vParams.Versao),
                    new System.Xml.Linq.XElement("MsgDados", vParams.MsgDados),
                    new System.Xml.Linq.XElement("cStat", vParams.cStat),
                    new System.Xml.Linq.XElement("MsgResultado", vParams.MsgResultado),
                    new System.Xml.Linq.XElement("CNPJCPFConsulente", vParams.CNPJCPFConsulente),
                    new System.Xml.Linq.XElement("IMConsulente", vParams.IMConsulente),
                    new System.Xml.Linq.XElement("CNPJCPFPrestador", vParams.CNPJCPFPrestador),
                    new System.Xml.Linq.XElement("IMPrestador", vParams.IMPrestador),
                    new System.Xml.Linq.XElement("NumeroNfse", vParams.NumeroNFSe),
                    new System.Xml.Linq.XElement("DataInicialEmissao", vParams.DataInicialEmissao),
                    new System.Xml.Linq.XElement("DataFinalEmissao", vParams.DataFinalEmissao),
                    new System.Xml.Linq.XElement("DataInicialCompetencia", vParams.DataInicialCompetencia),
                    new System.Xml.Linq.XElement("DataFinalCompetencia", vParams.DataFinalCompetencia),
                    new System.Xml.Linq.XElement("CNPJCPFTomador", vParams.CNPJCPFTomador),
                    new System.Xml.Linq.XElement("IMTomador", vParams.IMTomador),
                    new System.Xml.Linq.XElement("CNPJCPFIntermediario", vParams.CNPJCPFIntermediario),
                    new System.Xml.Linq.XElement("IMIntermediario", vParams.IMIntermediario),
                    new System.Xml.Linq.XElement("Pagina", vParams.Pagina),
                    new System.Xml.Linq.XElement("ListaNFSe", vParams.ListaNFSe),
                    new System.Xml.Linq.XElement("ProximaPag", vParams.ProximaPag),
                    new System.Xml.Linq.XElement("ListaMensagemRetorno", vParams.ListaMensagemRetorno),
                    new System.Xml.Linq.XElement("SoapMsgTx", vParams.SoapMsgTx),
                    new System.Xml.Linq.XElement("SoapMsgRx", vParams.SoapMsgRx),
                    new System.Xml.Linq.XElement("Proxy", vParams.Proxy),
                    new System.Xml.Linq.XElement("Usuario", vParams.Usuario),
                    new System.Xml.Linq.XElement("Senha", vParams.Senha),
                    new System.Xml.Linq.XElement("Licenca", vParams.Licenca)
                    ));
            // XDocument.ToString omits the XML declaration, which the parser does not need.
            return xmlDoc.ToString();
        }

    }
}
