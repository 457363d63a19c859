/*
 * Writes a minimal RPS XML into a temporary folder and has GeraLoteRPSV203 build a lote from it.
 * That lote path is then given to EnviarLoteRPSv203Sincrono, and each step's status is printed.
 * The send call reuses the same pathLote and the certificado variable that the lote call received
 * by ref, so the lote step must run first.
 */
using System;
using System.IO;
using Garlerex.Servicos.NFSe.ABRASF2_03;
using NFSe_DLL.Servicos.NFSe.ABRASF2_03;

namespace Exemplo
{
    /// <summary>
    /// Gera um lote de RPS (3550407, provedor SIL) a partir de um RPS e o envia pelo serviço
    /// síncrono ao endereço de GARLEREX_URL_WS. Uso: Exemplo.exe [licença]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // With no argument, the fixed text is sent as the license.
            string licenca = args.Length > 0 ? args[0] : "LICENCA-DO-EXEMPLO";
            string pasta = Path.Combine(Path.GetTempPath(), "garlerex-exemplo");
            // CreateDirectory does nothing when the folder exists, so repeated runs reuse it and
            // WriteAllText overwrites rps.xml.
            Directory.CreateDirectory(pasta);
            string pathRPS = Path.Combine(pasta, "rps.xml");
            File.WriteAllText(pathRPS, "<InfDeclaracaoPrestacaoServico Id=\"RPS1\"><Rps><IdentificacaoRps><Numero>1</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>" +
                "<DataEmissao>" + DateTime.Today.ToString("yyyy-MM-dd") + "</DataEmissao><Status>1</Status></Rps><Servico><Valores><ValorServicos>100.00</ValorServicos></Valores>" +
                "<Discriminacao>Suporte técnico</Discriminacao></Servico><Prestador><CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj><InscricaoMunicipal>12345</InscricaoMunicipal></Prestador></InfDeclaracaoPrestacaoServico>");

            // certificado starts empty and goes by ref to the lote call, which can change it
            // before the send call uses it.
            string certificado = "", xml, msg, msgGravacao;
            int cStat, cStatGravacao;
            string pathLote = Path.Combine(pasta, "lote.xml");
            new GeraLoteRPSV203().GerarLoteRPSV203("3550407", pathRPS, "SIL", ref certificado, pathLote, "1", out xml, out msg, out cStat, out msgGravacao, out cStatGravacao);
            Console.WriteLine("Lote: " + cStat + " - " + msg + " (" + pathLote + ")");

            string msgDados, nrNFSe, dtReceb, prot, lsNFSe, lsMsgRet, lsMsgAlerta, lsMsgLote, soapEnviada, soapRecebida;
            int cdGrav;
            // The argument 2 matches GarlerexDLL.tpAmb.HOMOLOGACAO. cStat and msg are overwritten
            // here, after the lote results were already printed.
            new EnviaLoteRPSv203Sincrono().EnviarLoteRPSv203Sincrono("3550407", certificado, 2, "2.03", pathLote, out msgDados, out cStat, out msg, "11222333000181",
                out nrNFSe, out dtReceb, out prot, out lsNFSe, out lsMsgRet, out lsMsgAlerta, out lsMsgLote, out soapEnviada, out soapRecebida, out cdGrav, "", "", "", licenca);
            // Shows the GARLEREX_URL_WS value that EnderecoWS.Ajustar uses to redirect requests;
            // when it is unset, the parentheses print empty.
            Console.WriteLine("Envio (" + Environment.GetEnvironmentVariable("GARLEREX_URL_WS") + "): " + cStat + " - " + msg);
        }
    }
}
