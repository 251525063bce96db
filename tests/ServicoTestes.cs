/*
 * Runs the plug-in against the inherited test service, whose Url is passed to each call, and
 * checks the replies, the plug-in log and the files kept under lotes. Queries and cancellations
 * depend on what an earlier send in the same test stored, so each test sends first and queries
 * afterwards. Several checks read the log at nfsecomum.Log.ARQUIVO to see a request as converted
 * and as signed, and a lot refused by the schema is shown never to reach the service.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using Xunit;

namespace plugin_abase.Testes
{
    public class ServicoTestes : ComServico
    {
        /// <summary>
        /// ABRASF namespace, used both to check a reply's root element and to pick ABRASF elements
        /// by name.
        /// </summary>
        private const string ABRASF = "http://www.abrasf.org.br/nfse.xsd";

        /// <summary>The last request the plug-in logged as converted, before it was signed.</summary>
        private static string UltimoPedido()
        {
            string log = File.ReadAllText(nfsecomum.Log.ARQUIVO);
            // Takes the text from the last "ENVIO convertido" marker up to the next "ENVIO
            // assinado", so only the most recent request is returned. If no request was logged,
            // LastIndexOf gives -1 and Substring throws.
            string pedido = log.Substring(log.LastIndexOf("ENVIO convertido"));
            return pedido.Substring(0, pedido.IndexOf("ENVIO assinado"));
        }

        [Fact]
        public void EnviarLoteDeUmRpsAssinaEnviaEGuardaOsArquivos()
        {
            // For lot 7 with RPS 10, the protocol is the RPS number and series joined by a dot,
            // 10.A.
            XmlDocument resposta = Xml(Envia(Lote("7", "10")));

            Assert.Equal(ABRASF, resposta.DocumentElement.NamespaceURI);
            Assert.Equal("7", Texto(resposta, "NumeroLote"));
            Assert.Equal("2026-12-01T10:00:00", Texto(resposta, "DataRecebimento"));
            Assert.Equal("10.A", Texto(resposta, "Protocolo"));
            string log = File.ReadAllText(nfsecomum.Log.ARQUIVO);
            // Exactly two signatures are expected, one referencing the lot id lote7 and one the
            // RPS id rps10.
            Assert.Equal(2, Regex.Matches(log, "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\">").Count);
            Assert.Contains("URI=\"#lote7\"", log);
            Assert.Contains("URI=\"#rps10\"", log);
            // The signed request is logged on one line after its marker. Each signature in it must
            // verify with the key it carries, which CheckSignature() uses when given no key.
            XmlDocument assinado = Xml(Regex.Match(log, "ENVIO assinado\\s+(<[^\r\n]*)").Groups[1].Value);
            foreach (XmlElement assinatura in assinado.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
            {
                SignedXml verificador = new SignedXml(assinado);
                verificador.LoadXml(assinatura);
                Assert.True(verificador.CheckSignature(), assinatura.OuterXml);
            }
            Assert.True(File.Exists(Path.Combine("lotes", "A.10." + CNPJ)));
            string[] lote = File.ReadAllLines(Path.Combine("lotes", CNPJ + ".A.10"));
            Assert.Equal(new[] { "7", "A", "1" }, new[] { lote[0], lote[3], lote[4] });
        }

        [Fact]
        public void EnviarLoteDeDoisRpsDevolveOProtocoloDoPrimeiroRps()
        {
            XmlDocument resposta = Xml(Envia(Lote("8", "20", "21")));

            Assert.Equal("8", Texto(resposta, "NumeroLote"));
            Assert.NotNull(Texto(resposta, "DataRecebimento"));
            // With two RPS, the protocol gains a third part, giving 20.A.1 for first RPS 20 in
            // series A.
            Assert.Equal("20.A.1", Texto(resposta, "Protocolo"));
        }

        [Fact]
        public void EnviarLoteComDuasFaltasDevolveAsDuasMensagens()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Lote("9", "X1");
            // RPS number X1 and a zero service value are both faults, so one ABRASF reply must
            // carry E102 and then E103.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = 0m;

            XmlDocument resposta = Xml(Envia(envio));

            Assert.Equal(ABRASF, resposta.DocumentElement.NamespaceURI);
            XmlNodeList codigos = resposta.GetElementsByTagName("Codigo", ABRASF);
            Assert.Equal(new[] { "E102", "E103" }, codigos.Cast<XmlNode>().Select(c => c.InnerText));
            Assert.Contains("X1", Texto(resposta, "Mensagem"));
        }

        [Fact]
        public void EnviarORpsDuasVezesConsultaANotaPeloRpsEGuarda()
        {
            Envia(Lote("1", "10"));
            // Deleting the series.number.CNPJ file left by the first send lets the test see
            // whether the second send rewrites it.
            File.Delete(Path.Combine("lotes", "A.10." + CNPJ));

            // Resending RPS 10 in lot 2 still returns protocol 10.A. The log shows error L030
            // being handled, and the rewritten file holds the query-by-RPS reply for NFS-e 1.
            XmlDocument resposta = Xml(Envia(Lote("2", "10")));

            Assert.Equal("10.A", Texto(resposta, "Protocolo"));
            XmlDocument salvo = Xml(File.ReadAllText(Path.Combine("lotes", "A.10." + CNPJ)));
            Assert.Equal("ConsultarNfseRpsResposta", salvo.DocumentElement.LocalName);
            Assert.Equal("1", Texto(salvo, "Numero"));
            Assert.Contains("Tratamento do erro L030", File.ReadAllText(nfsecomum.Log.ARQUIVO));
        }

        [Fact]
        public void EnviarLoteSincronoDevolveOLoteProcessadoOuAsMensagensDoEnvio()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio recusado = Lote("9", "30");
            recusado.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = 0m;
            string resposta = null;
            // A refused lot returns the send reply itself with E102, and no lot query is logged.
            plugin.BeltaroEnviarLoteRpsSincrono(recusado, servico.Url, Certificado(), 2, 0, ref resposta);
            XmlDocument doc = Xml(resposta);
            Assert.Equal("EnviarLoteRpsResposta", doc.DocumentElement.LocalName);
            Assert.Equal("E102", Texto(doc, "Codigo"));
            Assert.DoesNotContain("BeltaroConsultarLoteRps", File.ReadAllText(nfsecomum.Log.ARQUIVO));

            // An accepted lot is followed by a lot query, so the reply carries NFS-e 1 and, as the
            // second ABRASF Numero, RPS 20.
            plugin.BeltaroEnviarLoteRpsSincrono(Lote("8", "20", "21"), servico.Url, Certificado(), 2, 0, ref resposta);
            doc = Xml(resposta);
            Assert.Equal("ConsultarLoteRpsResposta", doc.DocumentElement.LocalName);
            Assert.Equal("4", Texto(doc, "Situacao"));
            Assert.Equal("1", Texto(doc, "Numero"));
            Assert.Equal("20", doc.GetElementsByTagName("Numero", ABRASF)[1].InnerText);
        }

        [Fact]
        public void ConsultarLotePeloProtocoloDoEnvioEPorUmDesconhecido()
        {
            // The protocol the send returned, 10.A, is fed straight back as the lot query key.
            string protocolo = Texto(Xml(Envia(Lote("7", "10"))), "Protocolo");

            string resposta = null;
            plugin.BeltaroConsultarLoteRps(ConsultaLote(protocolo), servico.Url, null, ref resposta);
            XmlDocument doc = Xml(resposta);
            Assert.Equal("ConsultarLoteRpsResposta", doc.DocumentElement.LocalName);
            Assert.Equal("4", Texto(doc, "Situacao"));
            Assert.Equal("1", Texto(doc, "Numero"));
            Assert.NotEmpty(Texto(doc, "CodigoVerificacao"));

            // An unknown protocol gives Situacao 1 with E86, and the message echoes 999.
            plugin.BeltaroConsultarLoteRps(ConsultaLote("999"), servico.Url, null, ref resposta);
            doc = Xml(resposta);
            Assert.Equal("1", Texto(doc, "Situacao"));
            Assert.Equal("E86", Texto(doc, "Codigo"));
            Assert.Contains("999", Texto(doc, "Mensagem"));
        }

        [Fact]
        public void ConsultarLotePeloProtocoloDoServicoLeAsNotas()
        {
            // Protocol 1 has no dot, yet the reply lists the lot's notes: NFS-e 1 first, then RPS
            // 20 among the ABRASF Numero elements.
            Envia(Lote("8", "20", "21"));

            string resposta = null;
            plugin.BeltaroConsultarLoteRps(ConsultaLote("1"), servico.Url, null, ref resposta);

            XmlDocument doc = Xml(resposta);
            Assert.Equal(ABRASF, doc.DocumentElement.NamespaceURI);
            Assert.Equal("4", Texto(doc, "Situacao"));
            Assert.Equal("1", Texto(doc, "Numero"));
            Assert.Equal("20", doc.GetElementsByTagName("Numero", ABRASF)[1].InnerText);
        }

        [Fact]
        public void ConsultarLotePorRpsNuncaEnviadoDevolveSituacao3EAMensagem()
        {
            string resposta = null;
            // 55.A has the number.series form of a protocol, but its RPS was never sent, so the
            // reply has Situacao 3 with E92.
            plugin.BeltaroConsultarLoteRps(ConsultaLote("55.A"), servico.Url, null, ref resposta);

            XmlDocument doc = Xml(resposta);
            Assert.Equal("ConsultarLoteRpsResposta", doc.DocumentElement.LocalName);
            Assert.Equal("3", Texto(doc, "Situacao"));
            Assert.Equal("E92", Texto(doc, "Codigo"));
        }

        [Fact]
        public void ConsultarRpsEmitidoENuncaEnviado()
        {
            Envia(Lote("7", "10"));

            string resposta = null;
            // The RPS number comes back as given, 0010 with its zeros, while the note found is
            // NFS-e 1 with Status 1.
            plugin.BeltaroConsultarNfseRps(ConsultaRps("0010"), servico.Url, null, ref resposta);
            XmlDocument doc = Xml(resposta);
            Assert.Equal("1", Texto(doc, "Numero"));
            Assert.Equal("1", Texto(doc, "Status"));
            Assert.Equal("0010", doc.GetElementsByTagName("Numero", ABRASF)[1].InnerText);

            // RPS 11 was never sent, so no CompNfse comes back, only E92 with a correction text.
            plugin.BeltaroConsultarNfseRps(ConsultaRps("11"), servico.Url, null, ref resposta);
            doc = Xml(resposta);
            Assert.Null(Texto(doc, "CompNfse"));
            Assert.Equal("E92", Texto(doc, "Codigo"));
            Assert.NotEmpty(Texto(doc, "Correcao"));
        }

        [Fact]
        public void CancelarNotaEmitidaComESemCodigoDeCancelamentoEUmaDesconhecida()
        {
            // Lot 7 with RPS 10 and 11 issues NFS-e 1 and 2, which the cancellations below target.
            Envia(Lote("7", "10", "11"));

            string resposta = null;
            plugin.BeltaroCancelarNfse(Cancelamento("1"), servico.Url, Certificado(), ref resposta);
            XmlDocument doc = Xml(resposta);
            Assert.Equal("CancelarNfseResposta", doc.DocumentElement.LocalName);
            Assert.Equal("1", Texto(doc, "Numero"));
            Assert.Equal(CNPJ, Texto(doc, "Cnpj"));
            Assert.Equal("4205407", Texto(doc, "CodigoMunicipio"));
            // Without the setting, the converted request carries no CodigoCancelamento.
            Assert.DoesNotContain("CodigoCancelamento", UltimoPedido());

            // Writes the settings file with a section for the CNPJ that turns on
            // EnviarCodigoCancelamento.
            File.WriteAllText(Funcoes.FunGenericas.ARQUIVO, "[" + CNPJ + "]\nEnviarCodigoCancelamento=Sim\n");
            // 000000000002 loses its leading zeros: the reply names NFS-e 2, and the request
            // carries CodigoCancelamento 2.
            plugin.BeltaroCancelarNfse(Cancelamento("000000000002"), servico.Url, Certificado(), ref resposta);
            doc = Xml(resposta);
            Assert.Equal("2", Texto(doc, "Numero"));
            Assert.Equal(INSCRICAO, Texto(doc, "InscricaoMunicipal"));
            Assert.Contains("<CodigoCancelamento>2</CodigoCancelamento>", UltimoPedido());

            // Cancelling NFS-e 1 a second time returns E80 and no Cnpj identification.
            plugin.BeltaroCancelarNfse(Cancelamento("1"), servico.Url, Certificado(), ref resposta);
            doc = Xml(resposta);
            Assert.Equal("E80", Texto(doc, "Codigo"));
            Assert.Null(Texto(doc, "Cnpj"));

            // Removing the settings file restores the default before the unknown note 99, which is
            // answered with E79.
            File.Delete(Funcoes.FunGenericas.ARQUIVO);
            plugin.BeltaroCancelarNfse(Cancelamento("99"), servico.Url, Certificado(), ref resposta);
            doc = Xml(resposta);
            Assert.Equal("E79", Texto(doc, "Codigo"));
        }

        [Fact]
        public void LoteRecusadoPeloEsquemaNaoChegaAoServico()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Lote("7", "10");
            // Dropping NumeroLote makes Envia throw a schema error that names the element.
            envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote = null;

            XmlSchemaValidationException erro = Assert.Throws<XmlSchemaValidationException>(() => Envia(envio));

            Assert.Contains("NumeroLote", erro.Message);
            string resposta = null;
            // The RPS query still answers E92, showing that the refused lot never reached the
            // service.
            plugin.BeltaroConsultarNfseRps(ConsultaRps("10"), servico.Url, null, ref resposta);
            Assert.Equal("E92", Texto(Xml(resposta), "Codigo"));
        }
    }
}
