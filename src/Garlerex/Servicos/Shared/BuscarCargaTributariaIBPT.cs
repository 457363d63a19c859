/*
 * Queries the IBPT API for a product's or service's approximate tax load. It first strips and
 * checks the CNPJ, validates the parameters, then checks the license, and only then calls the API.
 * tpPesquisa must be set before the call because it selects the produtos or servicos path. The
 * validation accepts only 1 or 2, but ConsultarIBPT called directly treats any value other than 1
 * as servicos. Negative cStat values are local errors; positive ones are HTTP statuses.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using Garlerex.Util;

namespace Garlerex.Servicos.Shared
{
    /// <summary>
    /// Consulta a carga tributária aproximada (IBPT) de um produto ou serviço.
    /// </summary>
    public class BuscarCargaTributariaIBPT
    {
        /// <summary>
        /// Tipo da pesquisa: 1-Produtos, 2-Serviços.
        /// </summary>
        internal int tpPesquisa;

        /// <summary>
        /// Valida os parâmetros e a licença e consulta o webservice do IBPT. retXml é a resposta do
        /// webservice; cStat é o status HTTP da resposta (200: sucesso), negativo nos erros.
        /// </summary>
        internal bool ConsultaCargaTributaria(string token, string CNPJ, string Ncm, string uf, string codExcecaoNCM, string descricao, string unidade,
            string valor, string gtin, string licenca, out string retXml, out int cStat, out string msgResultado, int nTentativa)
        {
            // Set first so every early return leaves retXml defined as empty.
            retXml = "";
            // A 14-digit CNPJ with wrong check digits becomes "", which then fails the length
            // check as an invalid CNPJ. Punctuation is stripped, so "11.222.333/0001-81" becomes
            // 14 digits.
            CNPJ = TrataDados.TratarCNPJCPF(CNPJ);

            // The validator returns true on error, leaving cStat -5 and its message.
            if (ValidaConsultaCargaTributaria("ConsultaCargaTributaria:", token, CNPJ, Ncm, uf, valor, out msgResultado, out cStat))
                return false;

            // This runs after parameter validation, so bad input never reaches the license
            // service. The license is always checked as PRODUCAO and NFeLibrary, and its cStat
            // (-1, -2 or the service's answer) is returned as is.
            if (!ValidaLicenca.ValidarLicenca(licenca, GarlerexDLL.tpAmb.PRODUCAO, ValidaLicenca.Produto.NFeLibrary, out msgResultado, out cStat, false, CNPJ))
            {
                msgResultado = "ConsultaCargaTributaria: " + msgResultado;
                return false;
            }

            return ConsultarIBPT(token, CNPJ, Ncm, uf, codExcecaoNCM, descricao, unidade, valor, gtin, out retXml, out cStat, out msgResultado, nTentativa);
        }

        /// <summary>
        /// Consulta o webservice do IBPT, tentando até nTentativa vezes (no mínimo uma) enquanto não
        /// houver resposta.
        /// </summary>
        internal bool ConsultarIBPT(string token, string CNPJ, string Ncm, string uf, string codExcecaoNCM, string descricao, string unidade,
            string valor, string gtin, out string retXml, out int cStat, out string msgResultado, int nTentativa)
        {
            // These defaults are what the caller gets when no attempt receives any response.
            retXml = "";
            cStat = -6;
            msgResultado = "Webservice do IBPT não respondeu.";

            // Each value is URL-encoded; a null optional value gives null from UrlEncode and
            // becomes an empty parameter in the concatenation.
            string url = "https://apidoni.ibpt.org.br/api/v1/" + (tpPesquisa == 1 ? "produtos" : "servicos") +
                "?token=" + HttpUtility.UrlEncode(token) + "&cnpj=" + HttpUtility.UrlEncode(CNPJ) + "&codigo=" + HttpUtility.UrlEncode(Ncm) +
                "&uf=" + HttpUtility.UrlEncode(uf) + "&ex=" + HttpUtility.UrlEncode(codExcecaoNCM) + "&descricao=" + HttpUtility.UrlEncode(descricao) +
                "&unidadeMedida=" + HttpUtility.UrlEncode(unidade) + "&valor=" + HttpUtility.UrlEncode(valor) + "&gtin=" + HttpUtility.UrlEncode(gtin);
            // Redirected once before the loop, so every attempt uses the same address.
            url = EnderecoWS.Ajustar(url);

            // nTentativa of 0 or less still makes one attempt; 3 makes up to three.
            for (int tentativa = 1; tentativa <= Math.Max(1, nTentativa); tentativa++)
            {
                // A new request is created per attempt because an HttpWebRequest cannot be sent
                // twice.
                HttpWebRequest requisicao = (HttpWebRequest)WebRequest.Create(url);
                requisicao.Accept = "application/xml";
                HttpWebResponse resposta = null;
                try
                {
                    resposta = (HttpWebResponse)requisicao.GetResponse();
                }
                catch (WebException ex)
                {
                    // HTTP error statuses also throw WebException, but then ex.Response carries
                    // the response, so its body and status are still read. Connection failures
                    // leave it null.
                    resposta = (HttpWebResponse)ex.Response;
                    msgResultado = "Webservice do IBPT não respondeu. " + ex.Message;
                }
                // Only attempts with no response are retried; msgResultado keeps the last
                // exception text.
                if (resposta == null)
                    continue;

                using (resposta)
                using (StreamReader leitor = new StreamReader(resposta.GetResponseStream()))
                {
                    retXml = leitor.ReadToEnd();
                    cStat = (int)resposta.StatusCode;
                }
                // Any response other than 200 ends without retrying. For example, a 404 returns
                // false with cStat 404 and the error body in retXml.
                if (cStat == 200)
                {
                    msgResultado = "Consulta realizada com sucesso.";
                    return true;
                }
                msgResultado = "Erro na consulta ao webservice do IBPT (" + cStat + ").";
                return false;
            }

            // All attempts failed without a response: cStat -6 with the last error message.
            return false;
        }

        /// <summary>
        /// Devolve true quando algum parâmetro não é válido.
        /// </summary>
        private bool ValidaConsultaCargaTributaria(string NOME_FUNCAO, string token, string CNPJ, string Ncm, string uf, string valor, out string msgResultado, out int cStat)
        {
            // Preset so each failing branch only needs to set the message.
            cStat = -5;
            decimal numero;
            // The checks run in order and only the first failure is reported. CNPJ is never null
            // here because TratarCNPJCPF always returns a string.
            if (string.IsNullOrEmpty(token))
                msgResultado = NOME_FUNCAO + " o token de acesso ao IBPT não foi informado.";
            else if (CNPJ.Length != 14)
                msgResultado = NOME_FUNCAO + " o CNPJ informado não é válido.";
            else if (string.IsNullOrEmpty(Ncm))
                msgResultado = NOME_FUNCAO + " o código do produto ou serviço não foi informado.";
            else if (uf == null || !Regex.IsMatch(uf, "^[A-Za-z]{2}$"))
                msgResultado = NOME_FUNCAO + " a UF (" + uf + ") não é válida.";
            else if (!decimal.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out numero))
                msgResultado = NOME_FUNCAO + " o valor (" + valor + ") não é válido. Informe o valor com ponto decimal.";
            else if (tpPesquisa != 1 && tpPesquisa != 2)
                msgResultado = NOME_FUNCAO + " o tipo de pesquisa (" + tpPesquisa + ") não é válido. Informe 1-Produtos ou 2-Serviços.";
            else
            {
                // false means valid. The parsed decimal is discarded and valor is sent exactly as
                // given, for example "1234.56". The UF pattern accepts either case, such as "sp".
                cStat = 0;
                msgResultado = "";
                return false;
            }
            return true;
        }
    }
}
