using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Garlerex.Util;

namespace Garlerex.Servicos.NFSe.ABRASF2_03
{
    /// <summary>
    /// Classe para geração de lote para o modelo de RPS.
    /// </summary>
    public class GeraLoteRPSV203
    {
        /// <summary>
        /// Gera o arquivo XML para envio de lote na versão 2.03.<br />
        /// Exceção: Gera a tag 'EnviarLoteRpsEnvio' utilizando o xmlns="http://www.abrasf.org.br/nfse.xsd". <para />
        /// 
        /// Regras para prefeituras com provedor "PRONIM":<br />
        /// 1) Colocar na tag 'Rps' o atributo "Id" no seguinte padrão: RPS + nº de RPS.<br />
        /// Ex.: &lt;Rps Id="RPS000123"&gt;. <para />
        /// 
        /// Regras para campos:<br />
        /// CPF/CNPJ: Passar o valor sem máscara <para />
        /// Valores (nível de rps): Passar os valores em inglês sem o separador de milhar e com duas casas decimais.<para />
        /// Alíquota: Verificar se a prefeitura aceita valores maiores que zero, caso contrário passar o valor vazio <para />
        /// </summary>
        /// <param name="codMunicipio">Código do município.</param>
        /// <param name="pathArquivoXMLRPS">Local do arquivo XML do RPS.</param>
        /// <param name="provedor">Provedor do serviço NFS-e.</param>
        /// <param name="nomeCertificado">Nome do certificado (responsável pelo envio dos dados).</param>
        /// <param name="pathArquivoXML">Local aonde deve ser gerado o arquivo XML.</param>
        /// <param name="lote">Número do lote.</param>
        /// <param name="retXMLgerado">Retorno do XML gerado.</param>
        /// <param name="msgResultado">Resultado da execução do processo.</param>
        /// <param name="cStat">Código da situação do processo.</param>
        /// <param name="msgResulGravacao">Mensagem de retorno da gravação do arquivo XML (Quando for fazer a gravação).</param>
        /// <param name="cStatGravacao">Mensagem do status da gravação do arquivo XML (Quando for fazer a gravação).</param>
        /// <returns>True (sucesso).<br />False (erro).<para />
        /// 
        /// Tabela de retornos
        /// -1: Certificado não localizado.
        /// -2: Falha na gravação do arquivo.
        /// -3: Erro no XML gerado.
        /// -5: Falta de dados para processamento.
        /// 5800: Arquivo XML gerado com sucesso.</returns>
        public bool GerarLoteRPSV203(string codMunicipio, string pathArquivoXMLRPS, string provedor, ref string nomeCertificado, string pathArquivoXML, string lote, out string retXMLgerado,
                                      out string msgResultado, out int cStat, out string msgResulGravacao, out int cStatGravacao)
        {
            cStat = 0;
            cStatGravacao = 0;
            retXMLgerado = "";
            msgResultado = "";
            msgResulGravacao = "";
            provedor = provedor.ToUpper().Trim();
            nomeCertificado = nomeCertificado.Trim();

            if (string.IsNullOrEmpty(nomeCertificado))
            {
                X509Certificate2 certificado = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, nomeCertificado);
                if (cStat == -1)
                    return false;

                nomeCertificado = certificado.Subject;
                certificado = null;
            }


            XmlDocument xmlRPS = new XmlDocument();

            try
            {
                // The resolver is cleared on the reader so loading the RPS file does not fetch
                // external resources; only XmlException is caught, so a missing file or an IO
                // error still throws.
                using (XmlTextReader xmlTextRead = new XmlTextReader(pathArquivoXMLRPS))
                {
                    xmlTextRead.XmlResolver = null;
                    xmlRPS.Load(xmlTextRead);
                }
            }
            catch (XmlException)
            {
                cStat = -3;
                msgResultado = "Erro ao gerar arquivo XML.";
                return false;
            }

            string CNPJPrestador = "";
            // The prestador document is found by exact text match on InnerXml, so whitespace or
            // attributes between these tags make it go unfound. The offsets skip the searched tag:
            // 26 characters for the CpfCnpj/Cnpj form, 17 for the bare Cnpj form, 25 for Cpf,
            // followed by a 14-digit CNPJ or 11-digit CPF.
            if (xmlRPS.InnerXml.IndexOf("<Prestador><CpfCnpj><Cnpj>") > -1)
                CNPJPrestador = xmlRPS.InnerXml.Substring(xmlRPS.InnerXml.IndexOf("<Prestador><CpfCnpj><Cnpj>") + 26, 14);
            else if (xmlRPS.InnerXml.IndexOf("<Prestador><Cnpj>") > -1)  // Identificar CNPJ Provedor Padrão.
                CNPJPrestador = xmlRPS.InnerXml.Substring(xmlRPS.InnerXml.IndexOf("<Prestador><Cnpj>") + 17, 14);
            else if (xmlRPS.InnerXml.IndexOf("<Prestador><CpfCnpj><Cpf>") > -1)
                CNPJPrestador = xmlRPS.InnerXml.Substring(xmlRPS.InnerXml.IndexOf("<Prestador><CpfCnpj><Cpf>") + 25, 11);

            CNPJPrestador = TrataDados.TratarCNPJCPF(CNPJPrestador);

            // Validation runs only after the document number has been extracted, since it also
            // checks that number's length. It returns true on failure.
            if (ValidarGerarLoteRPSV203(out msgResultado, out cStat, pathArquivoXML, provedor, CNPJPrestador))
                return false;

            string inscrMunicipalPrestador = "";
            // Both markers must be present; the municipal registration is the text between the
            // first "</CpfCnpj><InscricaoMunicipal>" (30 characters) and the closing tags that end
            // the Prestador element.
            if (xmlRPS.InnerXml.IndexOf("</InscricaoMunicipal></Prestador>") > -1 && xmlRPS.InnerXml.IndexOf("</CpfCnpj><InscricaoMunicipal>") > -1)
            {
                inscrMunicipalPrestador = xmlRPS.InnerXml.Substring(xmlRPS.InnerXml.IndexOf("</CpfCnpj><InscricaoMunicipal>") + 30);
                inscrMunicipalPrestador = inscrMunicipalPrestador.Substring(0, inscrMunicipalPrestador.IndexOf("</InscricaoMunicipal></Prestador>"));
            }

            string InnerLote = "";
            if (CNPJPrestador.Length == 14)
            {
                // lote is used both as the LoteRps Id and as NumeroLote. The RPS document's root
                // element, without any XML declaration it has, is placed inside the Rps element.
                InnerLote = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><EnviarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><LoteRps Id = \"" + lote.Trim() + "\" versao=\"2.03\">" +
                            "<NumeroLote>" + lote.Trim() + "</NumeroLote><CpfCnpj><Cnpj>" + CNPJPrestador + "</Cnpj></CpfCnpj>" +
                                                    (inscrMunicipalPrestador == "" ? "" : "<InscricaoMunicipal>" + inscrMunicipalPrestador + "</InscricaoMunicipal>") +
                                                    "<QuantidadeRps>1</QuantidadeRps>" +
                                                    "<ListaRps><Rps>" + xmlRPS.DocumentElement.OuterXml + "</Rps></ListaRps></LoteRps></EnviarLoteRpsEnvio>";
            }
            else if (CNPJPrestador.Length == 11)
            {
                InnerLote = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><EnviarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><LoteRps Id = \"" + lote.Trim() + "\" versao=\"2.03\">" +
                            "<NumeroLote>" + lote.Trim() + "</NumeroLote><CpfCnpj><Cpf>" + CNPJPrestador + "</Cpf></CpfCnpj>" +
                                                    (inscrMunicipalPrestador == "" ? "" : "<InscricaoMunicipal>" + inscrMunicipalPrestador + "</InscricaoMunicipal>") +
                                                    "<QuantidadeRps>1</QuantidadeRps>" +
                                                    "<ListaRps><Rps>" + xmlRPS.DocumentElement.OuterXml + "</Rps></ListaRps></LoteRps></EnviarLoteRpsEnvio>";
            }

            XmlDocument xmlLote = new XmlDocument();
            try
            {
                // Parsing the assembled string catches malformed RPS content before schema
                // validation; the loaded document itself is not used afterwards.
                xmlLote.LoadXml(InnerLote);
            }
            catch (XmlException)
            {
                cStat = -3;
                msgResultado = "Erro ao gerar arquivo XML.";
                return false;
            }

            string path = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
            string pathSchema = path + "\\NFSe_Util\\NFSe_Schemas\\2.03\\nfse_v2-03-2016.xsd";
            if (ManipulaXML.ValidaXMLSchema(pathSchema, "http://www.abrasf.org.br/nfse.xsd", InnerLote, out msgResultado, out cStat))
            {
                if (!ManipulaArquivos.GravarArquivo(out msgResulGravacao, InnerLote, pathArquivoXML))
                {
                    cStatGravacao = -2;
                    return false;
                }
                else
                {
                    cStat = 5800;
                    msgResultado = "Arquivo XML gerado com sucesso.";
                    cStatGravacao = 0;
                    return true;
                }
            }
            else
                return false;
        }


        #region "Rotinas Auxiliares"

        private bool ValidarGerarLoteRPSV203(out string msgResultado, out int cStat, string pathArquivoXML, string provedor, string CNPJCPFPretador)
        {
            cStat = 0;
            msgResultado = "";

            // The output path must end in .XML (any case) and its directory must already exist;
            // the directory is never created here.
            if (string.IsNullOrEmpty(pathArquivoXML) || !Directory.Exists(Path.GetDirectoryName(pathArquivoXML))
                || !pathArquivoXML.ToUpper().EndsWith(".XML"))
            {
                msgResultado = "NFSeGeraLoteRPSv2: local informado no parâmetro sArquivoXML não é válido (" + pathArquivoXML + ").";
                cStat = -5;
                return true;
            }
            else if (string.IsNullOrEmpty(provedor))
            {
                msgResultado = "NFSeGeraLoteRPSv2: não foi informado o nome do provedor do serviço para o qual será gerado o arquivo RPS.";
                cStat = -5;
                return true;
            }
            else if (provedor != "SIL" && provedor != "PRONIM")
            {

                msgResultado = "NFSeGeraLoteRPSv2: provedor informado não é suportado (" + provedor + ").";
                cStat = -5;
                return true;
            }
            else if (string.IsNullOrEmpty(CNPJCPFPretador))
            {
                msgResultado = "NFSeGeraLoteRPSv2: obrigatório informar o CNPJ ou CPF do prestador.";
                cStat = -5;
                return true;
            }
            else if (CNPJCPFPretador.Length != 11 && CNPJCPFPretador.Length != 14)
            {
                msgResultado = "NFSeGeraLoteRPSv2: CNPJ/CPF do prestador informado é inválido (" + CNPJCPFPretador + ").";
                cStat = -5;
                return true;
            }

            return false;
        }
        #endregion

    }
}
