/*
 * XmlSerializer bindings for the municipal service's own schema namespace, used to write the
 * requests sent to it and to read its answers. Most types mirror same-named ABRASF types in
 * nfsetipos. The two sets are still distinct .NET types in different namespaces, and some members
 * differ in type or presence, so values can't be assigned across and must be copied member by
 * member. Optional value members follow the XmlSerializer Specified pattern. Choice members either
 * pair an object with an element-name enum or are told apart by runtime type. The documents that
 * can stand alone carry XmlRoot.
 */
using System;
using System.Xml.Serialization;

// XML types of the municipal NFS-e service, in the namespace of its schema (nfse_abase.xsd), with
// only the members that plugin_abase reads or fills.
namespace nfse_abase
{
    internal static class Esquema
    {
        /// <summary>
        /// Every XmlType and XmlRoot in this file uses this namespace, so it must equal the target
        /// namespace of the service's schema. Otherwise elements are written and expected under the
        /// wrong name.
        /// </summary>
        public const string NAMESPACE = "http://nfse.abase.com.br/nfse.xsd";
    }

    /// <summary>
    /// The value names must be the element names Cnpj and Cpf, since XmlSerializer maps choices to
    /// enum members by name. IncludeInSchema = false keeps the enum out of generated schemas.
    /// </summary>
    [XmlType(IncludeInSchema = false, Namespace = Esquema.NAMESPACE)]
    public enum ItemChoiceType { Cnpj, Cpf }

    /// <summary>
    /// Same name-based pairing for the four element names that EnviarLoteRpsResposta.Items can
    /// hold.
    /// </summary>
    [XmlType(IncludeInSchema = false, Namespace = Esquema.NAMESPACE)]
    public enum ItemsChoiceType3 { DataRecebimento, ListaMensagemRetorno, NumeroLote, Protocolo }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcCpfCnpj
    {
        /// <summary>
        /// When writing, ItemElementName picks the tag for Item. Its default is Cnpj, the first
        /// enum value, so a CPF needs Cpf set explicitly. When reading, the serializer sets
        /// ItemElementName from the tag it found.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
        public sbyte Status;
        public tcIdentificacaoRps RpsSubstituido;
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        /// <summary>
        /// XmlSerializer writes ValorDeducoes only while ValorDeducoesSpecified is true, and it
        /// sets the flag when it reads the element. A value set without its flag is silently
        /// dropped. ValorServicos has no flag, so it is always written, zero included.
        /// </summary>
        [XmlIgnore] public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore] public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore] public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore] public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore] public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore] public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore] public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore] public bool ValorIssSpecified;
        public decimal Aliquota;
        [XmlIgnore] public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore] public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore] public bool DescontoCondicionadoSpecified;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        /// <summary>
        /// IssRetido, ExigibilidadeISS, CodigoTributacaoMunicipio and CodigoMunicipio have no
        /// Specified flag and are always written, as 0 when unset.
        /// </summary>
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao;
        [XmlIgnore] public bool ResponsavelRetencaoSpecified;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore] public bool CodigoCnaeSpecified;
        /// <summary>
        /// An int here but a string in nfsetipos, so a copy needs parsing, and a non-numeric code
        /// can't be carried.
        /// </summary>
        public int CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        public int MunicipioIncidencia;
        [XmlIgnore] public bool MunicipioIncidenciaSpecified;
        public string NumeroProcesso;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        /// <summary>
        /// CodigoMunicipio is written only with its flag set. CodigoPais is a string here, while
        /// nfsetipos has an int with a Specified flag.
        /// </summary>
        public int CodigoMunicipio;
        [XmlIgnore] public bool CodigoMunicipioSpecified;
        public string Uf;
        public string CodigoPais;
        public string Cep;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    /// <summary>
    /// No members: a non-null Intermediario is written as an empty element and a null one is left
    /// out. Any children met when reading are ignored.
    /// </summary>
    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcDadosIntermediario
    {
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcDadosIntermediario Intermediario;
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore] public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
        /// <summary>
        /// This Id attribute has no counterpart in nfsetipos. The nfsetipos class also has a
        /// ConstrucaoCivil member that this one lacks.
        /// </summary>
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcLoteRps
    {
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// QuantidadeRps is a field of its own, not computed from ListaRps.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// Written as a ListaRps wrapper with one Rps child per array entry.
        /// </summary>
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
        [XmlAttribute]
        public string Id;
        /// <summary>
        /// The versao attribute exists only in this tcLoteRps, not in the nfsetipos one.
        /// </summary>
        [XmlAttribute]
        public string versao;
    }

    /// <summary>
    /// XmlRoot lets this type be serialized as a whole document whose root is EnviarLoteRpsEnvio in
    /// the service namespace. In nfsetipos the same-named request types have no XmlRoot.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = Esquema.NAMESPACE)]
    [XmlRoot(Namespace = Esquema.NAMESPACE, IsNullable = false)]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcMensagemRetornoLote
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string Codigo;
        public string Mensagem;
    }

    [XmlType(AnonymousType = true, Namespace = Esquema.NAMESPACE)]
    [XmlRoot(Namespace = Esquema.NAMESPACE, IsNullable = false)]
    public class ListaMensagemRetorno
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    [XmlType(AnonymousType = true, Namespace = Esquema.NAMESPACE)]
    [XmlRoot(Namespace = Esquema.NAMESPACE, IsNullable = false)]
    public class ListaMensagemRetornoLote
    {
        /// <summary>
        /// Same shape as ListaMensagemRetorno, but each entry also names the RPS it refers to.
        /// </summary>
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetornoLote[] MensagemRetorno;
    }

    [XmlType(AnonymousType = true, Namespace = Esquema.NAMESPACE)]
    [XmlRoot(Namespace = Esquema.NAMESPACE, IsNullable = false)]
    public class EnviarLoteRpsResposta
    {
        /// <summary>
        /// Items and ItemsElementName are parallel arrays: ItemsElementName[i] names the tag of
        /// Items[i]. An answer with NumeroLote, DataRecebimento and Protocolo gives three items in
        /// document order, two strings and a DateTime. Only the name array tells NumeroLote from
        /// Protocolo.
        /// </summary>
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("NumeroLote", typeof(string))]
        [XmlElement("Protocolo", typeof(string))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcValoresNfse
    {
        public decimal BaseCalculo;
        [XmlIgnore] public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [XmlIgnore] public bool AliquotaSpecified;
        public decimal ValorIss;
        [XmlIgnore] public bool ValorIssSpecified;
        public decimal ValorLiquidoNfse;
    }

    /// <summary>
    /// Here the provider data hold only an address, while the nfsetipos class of the same name
    /// holds IdentificacaoPrestador instead.
    /// </summary>
    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcDadosPrestador
    {
        public tcEndereco Endereco;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcInfNfse
    {
        public string Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        public tcValoresNfse ValoresNfse;
        public decimal ValorCredito;
        [XmlIgnore] public bool ValorCreditoSpecified;
        /// <summary>
        /// Bound as PrestadorServico here, where nfsetipos has EnderecoPrestadorServico.
        /// </summary>
        public tcDadosPrestador PrestadorServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcNfse
    {
        public tcInfNfse InfNfse;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    /// <summary>
    /// Holds a single CompNfse, unlike the ListaNfse types of the query answers, which repeat it.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = Esquema.NAMESPACE)]
    public class GerarNfseRespostaListaNfse
    {
        public tcCompNfse CompNfse;
    }

    [XmlType(AnonymousType = true, Namespace = Esquema.NAMESPACE)]
    [XmlRoot(Namespace = Esquema.NAMESPACE, IsNullable = false)]
    public class GerarNfseResposta
    {
        /// <summary>
        /// There is no choice identifier: the element name decides the runtime type of Item, so
        /// readers tell an error list from a note list by testing that type.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(GerarNfseRespostaListaNfse))]
        public object Item;
    }

    [XmlType(AnonymousType = true, Namespace = Esquema.NAMESPACE)]
    [XmlRoot(Namespace = Esquema.NAMESPACE, IsNullable = false)]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(AnonymousType = true, Namespace = Esquema.NAMESPACE)]
    public class ConsultarLoteRpsRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(AnonymousType = true, Namespace = Esquema.NAMESPACE)]
    [XmlRoot(Namespace = Esquema.NAMESPACE, IsNullable = false)]
    public class ConsultarLoteRpsResposta
    {
        /// <summary>
        /// Situacao has no flag and reads as 0 when the element is missing.
        /// </summary>
        public sbyte Situacao;
        /// <summary>
        /// Item takes one of three runtime types, picked by element name. When none of the three
        /// elements is present, it stays null.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaMensagemRetornoLote", typeof(ListaMensagemRetornoLote))]
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        public object Item;
    }

    [XmlType(AnonymousType = true, Namespace = Esquema.NAMESPACE)]
    [XmlRoot(Namespace = Esquema.NAMESPACE, IsNullable = false)]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlType(AnonymousType = true, Namespace = Esquema.NAMESPACE)]
    [XmlRoot(Namespace = Esquema.NAMESPACE, IsNullable = false)]
    public class ConsultarNfseRpsResposta
    {
        /// <summary>
        /// Unlike the lot and range queries, a single CompNfse comes directly, without a ListaNfse
        /// wrapper.
        /// </summary>
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(AnonymousType = true, Namespace = Esquema.NAMESPACE)]
    public class ConsultarNfseFaixaEnvioFaixa
    {
        public string NumeroNfseInicial;
        public string NumeroNfseFinal;
    }

    [XmlType(AnonymousType = true, Namespace = Esquema.NAMESPACE)]
    [XmlRoot(Namespace = Esquema.NAMESPACE, IsNullable = false)]
    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
        /// <summary>
        /// Pagina has no flag and is always written, as 0 when unset.
        /// </summary>
        public int Pagina;
    }

    [XmlType(AnonymousType = true, Namespace = Esquema.NAMESPACE)]
    public class ConsultarNfseFaixaRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(AnonymousType = true, Namespace = Esquema.NAMESPACE)]
    [XmlRoot(Namespace = Esquema.NAMESPACE, IsNullable = false)]
    public class ConsultarNfseFaixaResposta
    {
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse))]
        public object Item;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// CodigoMunicipio has no flag and is always written, as 0 when unset.
        /// </summary>
        public int CodigoMunicipio;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
        public sbyte CodigoCancelamento;
        /// <summary>
        /// CodigoCancelamento is written only with this flag set, while the nfsetipos counterpart
        /// has no flag.
        /// </summary>
        [XmlIgnore] public bool CodigoCancelamentoSpecified;
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlType(AnonymousType = true, Namespace = Esquema.NAMESPACE)]
    [XmlRoot(Namespace = Esquema.NAMESPACE, IsNullable = false)]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    /// <summary>
    /// The cancellation the service returns. The plug-in only tests its type and reads its content
    /// by tag name, so no member is declared.
    /// </summary>
    [XmlType(Namespace = Esquema.NAMESPACE)]
    public class tcCancelamentoNfse
    {
    }

    [XmlType(AnonymousType = true, Namespace = Esquema.NAMESPACE)]
    [XmlRoot(Namespace = Esquema.NAMESPACE, IsNullable = false)]
    public class CancelarNfseResposta
    {
        /// <summary>
        /// Success is one NfseCancelamento element, whereas the nfsetipos answer carries a
        /// RetCancelamento array, so the two answers can't be mapped field to field.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("NfseCancelamento", typeof(tcCancelamentoNfse))]
        public object Item;
    }
}
