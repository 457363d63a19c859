using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;

namespace Garlerex.Util
{
    /// <summary>
    /// Rotinas de leitura e validação dos XML enviados e recebidos.
    /// </summary>
    internal static class ManipulaXML
    {
        /// <summary>
        /// Conteúdo da primeira tag dentro da primeira tagPai; vazio quando uma das duas não existe.
        /// Trabalha sobre o texto, então aceita fragmentos (várias NFS-e separadas por "|"), tags com
        /// atributos (InfNfse Id="...") e o XML ainda dentro do envelope SOAP.
        /// </summary>
        internal static string BuscaConteudoTag(string xml, string tag, string tagPai)
        {
            if (string.IsNullOrEmpty(xml))
                return "";

            Match pai = Regex.Match(xml, "<(\\w+:)?" + Regex.Escape(tagPai) + "(\\s[^>]*)?>");
            if (!pai.Success)
                return "";

            // Procura a tag só até o fechamento da tagPai; num fragmento sem fechamento, até o fim.
            string conteudoPai = xml.Substring(pai.Index + pai.Length);
            Match fimPai = Regex.Match(conteudoPai, "</(\\w+:)?" + Regex.Escape(tagPai) + "\\s*>");
            if (fimPai.Success)
                conteudoPai = conteudoPai.Substring(0, fimPai.Index);

            Match filho = Regex.Match(conteudoPai, "<(\\w+:)?" + Regex.Escape(tag) + "(\\s[^>]*)?>(.*?)</(\\w+:)?" + Regex.Escape(tag) + "\\s*>", RegexOptions.Singleline);
            return filho.Success ? filho.Groups[3].Value : "";
        }

        /// <summary>
        /// Retira o envelope SOAP da resposta: devolve o XML levado pelo elemento tagResult
        /// (escapado, em CDATA ou como elementos filhos), pronto para o XmlDocument.LoadXml. Sem
        /// esse elemento, devolve o XML levado pelo elemento de resposta do Body.
        /// </summary>
        internal static string RemoveEnvelope(string xml, string tagResult)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            XmlElement resultado = doc.GetElementsByTagName("*").Cast<XmlElement>().FirstOrDefault(e => e.LocalName == tagResult);
            if (resultado == null)
            {
                XmlElement body = doc.GetElementsByTagName("*").Cast<XmlElement>().FirstOrDefault(e => e.LocalName == "Body");
                resultado = body == null ? doc.DocumentElement : body.ChildNodes.OfType<XmlElement>().FirstOrDefault();
            }
            if (resultado == null)
                return "";

            return ConteudoXML(resultado).Trim();
        }

        /// <summary>
        /// O XML levado pelo elemento: o texto (escapado ou em CDATA) ou o elemento filho que tem
        /// filhos; um filho só com texto (como o return da resposta) é seguido até o conteúdo.
        /// </summary>
        private static string ConteudoXML(XmlElement elemento)
        {
            XmlElement filho = elemento.ChildNodes.OfType<XmlElement>().FirstOrDefault();
            if (filho == null)
                return elemento.InnerText;
            if (filho.ChildNodes.OfType<XmlElement>().Any())
                return filho.OuterXml;
            return ConteudoXML(filho);
        }

        /// <summary>
        /// Valida o XML pelo schema do namespace informado. Devolve false com cStat -3 e as
        /// mensagens do validador quando o XML não é válido, e com cStat -9 quando o schema não
        /// pode ser lido.
        /// </summary>
        internal static bool ValidaXMLSchema(string pathSchema, string ns, string xml, out string msgResultado, out int cStat)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            try
            {
                using (FileStream arquivo = File.OpenRead(pathSchema))
                using (XmlReader schema = XmlReader.Create(arquivo))
                {
                    settings.Schemas.Add(ns, schema);
                }
            }
            catch (Exception ex)
            {
                cStat = -9;
                msgResultado = "Não foi possível ler o schema " + pathSchema + ". " + ex.Message;
                return false;
            }

            StringBuilder erros = new StringBuilder();
            settings.ValidationType = ValidationType.Schema;
            settings.ValidationEventHandler += (sender, e) =>
            {
                if (e.Severity == XmlSeverityType.Error)
                    erros.AppendLine(e.Message);
            };

            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
                {
                    while (reader.Read()) { }
                }
            }
            catch (XmlException ex)
            {
                erros.AppendLine(ex.Message);
            }

            if (erros.Length > 0)
            {
                cStat = -3;
                msgResultado = "XML inválido pelo schema: " + erros.ToString().Trim();
                return false;
            }

            cStat = 0;
            msgResultado = "XML validado com sucesso.";
            return true;
        }
    }
}
