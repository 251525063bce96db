// Stand-in for the integrator's common library (the integrator is the host program that loads the
// plug-in), which can't be had: the interface through which the integrator calls a plug-in, the log,
// and the standard answer for an operation that is not implemented.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using nfsetipos;

namespace nfsecomum
{
    /// <summary>
    /// The contract between the integrator and a municipal plug-in. Each operation puts in resposta
    /// the XML the integrator reads, in the ABRASF namespace.
    /// </summary>
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    /// <summary>
    /// Appends timestamped lines to the file integrador.log in the working folder.
    /// </summary>
    public static class Log
    {
        public const string ARQUIVO = "integrador.log";
        private static readonly object trava = new object();

        public static void WriteLine(string texto)
        {
            lock (trava)
                File.AppendAllText(ARQUIVO, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + texto + Environment.NewLine);
        }
    }

    public static class Rotinas
    {
        /// <summary>
        /// The answer, in the ABRASF namespace, for an operation the plug-in does not do: the root is
        /// operacao + "Resposta", with one MensagemRetorno naming the operation.
        /// </summary>
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>"
                + "<Codigo>E999</Codigo>"
                + "<Mensagem>Operação " + operacao + " não implementada para esta prefeitura.</Mensagem>"
                + "<Correcao>Utilize outra operação disponível no plugin.</Correcao>"
                + "</MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }
}
