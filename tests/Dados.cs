using System;
using System.IO;
using System.Linq;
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
        private readonly string pastaAnterior = Directory.GetCurrentDirectory();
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

        protected static BeltaroConsultarLoteRpsEnvio ConsultaLote(string protocolo)
        {
            return new BeltaroConsultarLoteRpsEnvio { Ambiente = 2, Credenciais = Credenciais(), ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio { Prestador = Prestador(), Protocolo = protocolo } };
        }
    }
}
