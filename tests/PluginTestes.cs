/*
 * Exercises the plug-in's Beltaro entry points in cases that need no running service, or only a
 * one-shot local listener. It covers the unimplemented range query, lot queries answered from
 * files under the lotes folder, and the trimming of NFS-e numbers. It also checks that a converted
 * lot validates against nfse_abase.xsd and that the process-wide server certificate check behaves.
 * The plugin instance, CNPJ and the Lote, ConsultaLote and Certificado helpers are inherited. The
 * lot-query test reuses one resposta variable and relies on the file a successful send leaves in
 * lotes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Funcoes;
using Xunit;

namespace plugin_abase.Testes
{
    public class PluginTestes : Dados
    {
        // A loopback address where nothing listens: any call to the service would fail.
        private const string SEM_SERVICO = "http://127.0.0.1:9/webservice/nfsews.asmx";

        [Fact]
        public void ConsultarNfseRespondeQueAFaixaNaoEstaImplementada()
        {
            string resposta = null;
            // An empty request is enough, because the reply is built without contacting the URL.
            plugin.BeltaroConsultarNfse(new nfsetipos.BeltaroConsultarNfseEnvio(), SEM_SERVICO, null, ref resposta);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resposta);
            // The reply is an ABRASF document, in the ABRASF namespace, whose message names the
            // range operation.
            Assert.Equal("ConsultarNfseFaixaResposta", doc.DocumentElement.LocalName);
            Assert.Equal("http://www.abrasf.org.br/nfse.xsd", doc.DocumentElement.NamespaceURI);
            Assert.Contains("ConsultarNfseFaixa", doc.GetElementsByTagName("Mensagem")[0].InnerText);
        }

        [Fact]
        public void ConsultarLoteSemPontoRespondeDoArquivoSemChamarOServico()
        {
            Directory.CreateDirectory("lotes");
            File.WriteAllLines(Path.Combine("lotes", CNPJ + ".4711"), new[] { "77", "ABC123", "2026-12-01T10:00:00", "A", "1" });

            string resposta = null;
            // A protocol with no dot is answered from that file, so the unreachable URL is never
            // called, and Situacao 4 is expected.
            plugin.BeltaroConsultarLoteRps(ConsultaLote("4711"), SEM_SERVICO, null, ref resposta);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resposta);
            Assert.Equal("4", doc.GetElementsByTagName("Situacao")[0].InnerText);
            Assert.Equal("77", doc.GetElementsByTagName("Numero")[0].InnerText);
            Assert.Equal("ABC123", doc.GetElementsByTagName("CodigoVerificacao")[0].InnerText);
            Assert.Equal("A", doc.GetElementsByTagName("Serie")[0].InnerText);

            // A service that issues the invoice directly, with no verification code: the file saved
            // for its number is read back with the RPS's date, series and type.
            string url = "http://127.0.0.1:" + ComServico.PortaLivre() + "/";
            // The listener answers exactly one request with the EMISSAO_DIRETA envelope. It is
            // disposed before the later query, so that query can only be served from a saved file.
            using (HttpListener servico = new HttpListener())
            {
                servico.Prefixes.Add(url);
                servico.Start();
                servico.BeginGetContext(r =>
                {
                    HttpListenerContext contexto = servico.EndGetContext(r);
                    byte[] corpo = Encoding.UTF8.GetBytes(EMISSAO_DIRETA);
                    contexto.Response.ContentType = "text/xml; charset=utf-8";
                    contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                    contexto.Response.Close();
                }, null);
                // Sending RPS 10 in lot 5 gets NFS-e 57 at once, and the query for protocol 57
                // then reads what the plug-in saved for that number.
                plugin.BeltaroEnviarLoteRps(Lote("5", "10"), url, null, ref resposta);
            }
            plugin.BeltaroConsultarLoteRps(ConsultaLote("57"), SEM_SERVICO, null, ref resposta);
            doc.LoadXml(resposta);
            // The issue date comes from the service reply, while Serie and Tipo come from the RPS
            // that was sent, since the canned reply carries neither.
            Assert.Equal("2026-12-14T09:30:00", doc.GetElementsByTagName("DataEmissao")[0].InnerText);
            Assert.Equal("A", doc.GetElementsByTagName("Serie")[0].InnerText);
            Assert.Equal("1", doc.GetElementsByTagName("Tipo")[0].InnerText);
        }

        /// <summary>
        /// Canned RecepcionarLoteRps reply holding a GerarNfseResposta with NFS-e 57 and its issue
        /// date, but no verification code.
        /// </summary>
        private const string EMISSAO_DIRETA = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><RecepcionarLoteRpsResponse xmlns=\"http://nfse.abase.com.br/NFSeWS\"><RecepcionarLoteRpsResult>"
            + "<GerarNfseResposta xmlns=\"http://nfse.abase.com.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse><InfNfse><Numero>57</Numero><DataEmissao>2026-12-14T09:30:00</DataEmissao></InfNfse></Nfse></CompNfse></ListaNfse></GerarNfseResposta>"
            + "</RecepcionarLoteRpsResult></RecepcionarLoteRpsResponse></soap:Body></soap:Envelope>";

        [Fact]
        public void RetornaNumeroNfseCortaPrefixoLongoZerosEVazio()
        {
            // The cases pin the result: a twelve-digit value keeps only its trailing 123, leading
            // zeros are dropped, and an empty string becomes 0.
            Assert.Equal("123", plugin.retornaNumeroNfse("202400000123"));
            Assert.Equal("45", plugin.retornaNumeroNfse("000045"));
            Assert.Equal("0", plugin.retornaNumeroNfse(""));
        }

        /// <summary>
        /// Runs the plug-in's conversion on the inner EnviarLoteRpsEnvio, passing the outer
        /// envelope too. It serializes the result with XmlSerializer and reloads the text as an
        /// XmlDocument so the validator can check it.
        /// </summary>
        private XmlDocument Serializa(nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            StringWriter texto = new StringWriter();
            new XmlSerializer(typeof(nfse_abase.EnviarLoteRpsEnvio)).Serialize(texto, plugin.ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(texto.ToString());
            return doc;
        }

        [Fact]
        public void LoteConvertidoValidaPeloEsquemaESemCampoObrigatorioERecusado()
        {
            // A lot with RPS 10 and 11 must pass the schema. With Discriminacao removed, the
            // validator throws instead, and its message names the missing element.
            ValidadorXml.ValidaXML("http://nfse.abase.com.br/nfse.xsd", "nfse_abase.xsd", Serializa(Lote("1", "10", "11")));

            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Lote("1", "10");
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = null;
            XmlSchemaValidationException erro = Assert.Throws<XmlSchemaValidationException>(() => ValidadorXml.ValidaXML("http://nfse.abase.com.br/nfse.xsd", "nfse_abase.xsd", Serializa(envio)));
            Assert.Contains("Discriminacao", erro.Message);
        }

        [Fact]
        public void CertificadoDoServidorSoValeSemErros()
        {
            // Reads whatever callback is registered process-wide. It must accept a certificate
            // only when the policy errors are None, so a name mismatch is refused.
            RemoteCertificateValidationCallback validacao = System.Net.ServicePointManager.ServerCertificateValidationCallback;

            Assert.True(validacao(null, Certificado(), null, SslPolicyErrors.None));
            Assert.False(validacao(null, Certificado(), null, SslPolicyErrors.RemoteCertificateNameMismatch));
        }
    }
}
