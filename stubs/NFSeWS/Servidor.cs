// Stand-in for the municipal NFS-e web service NFSeWS, which can't be had here. It serves SOAP 1.1
// over HttpListener at http://127.0.0.1:<port>/webservice/nfsews.asmx (port from the first argument,
// 8080 by default), keeps its state in memory and computes every answer from the requests it got.
// Start it with: mono bin/NFSeWS.exe 8080
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace NFSeWS
{
    public class Servidor : IDisposable
    {
        private static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace WS = "http://nfse.abase.com.br/NFSeWS";
        private static readonly XNamespace NFSE = "http://nfse.abase.com.br/nfse.xsd";

        /// <summary>An issued invoice, with the declaration of the RPS it came from.</summary>
        private class Nota
        {
            public string Numero;
            public string CodigoVerificacao;
            public DateTime DataEmissao;
            public string CpfCnpj;
            public string ChaveRps;
            public XElement Declaracao;
            public DateTime? Cancelamento;
        }

        private readonly HttpListener ouvinte = new HttpListener();
        private readonly object trava = new object();
        private readonly List<Nota> notas = new List<Nota>();
        private readonly Dictionary<string, List<Nota>> lotes = new Dictionary<string, List<Nota>>();
        private int ultimoProtocolo;
        public readonly string Url;

        public Servidor(int porta)
        {
            Url = "http://127.0.0.1:" + porta + "/webservice/nfsews.asmx";
            ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/webservice/");
            ouvinte.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            Servidor servidor = new Servidor(args.Length > 0 ? int.Parse(args[0]) : 8080);
            Console.WriteLine("NFSeWS stand-in listening at " + servidor.Url);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            ouvinte.Close();
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = ouvinte.GetContext();
                }
                catch (Exception)
                {
                    return; // closed
                }
                Responde(contexto);
            }
        }

        /// <summary>
        /// Reads the SOAP call (the operation and its "dados" text), answers inside
        /// operacao + "Response"/"Result", or with a SOAP fault when the call can't be read.
        /// </summary>
        private void Responde(HttpListenerContext contexto)
        {
            XElement corpo;
            try
            {
                XElement chamada = XDocument.Load(contexto.Request.InputStream).Root.Element(SOAP + "Body").Elements().First();
                string operacao = chamada.Name.LocalName;
                XElement dados = XElement.Parse((string)chamada.Element(WS + "dados"));
                object resultado;
                lock (trava)
                {
                    switch (operacao)
                    {
                        case "RecepcionarLoteRps": resultado = RecepcionarLoteRps(dados); break;
                        case "ConsultaLoteRps": resultado = ConsultaLoteRps(dados); break;
                        case "ConsultaNfseRps": resultado = ConsultaNfseRps(dados); break;
                        case "CancelaNfse": resultado = CancelaNfse(dados); break;
                        default: throw new InvalidOperationException("Operação desconhecida: " + operacao);
                    }
                }
                corpo = new XElement(WS + (operacao + "Response"), new XElement(WS + (operacao + "Result"), resultado));
            }
            catch (Exception e)
            {
                contexto.Response.StatusCode = 500;
                corpo = new XElement(SOAP + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", e.Message));
            }
            XElement envelope = new XElement(SOAP + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SOAP), new XElement(SOAP + "Body", corpo));
            byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting));
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.ContentLength64 = bytes.Length;
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }

        /// <summary>
        /// Checks the lot and answers every fault at once; an RPS already issued gets that invoice
        /// with the code L030; a valid lot is issued, one invoice per RPS. A lot of one RPS is
        /// answered with its invoice, a larger one with a new protocol.
        /// </summary>
        private XElement RecepcionarLoteRps(XElement envio)
        {
            XElement lote = envio.Element(NFSE + "LoteRps");
            string cpfCnpj = CpfCnpj(lote);
            List<XElement> declaracoes = lote.Element(NFSE + "ListaRps").Elements(NFSE + "Rps").Select(r => r.Element(NFSE + "InfDeclaracaoPrestacaoServico")).ToList();

            List<XElement> erros = new List<XElement>();
            int quantidade = (int)lote.Element(NFSE + "QuantidadeRps");
            if (quantidade != declaracoes.Count)
                erros.Add(Mensagem(WS, "E101", "QuantidadeRps " + quantidade + " difere dos " + declaracoes.Count + " RPS do lote.", "Informe em QuantidadeRps o número de RPS do lote."));
            foreach (XElement declaracao in declaracoes)
            {
                string numero = (string)Rps(declaracao).Element(NFSE + "Numero");
                if ((decimal)declaracao.Element(NFSE + "Servico").Element(NFSE + "Valores").Element(NFSE + "ValorServicos") <= 0)
                    erros.Add(Mensagem(WS, "E102", "ValorServicos do RPS " + numero + " deve ser maior que zero.", "Informe o valor dos serviços prestados."));
                if (numero == "" || !numero.All(char.IsDigit))
                    erros.Add(Mensagem(WS, "E103", "O número do RPS " + numero + " não é numérico.", "Numere o RPS só com dígitos."));
            }

            XElement resposta = new XElement(WS + "EnviarLoteRpsResposta", new XElement(WS + "NumeroLote", (string)lote.Element(NFSE + "NumeroLote")));
            if (erros.Count > 0)
            {
                resposta.Add(new XElement(WS + "ListaMensagemRetorno", erros));
                return resposta;
            }
            foreach (XElement declaracao in declaracoes)
            {
                string chave = ChaveRps(cpfCnpj, Rps(declaracao));
                Nota emitida = notas.FirstOrDefault(n => n.ChaveRps == chave);
                if (emitida != null)
                {
                    resposta.Add(new XElement(WS + "Codigo", "L030"), new XElement(WS + "Mensagem", "RPS já convertido na NFS-e " + emitida.Numero + "."));
                    resposta.Add(DadosNota(WS, emitida));
                    return resposta;
                }
            }

            DateTime agora = DateTime.Now;
            List<Nota> emitidas = declaracoes.Select(d => Emite(cpfCnpj, d, agora)).ToList();
            resposta.Add(new XElement(WS + "DataRecebimento", agora.ToString("yyyy-MM-dd HH:mm:ss")));
            if (emitidas.Count == 1)
            {
                resposta.Add(DadosNota(WS, emitidas[0]));
            }
            else
            {
                string protocolo = (++ultimoProtocolo).ToString();
                lotes[cpfCnpj + "|" + protocolo] = emitidas;
                resposta.Add(new XElement(WS + "Protocolo", protocolo));
            }
            return resposta;
        }

        /// <summary>
        /// The invoices of a protocol of that provider, with Situacao 4. An empty message list follows
        /// ListaNfse, as the plug-in reads a lot's invoices only from an answer that has one.
        /// </summary>
        private XElement ConsultaLoteRps(XElement envio)
        {
            string cpfCnpj = CpfCnpj(envio.Element(NFSE + "Prestador"));
            string protocolo = (string)envio.Element(NFSE + "Protocolo");
            XElement resposta = new XElement(NFSE + "ConsultarLoteRpsResposta");
            List<Nota> lote;
            if (lotes.TryGetValue(cpfCnpj + "|" + protocolo, out lote))
                resposta.Add(new XElement(NFSE + "Situacao", 4), new XElement(NFSE + "ListaNfse", lote.Select(CompNfse)), new XElement(NFSE + "ListaMensagemRetorno"));
            else
                resposta.Add(new XElement(NFSE + "Situacao", 1), new XElement(NFSE + "ListaMensagemRetorno",
                    Mensagem(NFSE, "E86", "Protocolo " + protocolo + " não encontrado para o prestador " + cpfCnpj + ".", "Confira o número do protocolo.")));
            return resposta;
        }

        /// <summary>
        /// The invoice of an RPS, or a message list, as text: an XML declaration, then the answer with
        /// its tags escaped.
        /// </summary>
        private string ConsultaNfseRps(XElement envio)
        {
            string chave = ChaveRps(CpfCnpj(envio.Element(NFSE + "Prestador")), envio.Element(NFSE + "IdentificacaoRps"));
            Nota nota = notas.FirstOrDefault(n => n.ChaveRps == chave);
            XElement resposta = new XElement(NFSE + "ConsultarNfseRpsResposta", nota != null ? CompNfse(nota) : new XElement(NFSE + "ListaMensagemRetorno",
                Mensagem(NFSE, "E92", "RPS não encontrado.", "Confira o número, a série e o tipo do RPS.")));
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + resposta.ToString(SaveOptions.DisableFormatting).Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Cancels an invoice of that CPF/CNPJ that is not cancelled yet.
        /// </summary>
        private XElement CancelaNfse(XElement envio)
        {
            XElement identificacao = envio.Element(NFSE + "Pedido").Element(NFSE + "InfPedidoCancelamento").Element(NFSE + "IdentificacaoNfse");
            string numero = (string)identificacao.Element(NFSE + "Numero");
            string cpfCnpj = CpfCnpj(identificacao);
            Nota nota = notas.FirstOrDefault(n => n.Numero == numero && n.CpfCnpj == cpfCnpj);
            XElement resposta = new XElement(NFSE + "CancelarNfseResposta");
            if (nota == null || nota.Cancelamento != null)
            {
                resposta.Add(new XElement(NFSE + "ListaMensagemRetorno", nota == null
                    ? Mensagem(NFSE, "E79", "NFS-e " + numero + " não encontrada.", "Confira o número da NFS-e e o CPF/CNPJ do prestador.")
                    : Mensagem(NFSE, "E80", "NFS-e " + numero + " já está cancelada.", "Nenhuma.")));
                return resposta;
            }
            nota.Cancelamento = DateTime.Now;
            XElement prestador = nota.Declaracao.Element(NFSE + "Prestador");
            resposta.Add(new XElement(NFSE + "NfseCancelamento",
                new XElement(NFSE + "IdentificacaoNfse",
                    new XElement(NFSE + "Numero", nota.Numero),
                    prestador.Element(NFSE + "CpfCnpj"),
                    new XElement(NFSE + "InscricaoMunicipal", (string)prestador.Element(NFSE + "InscricaoMunicipal") ?? ""),
                    nota.Declaracao.Element(NFSE + "Servico").Element(NFSE + "CodigoMunicipio")),
                new XElement(NFSE + "DataHoraCancelamento", Data(nota.Cancelamento.Value))));
            return resposta;
        }

        private Nota Emite(string cpfCnpj, XElement declaracao, DateTime agora)
        {
            Nota nota = new Nota { Numero = (notas.Count + 1).ToString(), DataEmissao = agora, CpfCnpj = cpfCnpj, ChaveRps = ChaveRps(cpfCnpj, Rps(declaracao)), Declaracao = declaracao };
            using (SHA1 sha = SHA1.Create())
            {
                byte[] resumo = sha.ComputeHash(Encoding.UTF8.GetBytes(nota.Numero + "|" + nota.ChaveRps + "|" + Data(agora)));
                nota.CodigoVerificacao = BitConverter.ToString(resumo, 0, 4).Replace("-", "");
            }
            notas.Add(nota);
            return nota;
        }

        private static XElement[] DadosNota(XNamespace ns, Nota nota)
        {
            return new[] { new XElement(ns + "Numero", nota.Numero), new XElement(ns + "CodigoVerificacao", nota.CodigoVerificacao), new XElement(ns + "DataEmissao", Data(nota.DataEmissao)) };
        }

        /// <summary>
        /// An invoice: its number first, then the provider and the RPS it came from, whose Status is 2
        /// once cancelled.
        /// </summary>
        private static XElement CompNfse(Nota nota)
        {
            XElement rps = nota.Declaracao.Element(NFSE + "Rps");
            return new XElement(NFSE + "CompNfse", new XElement(NFSE + "Nfse", new XElement(NFSE + "InfNfse",
                DadosNota(NFSE, nota),
                new XElement(NFSE + "PrestadorServico", new XElement(NFSE + "IdentificacaoPrestador", nota.Declaracao.Element(NFSE + "Prestador").Elements())),
                new XElement(NFSE + "DeclaracaoPrestacaoServico", new XElement(NFSE + "InfDeclaracaoPrestacaoServico",
                    new XElement(NFSE + "Rps", rps.Element(NFSE + "IdentificacaoRps"), rps.Element(NFSE + "DataEmissao"), new XElement(NFSE + "Status", nota.Cancelamento == null ? 1 : 2)),
                    nota.Declaracao.Element(NFSE + "Competencia"),
                    nota.Declaracao.Element(NFSE + "Prestador"))))));
        }

        private static XElement Mensagem(XNamespace ns, string codigo, string mensagem, string correcao)
        {
            return new XElement(ns + "MensagemRetorno", new XElement(ns + "Codigo", codigo), new XElement(ns + "Mensagem", mensagem), new XElement(ns + "Correcao", correcao));
        }

        private static XElement Rps(XElement declaracao)
        {
            return declaracao.Element(NFSE + "Rps").Element(NFSE + "IdentificacaoRps");
        }

        /// <summary>The RPS of a provider: CPF/CNPJ, number without leading zeros, series and type.</summary>
        private static string ChaveRps(string cpfCnpj, XElement identificacaoRps)
        {
            return cpfCnpj + "|" + ((string)identificacaoRps.Element(NFSE + "Numero")).TrimStart('0') + "|" + (string)identificacaoRps.Element(NFSE + "Serie") + "|" + (string)identificacaoRps.Element(NFSE + "Tipo");
        }

        private static string CpfCnpj(XElement pai)
        {
            return pai.Element(NFSE + "CpfCnpj").Elements().First().Value;
        }

        private static string Data(DateTime data)
        {
            return data.ToString("yyyy-MM-ddTHH:mm:ss");
        }
    }
}
