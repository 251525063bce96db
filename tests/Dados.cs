using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using nfsetipos;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace plugin_abase.Testes
{
    /// <summary>
    /// Each test runs in a working folder of its own, where the plug-in writes lotes/ and the log and
    /// reads the settings; requests are built as the integrator hands them over.
    /// </summary>
    public abstract class Dados : IDisposable
    {
        public const string CNPJ = "11222333000181";
        public const string INSCRICAO = "12345";
        /// <summary>
        /// A field initializer runs before the constructor body switches folders, so this keeps the
        /// directory that was current before the test.
        /// </summary>
        private readonly string pastaAnterior = Directory.GetCurrentDirectory();
        /// <summary>
        /// The name is "plugin_abase_" plus the GUID as 32 hex digits with no hyphens, so each
        /// instance gets its own folder for lotes/ and the log.
        /// </summary>
        protected readonly string pasta = Path.Combine(Path.GetTempPath(), "plugin_abase_" + Guid.NewGuid().ToString("N"));
        protected readonly plugins.plugin_abase plugin = new plugins.plugin_abase();

        protected Dados()
        {
            Directory.CreateDirectory(pasta);
            Directory.SetCurrentDirectory(pasta);
        }

        public virtual void Dispose()
        {
            Directory.SetCurrentDirectory(pastaAnterior);
        }

        protected static XmlDocument Xml(string texto)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(texto);
            return doc;
        }

        /// <summary>The text of the first element with that local name, or null.</summary>
        protected static string Texto(XmlDocument doc, string nome)
        {
            // The "*" namespace matches the local name in any namespace. Indexing an empty node
            // list gives null, which becomes a null result.
            XmlNode no = doc.GetElementsByTagName(nome, "*")[0];
            return no == null ? null : no.InnerText;
        }

        protected static X509Certificate2 Certificado()
        {
            // The certificate is loaded from the test assembly's folder, not the current one,
            // since the constructor has moved the current directory to the empty test folder.
            return new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certificado_teste.pfx"), "teste");
        }

        protected static tcIdentificacaoPrestador Prestador()
        {
            return new tcIdentificacaoPrestador { CpfCnpj = new tcCpfCnpj { Item = CNPJ, ItemElementName = ItemChoiceType.Cnpj }, InscricaoMunicipal = INSCRICAO };
        }

        protected static tcIdentificacaoRps IdentificacaoRps(string numero)
        {
            return new tcIdentificacaoRps { Numero = numero, Serie = "A", Tipo = 1 };
        }

        protected static tcCredenciais Credenciais()
        {
            return new tcCredenciais { Usuario = "usuario", Senha = "senha" };
        }

        protected static tcDeclaracaoPrestacaoServico Rps(string numero)
        {
            return new tcDeclaracaoPrestacaoServico
            {
                InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico
                {
                    Rps = new tcInfRps { Id = "rps" + numero, IdentificacaoRps = IdentificacaoRps(numero), DataEmissao = new DateTime(2026, 12, 1, 10, 0, 0), Status = 1 },
                    Competencia = new DateTime(2026, 12, 1),
                    Servico = new tcDadosServico
                    {
                        Valores = new tcValoresDeclaracaoServico { ValorServicos = 100m, Aliquota = 2m, AliquotaSpecified = true },
                        IssRetido = 2,
                        ItemListaServico = "01.07",
                        CodigoTributacaoMunicipio = "107",
                        Discriminacao = "Suporte técnico",
                        CodigoMunicipio = 4205407,
                        ExigibilidadeISS = 1
                    },
                    Prestador = Prestador(),
                    OptanteSimplesNacional = 2,
                    IncentivoFiscal = 2
                }
            };
        }

        protected static BeltaroEnviarLoteRpsEnvio Lote(string numeroLote, params string[] numerosRps)
        {
            return new BeltaroEnviarLoteRpsEnvio
            {
                Ambiente = 2,
                Credenciais = Credenciais(),
                EnviarLoteRpsEnvio = new EnviarLoteRpsEnvio
                {
                    LoteRps = new tcLoteRps
                    {
                        Id = "lote" + numeroLote,
                        NumeroLote = numeroLote,
                        CpfCnpj = Prestador().CpfCnpj,
                        InscricaoMunicipal = INSCRICAO,
                        QuantidadeRps = numerosRps.Length,
                        ListaRps = numerosRps.Select(Rps).ToArray()
                    }
                },
                ComplementoLote = new tcComplementoLote { DadosPrestador = new tcDadosPrestador { IdentificacaoPrestador = Prestador() } },
                ComplementoRps = numerosRps.Select(n => new tcComplementoRps { IdentificacaoRps = IdentificacaoRps(n) }).ToArray()
            };
        }

        protected static BeltaroConsultarNfseRpsEnvio ConsultaRps(string numero)
        {
            return new BeltaroConsultarNfseRpsEnvio { Ambiente = 2, Credenciais = Credenciais(), ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio { Prestador = Prestador(), IdentificacaoRps = IdentificacaoRps(numero) } };
        }

        protected static BeltaroCancelarNfseEnvio Cancelamento(string numeroNfse)
        {
            tcIdentificacaoNfse nfse = new tcIdentificacaoNfse { Numero = numeroNfse, CpfCnpj = Prestador().CpfCnpj, InscricaoMunicipal = INSCRICAO, CodigoMunicipio = 4205407 };
            return new BeltaroCancelarNfseEnvio { Ambiente = 2, Credenciais = Credenciais(), CancelarNfseEnvio = new CancelarNfseEnvio { Pedido = new tcPedidoCancelamento { InfPedidoCancelamento = new tcInfPedidoCancelamento { Id = "canc" + numeroNfse, IdentificacaoNfse = nfse, CodigoCancelamento = 2 } } } };
        }

        protected static BeltaroConsultarLoteRpsEnvio ConsultaLote(string protocolo)
        {
            return new BeltaroConsultarLoteRpsEnvio { Ambiente = 2, Credenciais = Credenciais(), ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio { Prestador = Prestador(), Protocolo = protocolo } };
        }
    }

    /// <summary>
    /// Tests that reach the service: each starts its own NFSeWS stand-in on a free loopback port.
    /// </summary>
    public abstract class ComServico : Dados
    {
        protected readonly NFSeWS.Servidor servico;

        protected ComServico()
        {
            servico = new NFSeWS.Servidor(PortaLivre());
        }

        /// <summary>
        /// Port 0 lets the system pick an unused loopback port. The listener is stopped at once so
        /// that the Servidor constructor can bind that port.
        /// </summary>
        public static int PortaLivre()
        {
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            return porta;
        }

        /// <summary>
        /// Closing the server makes GetContext throw in its listening thread, which ends that
        /// thread before the working folder is restored.
        /// </summary>
        public override void Dispose()
        {
            servico.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// resposta starts as null, so the result stays null unless the plug-in sets it through the
        /// ref argument.
        /// </summary>
        protected string Envia(BeltaroEnviarLoteRpsEnvio envio)
        {
            string resposta = null;
            plugin.BeltaroEnviarLoteRps(envio, servico.Url, Certificado(), ref resposta);
            return resposta;
        }
    }
}
