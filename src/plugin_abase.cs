/*
 * Adapts the integrator's NFS-e requests, held in nfsetipos types, to a municipal SOAP service
 * reached through the NFSeWS proxy and the nfse_abase types, and turns the service's answers back
 * into integrator XML. Most public Beltaro methods convert the request and serialize it with
 * XmlSerializer. They sign the send and cancel requests when a certificate is given, validate
 * against nfse_abase.xsd, and call the service with CABECALHO. The answer is then either
 * deserialized and converted, or rebuilt as text. Results of a send are kept in files under
 * "lotes", which BeltaroConsultarLoteRps reads back. BeltaroEnviarLoteRpsSincrono chains one send
 * with repeated lot queries.
 */
using System;
using System.Linq;
using System.Text;

using nfsetipos;

using nfsecomum;
using proxy_abase;
using nfse_abase;
using System.IO;
using System.Web.Services;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Xml.Serialization;
using Funcoes;

namespace plugins
{
    /// <summary>
    /// Implements IPluginSolucao. The only instance state is NumeroNfse, which BeltaroEnviarLoteRps
    /// resets and ConverteGerarNfseResposta fills through a ref argument during a single send.
    /// </summary>
    public class plugin_abase : IPluginSolucao
    {
        /// <summary>
        /// Value reported to the host by Versao. VERSAO below is only written to the log when each
        /// public operation starts.
        /// </summary>
        private const string VERSAONOVA   = "7";
        private const string VERSAO       = "v7 11/07/2024";
        /// <summary>
        /// Target namespace used in two ways: outgoing XML is validated against nfse_abase.xsd
        /// under it, and the send answer's root is renamed to it so the nfse_abase response classes
        /// can deserialize that answer.
        /// </summary>
        private const string NAMESPACE    = "http://nfse.abase.com.br/nfse.xsd";
        /// <summary>
        /// Passed as the first argument of every service call in this class. Its versaoDados of
        /// 2.01 matches the versao that ConverteEnviarLoteRpsEnvio puts on LoteRps.
        /// </summary>
        private const string CABECALHO    = "<cabecalho versao=\"2.01\"><versaoDados>2.01</versaoDados></cabecalho>";

        /// <summary>
        /// Prefix for the log line that marks entry into each public operation.
        /// </summary>
        private const string PLUGIN = "plugin_abase";

        /// <summary>
        /// Set to "?" before each GerarNfse conversion and replaced by the invoice number when the
        /// answer carries one. It then becomes the protocol returned to the integrator and the
        /// second half of the "CpfCnpj.NumeroNfse" file name.
        /// </summary>
        private string NumeroNfse;

        /// <summary>
        /// Gives the host the plugin version, taken from VERSAONOVA ("7").
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Only the test address is given. producao comes back as an empty string, so the caller
        /// must supply its own address for production.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao     = "";
            homologacao  = "http://testenfse.abase.com.br/webservice/nfsews.asmx";
        }
    

        /// <summary>
        /// Resolves a lot file name inside the "lotes" folder under the current directory and
        /// refuses any name that lands elsewhere. Path.GetFullPath collapses ".." parts, and
        /// Path.Combine returns a rooted second argument as it is, so "..\x" or an absolute path
        /// resolves outside and throws ArgumentException. The trailing separator in the prefix test
        /// stops a sibling folder such as "lotes2" from passing. A name that resolves to the folder
        /// itself is refused too. The comparison ignores case.
        /// </summary>
        private static string CaminhoLote(string nomeArquivo)
        {
            string pastaLotes = Path.GetFullPath("lotes");
            string caminho = Path.GetFullPath(Path.Combine(pastaLotes, nomeArquivo));
            if (!caminho.StartsWith(pastaLotes + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Nome de arquivo de lote inválido: " + nomeArquivo);
            return caminho;
        }

        /// <summary>
        /// Runs once, before the type is first used, and adds ValidaCertificado to the
        /// ServicePointManager callback. That callback applies to every HTTPS request made through
        /// that manager in the application domain, not only to this plugin's calls.
        /// </summary>
        static plugin_abase()
        {
            System.Net.ServicePointManager.ServerCertificateValidationCallback += ValidaCertificado;
        }

        /// <summary>
        /// Logs the server certificate's name and accepts the connection only when the TLS
        /// handshake reported no policy errors, such as a name mismatch or a broken chain.
        /// </summary>
        private static bool ValidaCertificado(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends a lot and leaves an integrator-format send answer in resposta. The service answer
        /// is sorted by the elements it holds. MensagemRetorno or Protocolo give an error list or a
        /// protocol. Failing that, CodigoVerificacao leads to an RPS query (when Codigo is also
        /// present) or a Situacao 3 list, and then two lot files and a success answer built from
        /// the request. With none of these, the answer is read as a GerarNfse result. Exceptions
        /// from conversion, signing, validation or the call itself are not caught here.
        /// </summary>
        public void BeltaroEnviarLoteRps(
            BeltaroEnviarLoteRpsEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta)
        {
            Log.WriteLine(PLUGIN + " BeltaroEnviarLoteRps " + plugin_abase.VERSAO);

            // The whole BeltaroEnviarLoteRpsEnvio goes into the converter along with its inner
            // lot. numeroLote is kept for the GerarNfse branch near the end.
            nfse_abase.EnviarLoteRpsEnvio novoEnvio = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio,envio);
            string numeroLote = envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote; 
            // Serializing into a MemoryStream and reading it back produces the request text.
            // 512000 is only the starting capacity, and the stream grows past it as needed. The
            // bytes are then decoded as UTF-8.
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_abase.EnviarLoteRpsEnvio));

            serializer.Serialize(stream, novoEnvio);
            stream.Seek(0, SeekOrigin.Begin);

            Byte[] bytes = new Byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string pedidoxml = System.Text.Encoding.UTF8.GetString(bytes);

            Log.WriteLine("ENVIO convertido\r\n" + pedidoxml);

            // The request is loaded as a DOM because AssinadorXml and ValidadorXml both work on an
            // XmlDocument, not on text.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(pedidoxml);

            // Without a certificate the request is not signed but still goes through schema
            // validation and the call.
            if (certificado != null)
            {
                Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                // The inner declarations are signed before LoteRps, so the lot's signature covers
                // theirs. Validation runs after signing, so the signature elements are checked
                // against the schema too.
                AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref doc);
                AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref doc);
            }

            // Read back after signing so that the text sent carries the signature elements.
            // Without a certificate it is the same document written out again.
            pedidoxml = doc.OuterXml;

            Log.WriteLine("ENVIO assinado\r\n" + pedidoxml);
            
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_abase.xsd", doc);

            // The proxy uses the caller's url. The client certificate is attached only for an
            // https address. The five-minute timeout (300*1000 ms) applies to this send only; the
            // query and cancel calls keep the proxy's default.
            NFSeWS wsp = new NFSeWS();
            wsp.Url = url;
            if (url.StartsWith("https"))
                wsp.ClientCertificates.Add(certificado);
            wsp.Timeout = 300*1000;
            // The proxy returns a node, and its OuterXml is the text that the string edits below
            // work on.
            string respostaxml = wsp.RecepcionarLoteRps(CABECALHO, pedidoxml).OuterXml;

            // The service answers under a namespace of its own. Swapping the root declaration for
            // NAMESPACE lets the nfse_abase response classes deserialize the answer. The match is
            // on the exact opening tag text, so a root with a prefix or extra attributes keeps its
            // original namespace.
            respostaxml = respostaxml.Replace("<EnviarLoteRpsResposta xmlns=\"http://nfse.abase.com.br/NFSeWS\">", "<EnviarLoteRpsResposta xmlns=\"" + NAMESPACE + "\">");

            Log.WriteLine("RESPOSTA\r\n" + respostaxml);

            doc = new XmlDocument();
            doc.LoadXml(respostaxml);

            // Lookups without "*" match the qualified name, so they find only unprefixed elements.
            // Lookups with "*" match the local name in any namespace.
            XmlNodeList numerolote     = doc.GetElementsByTagName("NumeroLote");
            XmlNodeList datarecebimento= doc.GetElementsByTagName("DataRecebimento");
            XmlNodeList dataemissao    = doc.GetElementsByTagName("DataEmissao");
            XmlNodeList protocolo      = doc.GetElementsByTagName("Protocolo");
            XmlNodeList codigoverific  = doc.GetElementsByTagName("CodigoVerificacao", "*");
            XmlNodeList codigo         = doc.GetElementsByTagName("Codigo", "*");
            XmlNodeList mensagemretorno= doc.GetElementsByTagName("MensagemRetorno", "*");                

            string datarecbForm = "";

            // Turns a date and time separated by a space into the xs:dateTime form with "T", so
            // the typed deserialization below accepts it. Replace acts on the whole answer text,
            // so any other spot holding the same text changes as well.
            if (datarecebimento.Count > 0) {
                datarecbForm = datarecebimento[0].InnerText;
                datarecbForm = datarecbForm.Replace(" ", "T");
                respostaxml = respostaxml.Replace(datarecebimento[0].InnerText, datarecbForm);
            }
            
            // When the answer holds both messages and a protocol, the messages win, because the
            // inner test checks them first.
            if ((mensagemretorno != null && mensagemretorno.Count > 0) || (protocolo != null && protocolo.Count > 0))
            {
                string erros ="";

                if (mensagemretorno != null && mensagemretorno.Count > 0) {

                    string erroLX = mensagemretorno[0].FirstChild.Value;

                    Log.WriteLine("MensagemRetorno:" + mensagemretorno.Count + "|" + mensagemretorno[0].InnerText);
                    if (mensagemretorno != null && mensagemretorno.Count > 0)
                    {
                        
                        // Each message is rebuilt from its Codigo, Mensagem and Correcao children,
                        // matched by local name, so a missing child gives an empty element.
                        // SecurityElement.Escape turns "<", "&" and quotes in Mensagem and
                        // Correcao into entities. Codigo is inserted as it is.
                        for (int i = 0; i < mensagemretorno.Count; i++)
                        {
                            XmlNode erro = mensagemretorno[i];
                            Log.WriteLine("erro:" + erro.InnerText);
                            string erroCodigo="";
                            string erroMensagem="";
                            string erroCorrecao="";
                            foreach (XmlNode x in erro.ChildNodes)
                            {
                                if (x.LocalName.Equals("Codigo"))
                                    erroCodigo = x.InnerText;
                                else if (x.LocalName.Equals("Mensagem"))
                                    erroMensagem = x.InnerText;
                                else if (x.LocalName.Equals("Correcao"))
                                    erroCorrecao = x.InnerText;
                            }

                            /*caso a prefeitura devolva mais de um erro no Lote o integrador se perdia*/
                            erros = erros + "<MensagemRetorno><Codigo>" + erroCodigo + "</Codigo><Mensagem>" + System.Security.SecurityElement.Escape(erroMensagem) + "</Mensagem><Correcao>" + System.Security.SecurityElement.Escape(erroCorrecao) + "</Correcao></MensagemRetorno>";
                        }
                    }
                    // The rebuilt list is wrapped in the integrator namespace, not NAMESPACE,
                    // because it goes straight back to the caller without being deserialized.
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + erros + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
                else
                {
                    // Protocol-only answer. The text, whose namespace and date have already been
                    // adjusted, is deserialized into the nfse_abase class, converted, and
                    // serialized again as the integrator's type.
                    stream = new MemoryStream(512000);
                    bytes = System.Text.Encoding.UTF8.GetBytes(respostaxml);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Seek(0, SeekOrigin.Begin);
                    XmlSerializer rsSerializer = new XmlSerializer(typeof(nfse_abase.EnviarLoteRpsResposta));
                    nfse_abase.EnviarLoteRpsResposta enviarLoteRpsResposta = (nfse_abase.EnviarLoteRpsResposta)rsSerializer.Deserialize(stream);

                    // The protocol handed to the integrator is "Numero.Serie.Tipo" of the first
                    // RPS, for example "123.A.1". BeltaroConsultarLoteRps treats any protocol
                    // containing a dot as an RPS identity and splits it back on the dots, so the
                    // separator and field order must stay in step with that method.
                    string protocoloRec = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + "."
                        + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "."
                        + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo;

                    // The converter keeps NumeroLote and DataRecebimento from the service, carries
                    // any message list across, and puts protocoloRec in the Protocolo slot.
                    nfsetipos.EnviarLoteRpsResposta beltaroEnviarLoteRpsResposta = ConverteEnviarLoteRpsResposta(enviarLoteRpsResposta, protocoloRec);

                    stream = new MemoryStream(512000);
                    XmlSerializer linxrsSerializer = new XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta));
                    linxrsSerializer.Serialize(stream, beltaroEnviarLoteRpsResposta);
                    stream.Seek(0, SeekOrigin.Begin);

                    bytes = new Byte[stream.Length];
                    stream.Read(bytes, 0, (int)stream.Length);
                    resposta = System.Text.Encoding.UTF8.GetString(bytes);
                }
            }
            else{
                // A CodigoVerificacao, with no messages and no protocol, makes the lot count as
                // accepted. Both lot files are written, and the success answer is built from the
                // request itself. Its Protocolo is "Numero.Serie" from ComplementoRps[0], e.g.
                // "45.A". The dot in that value sends later lot queries to the RPS path of
                // BeltaroConsultarLoteRps, where the missing third part gives Tipo 1.
                if (codigoverific != null && codigoverific.Count > 0)
                {
                    // A Codigo next to CodigoVerificacao takes this path. The RPS is looked up
                    // using the prestador and RPS identity from the request's Complemento parts.
                    // The RPS query's answer replaces respostaxml, and that text is what the first
                    // lot file stores.
                    if (codigo != null && codigo.Count > 0)
                    {
                        //Caso de erro L030
                        Log.WriteLine("Tratamento do erro L030 RPS já cadastrado");
                        nfsetipos.BeltaroConsultarNfseRpsEnvio consRpsEnvio = ConverteEnvioConsultaNfseRpsEnvio(envio);
                        BeltaroConsultarNfseRps(consRpsEnvio, url, certificado, ref respostaxml);

                        Log.WriteLine(respostaxml);
                    }
                    else
                    {
                        // Builds a ConsultarNfseRpsResposta with Situacao 3 and every
                        // MensagemRetorno found, matched by local name. It is saved to the first
                        // lot file below, not returned to the caller.
                        Log.WriteLine("Tratamento de erros.");

                        //Primeiro precisamos tratar a situação do lote. 
                        doc = new XmlDocument();
                        doc.LoadXml(respostaxml);

                        String FormatoListaMensagemRetorno="";
                        XmlNodeList erroz = doc.GetElementsByTagName("MensagemRetorno", "*");
                        if (erroz != null && erroz.Count > 0)
                        {
                            Log.WriteLine("Lista erros : " + erroz.Count + "|" + erroz[0].InnerText);

                            for (int i = 0; i < erroz.Count; i++)
                            {
                                XmlNode erro = erroz[i];
                                Log.WriteLine("erro: " + erro.InnerText);
                                string erroCodigo = "";
                                string erroMensagem = "";
                                string erroCorrecao = "";
                                foreach (XmlNode x in erro.ChildNodes)
                                {
                                    switch (x.LocalName)
                                    {
                                        case "Codigo":
                                            erroCodigo = x.InnerText;
                                            break;
                                        case "Mensagem":
                                            erroMensagem = x.InnerText;
                                            break;
                                        case "Correcao":
                                            erroCorrecao = x.InnerText;
                                            break;
                                    }
                                }

                                /*caso a prefeitura devolva mais de um erro no Lote o integrador se perdia*/
                                FormatoListaMensagemRetorno = FormatoListaMensagemRetorno
                                    + "<MensagemRetorno><Codigo>" + erroCodigo
                                        + "</Codigo><Mensagem>" + System.Security.SecurityElement.Escape(erroMensagem)
                                        + "</Mensagem><Correcao>" + System.Security.SecurityElement.Escape(erroCorrecao)
                                        + "</Correcao></MensagemRetorno>";
                            }
                        }

                        // With no MensagemRetorno in the answer, the saved text still has Situacao
                        // 3 and an empty ListaMensagemRetorno. It has no namespace, unlike the
                        // answers built by BeltaroConsultarNfseRps.
                        respostaxml = "<ConsultarNfseRpsResposta><Situacao>3</Situacao><ListaMensagemRetorno>" + FormatoListaMensagemRetorno + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                    }

                    // The folder is created before the writers open their files, so a missing
                    // "lotes" directory does not make them fail. CaminhoLote keeps both names
                    // inside that folder.
                    if (!Directory.Exists("lotes"))
                        Directory.CreateDirectory("lotes");

                    // The two file names use the same parts in opposite order. With CpfCnpj 111,
                    // Serie A and Numero 45 from ComplementoRps[0], the answer text goes to
                    // "A.45.111" and the five-line record to "111.A.45". CaminhoLote throws if any
                    // part moves a name out of the folder.
                    string rpsarquivo = envio.ComplementoRps[0].IdentificacaoRps.Serie + "." + envio.ComplementoRps[0].IdentificacaoRps.Numero;
                    StreamWriter streamwriter = new StreamWriter(CaminhoLote(rpsarquivo + "." + envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item));
                    streamwriter.WriteLine(respostaxml);
                    streamwriter.Close();

                    // Salvando o Protocolo Direto da Resposta do Envio para fazer uma consulta de situação de lote posteriormente.
                    StreamWriter streamwriter2 = new StreamWriter(CaminhoLote(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + rpsarquivo));
                    // Order of the lines: NumeroLote, CodigoVerificacao and DataEmissao taken from
                    // the service answer, then Serie and Tipo written as a number. dataemissao[0]
                    // is read by index, so an answer without an unprefixed DataEmissao makes this
                    // write throw.
                    streamwriter2.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote);
                    streamwriter2.WriteLine(codigoverific[0].InnerText);
                    streamwriter2.WriteLine(dataemissao[0].InnerText);
                    streamwriter2.WriteLine(envio.ComplementoRps[0].IdentificacaoRps.Serie);
                    streamwriter2.WriteLine((int)envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                    streamwriter2.Close();

                    // gera uma resposta de envio de sucesso para o Integrador
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n"
                          + "<NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote>\n"
                          + "<DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento>\n"
                          + "<Protocolo>" + envio.ComplementoRps[0].IdentificacaoRps.Numero + "." + envio.ComplementoRps[0].IdentificacaoRps.Serie + "</Protocolo>\n"
                          + "</EnviarLoteRpsResposta>";
                }
                else
                {
                    // With no messages, no protocol and no CodigoVerificacao, the answer is read
                    // as a GerarNfseResposta, which holds either a generated invoice or an error
                    // list.
                    stream = new MemoryStream(512000);
                    bytes = System.Text.Encoding.UTF8.GetBytes(respostaxml);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Seek(0, SeekOrigin.Begin);
                    XmlSerializer rsSerializer = new XmlSerializer(typeof(nfse_abase.GerarNfseResposta));
                    nfse_abase.GerarNfseResposta gerarNfseResposta = (nfse_abase.GerarNfseResposta)rsSerializer.Deserialize(stream);

                    // "?" marks "no invoice number found". ConverteGerarNfseResposta replaces
                    // it only when the answer holds CompNfse/Nfse/InfNfse. An error list leaves it
                    // as "?", so the answer is returned and no file is written.
                    NumeroNfse = "?";
                    // Gives either the converted error list, or NumeroLote, the current local time
                    // and the invoice number as DataRecebimento and Protocolo. Either result is
                    // then serialized into resposta.
                    nfsetipos.EnviarLoteRpsResposta resp = ConverteGerarNfseResposta(gerarNfseResposta, numeroLote, ref NumeroNfse);

                    stream = new MemoryStream(512000);
                    XmlSerializer respSerializer = new XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta));
                    respSerializer.Serialize(stream, resp);
                    stream.Seek(0, SeekOrigin.Begin);
                    bytes = new Byte[stream.Length];
                    stream.Read(bytes, 0, (int)stream.Length);
                    resposta = System.Text.Encoding.UTF8.GetString(bytes);

                    if (NumeroNfse.Equals("?"))
                        return;

                    if (!Directory.Exists("lotes"))
                        Directory.CreateDirectory("lotes");
                    // This third file, "CpfCnpj.NumeroNfse", has the five lines that
                    // BeltaroConsultarLoteRps reads for this protocol: RPS number, verification code,
                    // emission date, series and type.
                    string nomeArquivo = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + NumeroNfse;
                    // The RPS number is written through Int64.Parse, so "00045" is stored as 45
                    // and non-numeric text throws. The verification code and emission date come
                    // from the answer's CompNfse, and the date is formatted to the second.
                    StreamWriter streamwriter = new StreamWriter(CaminhoLote(nomeArquivo));
                    streamwriter.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    nfse_abase.tcInfNfse infNfse = ((nfse_abase.GerarNfseRespostaListaNfse)gerarNfseResposta.Item).CompNfse.Nfse.InfNfse;
                    streamwriter.WriteLine(infNfse.CodigoVerificacao);
                    streamwriter.WriteLine(infNfse.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                    streamwriter.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    streamwriter.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo);
                    streamwriter.Close();
                }
            }
        }

        /// <summary>
        /// Sends the lot, then queries it up to tentativas times, intervalo seconds apart, while the service has not processed it yet.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(
          BeltaroEnviarLoteRpsEnvio envio,
          string url,
          X509Certificate2 certificado,
          int tentativas,
          int intervalo,
          ref string resposta)
        {
            nfsecomum.Log.WriteLine(PLUGIN + " BeltaroEnviarLoteRpsSincrono " + plugin_abase.VERSAO);
            // resposta first holds the send's answer. It is checked below for Protocolo and then
            // overwritten by every query, so the caller ends up with the last query's answer, or
            // with the send's answer when no query runs.
            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);

            // Without a Protocolo the service refused the lot, and the send's answer lists why.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resposta);
            XmlNodeList protocolo = doc.GetElementsByTagName("Protocolo", "*");
            if (protocolo.Count == 0)
                return;

            // The query reuses the send's prestador and credentials. The Protocolo text taken from
            // the send answer decides which path BeltaroConsultarLoteRps follows. A dotted
            // protocol goes to the RPS query, whose answers carry Situacao 4, Situacao 3 or no
            // Situacao at all, so the loop below stops after one pass.
            nfsetipos.BeltaroConsultarLoteRpsEnvio consulta = new nfsetipos.BeltaroConsultarLoteRpsEnvio();
            consulta.Ambiente = envio.Ambiente;
            consulta.Credenciais = envio.Credenciais;
            consulta.ConsultarLoteRpsEnvio = new nfsetipos.ConsultarLoteRpsEnvio();
            consulta.ConsultarLoteRpsEnvio.Prestador = new nfsetipos.tcIdentificacaoPrestador();
            consulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj;
            consulta.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            consulta.ConsultarLoteRpsEnvio.Protocolo = protocolo[0].InnerText;

            // Situacao 1 (não recebido) and 2 (não processado) mean the lot is still waiting.
            int consultas = 0;
            string situacao;
            // Worked case: tentativas 3, intervalo 5, and Situacao 2 each time. The first query
            // runs at once, and two more follow after 5-second pauses, for 10 seconds of waiting
            // in all. The do-while runs the first query even when tentativas is 0 or below. A
            // Situacao that is missing, or other than 1 and 2, stops the loop.
            do
            {
                if (consultas > 0)
                    System.Threading.Thread.Sleep(intervalo * 1000);
                BeltaroConsultarLoteRps(consulta, url, certificado, ref resposta);
                consultas++;
                // The same XmlDocument is reused, and LoadXml replaces its content with each
                // answer.
                doc.LoadXml(resposta);
                XmlNodeList situacoes = doc.GetElementsByTagName("Situacao", "*");
                situacao = situacoes.Count > 0 ? situacoes[0].InnerText : "";
            } while ((situacao == "1" || situacao == "2") && consultas < tentativas);
        }

        /// <summary>
        /// Answers a lot query in one of three ways. A protocol with a dot is treated as an RPS
        /// identity and answered by an RPS query. A protocol that names a saved "CpfCnpj.Protocolo"
        /// file under lotes is answered from that file with no service call. Any other protocol
        /// goes to the service's own lot query.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine(PLUGIN + " BeltaroConsultarLoteRps " + plugin_abase.VERSAO);
            if (envio.ConsultarLoteRpsEnvio.Protocolo.Contains(".")) // tenta fazer uma busca pelo RPS
            {
                // converte objeto para consultar dados Rps
                nfsetipos.BeltaroConsultarNfseRpsEnvio consRps = new BeltaroConsultarNfseRpsEnvio();
                consRps.Ambiente = envio.Ambiente;
                consRps.ConsultarNfseRpsEnvio = new nfsetipos.ConsultarNfseRpsEnvio();
                consRps.ConsultarNfseRpsEnvio.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                // Example: "123.A.1" gives Numero 123, Serie A and Tipo 1 through SByte.Parse.
                // "45.A" has no third part and gets Tipo 1. A non-numeric third part throws
                // FormatException. Parts after the third are ignored.
                string[] partesRps = envio.ConsultarLoteRpsEnvio.Protocolo.Split(new char[] { '.' });
                consRps.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = partesRps[0];
                consRps.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = partesRps[1];
                if (partesRps.Length > 2)
                {
                    consRps.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = SByte.Parse(partesRps[2]);
                }
                else
                {
                    consRps.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = 1;
                }
                consRps.ConsultarNfseRpsEnvio.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                consRps.ConsultarNfseRpsEnvio.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                consRps.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
                consRps.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName;
                consRps.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
                // The credentials are copied field by field into a new object instead of sharing
                // the caller's instance.
                consRps.Credenciais = new nfsetipos.tcCredenciais();
                consRps.Credenciais.Usuario = envio.Credenciais.Usuario;
                consRps.Credenciais.Senha = envio.Credenciais.Senha;
                BeltaroConsultarNfseRps(consRps, url, certificado, ref resposta); // chama a consulta rps e entrega a resposta já (a resposta da TAG ConsultarNfseRpsResposta é muito semelhante)
                // Replace renames both the opening and the closing tag, so the RPS answer reads as
                // a lot answer. Its namespace stays the one BeltaroConsultarNfseRps wrote.
                resposta = resposta.Replace("ConsultarNfseRpsResposta", "ConsultarLoteRpsResposta"); 
                // A CodigoVerificacao anywhere in the text counts as success.
                // "<CompNfse>...</CompNfse>" becomes
                // "<Situacao>4</Situacao><ListaNfse><CompNfse>...</CompNfse></ListaNfse>".
                // Otherwise Situacao 3 goes in front of the error list, including the E99 list
                // that a caught failure produces.
                if (resposta.Contains("CodigoVerificacao"))
                {
                    //Colocar o que a prefeitura tem de tags quando o Lote estiver processado no Integrador
                    resposta = resposta.Replace("<CompNfse>","<Situacao>4</Situacao><ListaNfse><CompNfse>");
                    resposta = resposta.Replace("</CompNfse>","</CompNfse></ListaNfse>");
                }
                else
                {
                    resposta = resposta.Replace("<ListaMensagemRetorno>", "<Situacao>3</Situacao><ListaMensagemRetorno>");
                }
            }
            else
            {
                // The file name pairs the prestador's CpfCnpj with the protocol. It matches the
                // "CpfCnpj.NumeroNfse" file written by the GerarNfse branch of
                // BeltaroEnviarLoteRps. CaminhoLote throws for a protocol that would move the name
                // out of the folder.
                string nomeArquivoLote = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;
                string arquivoLote = CaminhoLote(nomeArquivoLote);
                // When the file exists, its saved values answer the query with no service call.
                if (File.Exists(arquivoLote))
                {
                    // Situação S04 - Lote de RPS Processado e Nota fiscal gerada.
                    StreamReader streamreader = new StreamReader(arquivoLote);
                    // número da nota fiscal
                    string numeroNota       = streamreader.ReadLine();
                    // The lines are read in the order they were written. A short file gives null
                    // for the missing lines, and string concatenation turns each null into an
                    // empty element.
                    string codigoVerificacao= streamreader.ReadLine();
                    string dataEmissao      = streamreader.ReadLine();
                    string serierps         = streamreader.ReadLine();
                    string tiporps          = streamreader.ReadLine();
                    streamreader.Close();

                    // The first line fills both Numero elements. The date fills both DataEmissao
                    // elements and Competencia. Status is set to 0.
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n"
                         + "<Situacao>4</Situacao>\n"
                         + "<ListaNfse>\n"
                         +"<CompNfse>\n"
                         + "<Nfse>\n"
                         + "<InfNfse>\n"
                         + "<Numero>" + numeroNota + "</Numero>\n"
                         + "<CodigoVerificacao>" + codigoVerificacao + "</CodigoVerificacao>\n"
                         + "<DataEmissao>" + dataEmissao + "</DataEmissao>\n"
                         + "<DeclaracaoPrestacaoServico>\n"
                         + "<InfDeclaracaoPrestacaoServico>\n"
                         + "<Rps>\n"
                         + "<IdentificacaoRps>\n"
                         + "<Numero>" + numeroNota + "</Numero>\n"
                         + "<Serie>" + serierps + "</Serie>\n"
                         + "<Tipo>" + tiporps + "</Tipo>\n"
                         + "</IdentificacaoRps>\n"
                         +"<DataEmissao>" + dataEmissao + "</DataEmissao>\n"
                         + "<Status>0</Status>\n"
                         + "</Rps>\n"
                         + "<Competencia>" + dataEmissao + "</Competencia>\n"
                         + "</InfDeclaracaoPrestacaoServico>\n"
                         + "</DeclaracaoPrestacaoServico>\n"
                         + "</InfNfse>\n"
                         + "</Nfse>\n"
                         + "</CompNfse>\n"
                         + "</ListaNfse>\n"
                         + "</ConsultarLoteRpsResposta>";
                }
                else
                {
                    // converte para o fromato próprio da prefeitura
                    nfse_abase.ConsultarLoteRpsEnvio novoEnvio = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);
                    // The lot query is validated but not signed, and the integrator's protocol
                    // goes to the service unchanged.
                    Stream stream = new MemoryStream(512000);
                    XmlSerializer serializer = new XmlSerializer(typeof(nfse_abase.ConsultarLoteRpsEnvio));

                    serializer.Serialize(stream, novoEnvio);
                    stream.Seek(0, SeekOrigin.Begin);

                    Byte[] bytes = new Byte[stream.Length];
                    stream.Read(bytes, 0, (int)stream.Length);
                    string pedidoxml = System.Text.Encoding.UTF8.GetString(bytes);

                    Log.WriteLine("ENVIO convertido\r\n" + pedidoxml);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(pedidoxml);

                    ValidadorXml.ValidaXML(NAMESPACE, "nfse_abase.xsd", doc);

                    NFSeWS wsp = new NFSeWS();
                    wsp.Url = url;
                    if (url.StartsWith("https"))
                    {
                        wsp.ClientCertificates.Add(certificado);
                    }
                    string respostaxml = wsp.ConsultaLoteRps(CABECALHO, pedidoxml).OuterXml;

                    Log.WriteLine("RESPOSTA\r\n" + respostaxml);

                    doc = new XmlDocument();
                    doc.LoadXml(respostaxml);

                    // The branches below depend only on which elements the answer contains, all
                    // matched by local name.
                    XmlNodeList mensagemretorno = doc.GetElementsByTagName("ListaMensagemRetorno", "*");
                    XmlNodeList situacao = doc.GetElementsByTagName("Situacao", "*");
                    XmlNodeList codigo = doc.GetElementsByTagName("Codigo", "*");
                    XmlNodeList mensagem = doc.GetElementsByTagName("Mensagem", "*");
                    XmlNodeList correcao = doc.GetElementsByTagName("Correcao", "*");

                    // Without a ListaMensagemRetorno element, the answer is replaced by Situacao 2
                    // and code 99, whatever else the service returned. Situacao 2 keeps the
                    // polling loop of BeltaroEnviarLoteRpsSincrono going.
                    if (mensagemretorno.Count == 0 || mensagemretorno == null)
                    {
                        resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>2</Situacao>" + "<ListaMensagemRetorno>" + "<MensagemRetorno>" + "<Codigo>99</Codigo>" + "<Mensagem>Mensagem da prefeitura está vazia</Mensagem>" + "<Correcao>Experimente utilizar a Consulta por RPS.</Correcao>" + "</MensagemRetorno>" + "</ListaMensagemRetorno>" + "</ConsultarLoteRpsResposta>";
                    }
                    else
                    {
                        // Any Codigo element gives a single message built from the first Situacao,
                        // Codigo, Mensagem and Correcao, and later messages are not carried over.
                        // Each of these is read at index 0, so a missing Situacao, Mensagem or
                        // Correcao makes this line throw.
                        if (codigo.Count > 0)
                        {
                            resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + "<Situacao>" + situacao[0].InnerText + "</Situacao>" + "<ListaMensagemRetorno>" + "<MensagemRetorno>" + "<Codigo>" + codigo[0].InnerText + "</Codigo>" + "<Mensagem>" + System.Security.SecurityElement.Escape(mensagem[0].InnerText) + "</Mensagem>" + "<Correcao>" + System.Security.SecurityElement.Escape(correcao[0].InnerText) + "</Correcao>" + "</MensagemRetorno>" + "</ListaMensagemRetorno>" + "</ConsultarLoteRpsResposta>";
                        }
                        else
                        {
                            // A ListaMensagemRetorno with no Codigo inside is deserialized and
                            // passed through ConverteConsultarLoteRpsResposta.
                            stream = new MemoryStream(512000);
                            bytes = System.Text.Encoding.UTF8.GetBytes(respostaxml);
                            stream.Write(bytes, 0, bytes.Length);
                            stream.Seek(0, SeekOrigin.Begin);
                            XmlSerializer glSerializer = new XmlSerializer(typeof(nfse_abase.ConsultarLoteRpsResposta));
                            nfse_abase.ConsultarLoteRpsResposta consultarLoteRpsResposta = (nfse_abase.ConsultarLoteRpsResposta)glSerializer.Deserialize(stream);

                            // converte para o formato utilizado pelo administrador
                            nfsetipos.ConsultarLoteRpsResposta resp = ConverteConsultarLoteRpsResposta(consultarLoteRpsResposta);
                            stream = new MemoryStream(512000);
                            serializer = new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));
                            serializer.Serialize(stream, resp);
                            stream.Seek(0, SeekOrigin.Begin);
                            bytes = new Byte[stream.Length];
                            stream.Read(bytes, 0, (int)stream.Length);
                            resposta = System.Text.Encoding.UTF8.GetString(bytes);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queries an invoice by RPS identity and returns a ConsultarNfseRpsResposta text in the
        /// integrator namespace. That text holds either one CompNfse built from the answer's first
        /// values or the list of messages. Unlike the other calls, the proxy returns this answer as
        /// a string. Exceptions before the try block, from conversion, validation or the call,
        /// reach the caller. Later ones become the E99 answer.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine(PLUGIN + " BeltaroConsultarNfseRps " + plugin_abase.VERSAO);
            // ConverteConsultarNfseRpsEnvio passes the RPS number through retornaNumeroNfse, so
            // "00045" goes out as 45.
            nfse_abase.ConsultarNfseRpsEnvio novoEnvio = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_abase.ConsultarNfseRpsEnvio));

            serializer.Serialize(stream, novoEnvio);
            stream.Seek(0, SeekOrigin.Begin);

            Byte[] bytes = new Byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string pedidoxml = System.Text.Encoding.UTF8.GetString(bytes);

            Log.WriteLine("ENVIO convertido\r\n" + pedidoxml);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(pedidoxml);

            ValidadorXml.ValidaXML(NAMESPACE, "nfse_abase.xsd", doc);

            NFSeWS wsp = new NFSeWS();
            wsp.Url = url;
            if (url.StartsWith("https"))
            {
                wsp.ClientCertificates.Add(certificado);
            }
            string respostaxml = wsp.ConsultaNfseRps(CABECALHO, pedidoxml);

            Log.WriteLine("RESPOSTA\r\n" + respostaxml);

            doc = new XmlDocument();
            // Turns "&lt;" and "&gt;" back into tags. Other entities such as "&amp;" stay as they
            // are. The inner declaration is removed next because, once unescaped, it sits in the
            // middle of the document and LoadXml would reject it there.
            respostaxml = respostaxml.Replace("&lt;", "<").Replace("&gt;", ">");
            respostaxml = respostaxml.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>","");
            // When the answer holds both an invoice and a message list, the CompNfse tags are
            // dropped. With no CompNfse element left, the answer takes the error branch below.
            if (respostaxml.IndexOf("CompNfse") != -1 && respostaxml.IndexOf("ListaMensagemRetorno") != -1){ // quando retorna os dois (corrige invalidez do XML)
                respostaxml = respostaxml.Replace("<CompNfse>", "").Replace("</CompNfse>","");
            }
            // Only the Competencia tags are removed, and their content stays behind as loose text
            // inside the parent. The rebuilt answer writes Competencia from DataEmissao instead.
            respostaxml = respostaxml.Replace("<Competencia>", "").Replace("</Competencia>", "");
            try
            {
                doc.LoadXml(respostaxml); 

                // Lookups by local name return elements in document order, so index 0 is the first
                // occurrence anywhere in the answer. numero[0] is whichever Numero comes first,
                // and tipo, status and dataemissao work the same way.
                XmlNodeList compnfses = doc.GetElementsByTagName("CompNfse", "*");
                XmlNodeList errozM = doc.GetElementsByTagName("MensagemRetorno", "*");
                XmlNodeList numero = doc.GetElementsByTagName("Numero", "*");
                XmlNodeList codigoverificacao = doc.GetElementsByTagName("CodigoVerificacao", "*");
                XmlNodeList dataemissao = doc.GetElementsByTagName("DataEmissao", "*");
                XmlNodeList tipo = doc.GetElementsByTagName("Tipo", "*");
                XmlNodeList status = doc.GetElementsByTagName("Status", "*");




                // The answer keeps the request's RPS Numero and Serie, while Tipo, Status and the
                // dates come from the service. A missing Tipo or Status makes its index-0 read
                // throw, which ends in the E99 answer.
                if (compnfses != null && compnfses.Count > 0){
                    resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                             + "<CompNfse>"
                             + "<Nfse>"
                             + "<InfNfse>"
                             + "<Numero>" + numero[0].InnerText +"</Numero>"
                             + "<CodigoVerificacao>" + codigoverificacao[0].InnerText +"</CodigoVerificacao>"
                             + "<DataEmissao>" + dataemissao[0].InnerText +"</DataEmissao>"
                             + "<DeclaracaoPrestacaoServico>"
                             + "<InfDeclaracaoPrestacaoServico>"
                             + "<Rps>"
                             + "<IdentificacaoRps>"
                             + "<Numero>" + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero +"</Numero>"
                             + "<Serie>" + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie +"</Serie>"
                             + "<Tipo>" + tipo[0].InnerText + "</Tipo>"
                             + "</IdentificacaoRps>"
                             + "<DataEmissao>" + dataemissao[0].InnerText + "</DataEmissao>"
                             + " <Status>" + status[0].InnerText + "</Status>"
                             + "</Rps>"
                             + "<Competencia>" + dataemissao[0].InnerText + "</Competencia>"
                             + "</InfDeclaracaoPrestacaoServico>"
                             + "</DeclaracaoPrestacaoServico>"
                             + "</InfNfse>"
                             + "</Nfse>"
                             + "</CompNfse>"
                             + "</ConsultarNfseRpsResposta>";
                }else{
                    string erro="";

                    // Children are read by position, not by name: Codigo, Mensagem, then Correcao.
                    // A MensagemRetorno with fewer than three child nodes throws and ends in the
                    // E99 answer. With no MensagemRetorno at all, the list comes back empty.
                    // Codigo is not escaped.
                    foreach(XmlNode val in errozM){
                        erro = erro + "<MensagemRetorno>" +
                               "<Codigo>"+val.ChildNodes.Item(0).InnerText+"</Codigo>"+
                               "<Mensagem>"+System.Security.SecurityElement.Escape(val.ChildNodes.Item(1).InnerText)+"</Mensagem>"+
                               "<Correcao>"+System.Security.SecurityElement.Escape(val.ChildNodes.Item(2).InnerText)+"</Correcao>"+
                               "</MensagemRetorno>"; 
                    }
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>"+erro+"</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            catch (Exception e)
            {

                // Any parse or index failure inside the try is logged and turned into a constant
                // E99 message, so the caller receives XML instead of an exception.
                Log.WriteLine("ERRO BeltaroConsultarNfseRps(): "+e.Message);
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                           "<ListaMensagemRetorno>" +
                           "<MensagemRetorno>" +
                           "<Codigo>E99</Codigo>" +
                           "<Mensagem>Erro de exceção no plugin_abase</Mensagem>" +
                           "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>" +
                           "</MensagemRetorno>" +
                           "</ListaMensagemRetorno>" +
                           "</ConsultarNfseRpsResposta>";
            }
        }

        /// <summary>
        /// Range queries are not sent to the service. resposta is whatever
        /// Rotinas.OperacaoNaoImplementada returns for "ConsultarNfseFaixa".
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine(PLUGIN + " BeltaroConsultarNfse " + plugin_abase.VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfseFaixa");
        }

        /// <summary>
        /// Cancels an invoice and returns a CancelarNfseResposta text. The configurator flag
        /// EnviarCodigoCancelamento, read for the invoice's CpfCnpj, decides two things. The first
        /// is whether ConverteCancelarNfseEnvio includes CodigoCancelamento. The second is how the
        /// answer is read: "sim" means tag lookups on the raw text, anything else means typed
        /// deserialization. A successful answer is rebuilt with CodigoCancelamento 2.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {

            Log.WriteLine(PLUGIN + " BeltaroCancelarNfse " + plugin_abase.VERSAO);

            nfse_abase.CancelarNfseEnvio novoEnvio = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_abase.CancelarNfseEnvio));

            serializer.Serialize(stream, novoEnvio);
            stream.Seek(0, SeekOrigin.Begin);

            Byte[] bytes = new Byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string pedidoxml = System.Text.Encoding.UTF8.GetString(bytes);

            Log.WriteLine("ENVIO convertido\r\n" + pedidoxml);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(pedidoxml);

            // Only InfPedidoCancelamento is signed. pedidoxml is refreshed from the DOM only in
            // that case; otherwise it stays the serialized text.
            if (certificado != null){      
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref doc);
                pedidoxml = doc.OuterXml;
            }

            Log.WriteLine("ENVIO assinado\r\n" + pedidoxml);

            ValidadorXml.ValidaXML(NAMESPACE, "nfse_abase.xsd", doc);

            NFSeWS wsp = new NFSeWS();
            wsp.Url = url;
            if (url.StartsWith("https")){
                wsp.ClientCertificates.Add(certificado);
            }
            string respostaxml = wsp.CancelaNfse(CABECALHO, pedidoxml).OuterXml;

            Log.WriteLine("RESPOSTA\r\n" + respostaxml);

            // Set only in the deserializing branch, through ConverteCancelarNfseResposta. It
            // starts false, so an answer Item of any type other than the two handled counts as
            // success.
            bool erros = false; // flag que serve para indicar se existe erro na resposta da prefeitura

            doc =new XmlDocument();
            // ToLower makes the comparison case-insensitive, so "SIM" or "Sim" also choose this
            // branch.
            string buscaSeEnviaComplemento = FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item,"EnviarCodigoCancelamento").ToLower();
            if (buscaSeEnviaComplemento.Equals("sim")){
                doc.LoadXml(respostaxml);
                XmlNodeList numero       = doc.GetElementsByTagName("Numero");
                XmlNodeList cnpj         = doc.GetElementsByTagName("Cnpj");
                XmlNodeList InscrMuni    = doc.GetElementsByTagName("InscricaoMunicipal");
                XmlNodeList CodMun       = doc.GetElementsByTagName("CodigoMunicipio");
                XmlNodeList DataHora     = doc.GetElementsByTagName("DataHoraCancelamento");
                XmlNodeList mensagemretorno = doc.GetElementsByTagName("MensagemRetorno", "*");
                // Success needs a non-empty first Numero and no MensagemRetorno. Numero, Cnpj,
                // InscricaoMunicipal and CodigoMunicipio come from their first occurrences, and
                // those lookups match only unprefixed names. DataHora is the local time at which
                // the answer is built.
                if ((numero.Count > 0 && !numero[0].InnerText.Equals("")) && mensagemretorno.Count == 0){
                   // Dots, slash and dash are stripped from the Cnpj, so a formatted "1.2/3-4"
                   // comes out as "1234". The deserializing branch below copies the Cnpj
                   // unchanged.
                   resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                   "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                   "<RetCancelamento>" +
                       "<NfseCancelamento versao=\"2.00\">" +
                       "<Confirmacao Id=\"\">" +
                       "<Pedido>" +
                       "<InfPedidoCancelamento Id=\"\">" +
                            "<IdentificacaoNfse>" +
                                 "<Numero>"+numero[0].InnerText+"</Numero>" +
                                 "<CpfCnpj>" +
                                 "<Cnpj>"+cnpj[0].InnerText.Replace("/","").Replace(".","").Replace("-","")+"</Cnpj>" +
                                 "</CpfCnpj>" +
                                    "<InscricaoMunicipal>"+InscrMuni[0].InnerText+"</InscricaoMunicipal>" +
                                    "<CodigoMunicipio>"+CodMun[0].InnerText+"</CodigoMunicipio>" +
                                 "</IdentificacaoNfse>" +
                                 "<CodigoCancelamento>2</CodigoCancelamento>" +
                             "</InfPedidoCancelamento>" +
                         "</Pedido>" +
                         "<DataHora>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")+"</DataHora>" +
                         "</Confirmacao>" +
                      "</NfseCancelamento>" +
                   "</RetCancelamento>" +
                   "</CancelarNfseResposta>";
                }
                else{
                    string erro = "";
                    // Messages are paired by index across three separate Codigo, Mensagem and
                    // Correcao lists. A shorter Correcao list gives empty Correcao elements at the
                    // end. A missing Mensagem at some index makes that read throw.
                    if (mensagemretorno != null && mensagemretorno.Count > 0){
                        XmlNodeList codigo= doc.GetElementsByTagName("Codigo", "*");
                        XmlNodeList mensagem = doc.GetElementsByTagName("Mensagem", "*");
                        XmlNodeList correcao = doc.GetElementsByTagName("Correcao", "*");

                        for (int i = 0; i < codigo.Count; i++){
                            erro = erro +
                                "<MensagemRetorno>" +
                                     "<Codigo>" + codigo[i].InnerText + "</Codigo>" +
                                     "<Mensagem>" + System.Security.SecurityElement.Escape(mensagem[i].InnerText) + "</Mensagem>" +
                                     "<Correcao>" + (correcao[i] != null ? System.Security.SecurityElement.Escape(correcao[i].InnerText) : "") + "</Correcao>" +
                                 "</MensagemRetorno>";
                        }
                        Log.WriteLine("RESP "+erro);
                    }
                    // When the first Numero is empty and no message came back, the answer carries
                    // an empty ListaMensagemRetorno.
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + erro + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
                
            }
            else{
                // Without the flag, the answer is deserialized into the nfse_abase type and
                // converted. The erros flag then chooses between returning the converted messages
                // and rebuilding a confirmation.
                stream = new MemoryStream(512000);
                bytes = System.Text.Encoding.UTF8.GetBytes(respostaxml);
                stream.Write(bytes, 0, bytes.Length);
                stream.Seek(0, SeekOrigin.Begin);
                XmlSerializer glSerializer = new XmlSerializer(typeof(nfse_abase.CancelarNfseResposta));
                nfse_abase.CancelarNfseResposta cancelarNfseResposta = (nfse_abase.CancelarNfseResposta)glSerializer.Deserialize(stream);

                nfsetipos.CancelarNfseResposta retorno = ConverteCancelarNfseResposta(cancelarNfseResposta, respostaxml, ref erros);
                // With errors, the converted message list is serialized back as the integrator's
                // type. The log line that follows writes the service's raw text.
                if (erros){ //como existem erros na resposta da prefeitura a mesma é entregue como tal
                    Log.WriteLine("erros:");
                    stream  = new MemoryStream(512000);
                    serializer = new XmlSerializer(typeof(nfsetipos.CancelarNfseResposta));
                    serializer.Serialize(stream, retorno);
                    stream.Seek(0, SeekOrigin.Begin);
                    bytes = new Byte[stream.Length];
                    stream.Read(bytes, 0, (int)stream.Length);
                    resposta = System.Text.Encoding.UTF8.GetString(bytes);
                    Log.WriteLine("RESPOSTA convertida\r\n" + respostaxml);
                }
                else{ 
                        //como não há erros simulamos um retorno de cancelamento de nota fiscal, para isso extraimos as informações enviadas na requisição.
                    Log.WriteLine("Nota Cancelada:");
                    // On success, the confirmation is rebuilt from the service's own Numero, Cnpj,
                    // InscricaoMunicipal, CodigoMunicipio and DataHoraCancelamento. Each is read
                    // at index 0 and matched only when unprefixed, so an answer lacking any of
                    // them throws here.
                    doc.LoadXml(respostaxml);
                    XmlNodeList numero       = doc.GetElementsByTagName("Numero");
                    XmlNodeList cnpj         = doc.GetElementsByTagName("Cnpj");
                    XmlNodeList InscrMuni    = doc.GetElementsByTagName("InscricaoMunicipal");
                    XmlNodeList CodMun       = doc.GetElementsByTagName("CodigoMunicipio");
                    XmlNodeList DataHora     = doc.GetElementsByTagName("DataHoraCancelamento");
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                   "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                   "<RetCancelamento>" +
                       "<NfseCancelamento versao=\"2.00\">" +
                       "<Confirmacao Id=\"\">" +
                       "<Pedido>" +
                       "<InfPedidoCancelamento Id=\"\">" +
                            "<IdentificacaoNfse>" +
                                 "<Numero>"+numero[0].InnerText+"</Numero>" +
                                 "<CpfCnpj>" +
                                 "<Cnpj>"+cnpj[0].InnerText+"</Cnpj>" +
                                 "</CpfCnpj>" +
                                    "<InscricaoMunicipal>"+InscrMuni[0].InnerText+"</InscricaoMunicipal>" +
                                    "<CodigoMunicipio>"+CodMun[0].InnerText+"</CodigoMunicipio>" +
                                 "</IdentificacaoNfse>" +
                                 "<CodigoCancelamento>2</CodigoCancelamento>" +
                             "</InfPedidoCancelamento>" +
                         "</Pedido>" +
                         "<DataHora>" + DataHora[0].InnerText+"</DataHora>" +
                         "</Confirmacao>" +
                      "</NfseCancelamento>" +
                   "</RetCancelamento>" +
                   "</CancelarNfseResposta>";
                   Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
                }
            }
        }


        /// <summary>
        /// Builds the lot query directly from the integrator types and returns the service's raw
        /// answer. Neither the request nor the answer goes through validation or conversion.
        /// </summary>
        private string ConsultarSituacaoLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
            nfse_abase.ConsultarLoteRpsEnvio cons = new nfse_abase.ConsultarLoteRpsEnvio();
            cons.Prestador = new nfse_abase.tcIdentificacaoPrestador();
            cons.Prestador.CpfCnpj = new nfse_abase.tcCpfCnpj();
            cons.Prestador.CpfCnpj.Item = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            // CpfCnpj choice: enum value 0 stays 0, and any other value becomes 1. Every converter
            // in this class uses this same mapping.
            cons.Prestador.CpfCnpj.ItemElementName = (nfse_abase.ItemChoiceType)(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == (nfsetipos.ItemChoiceType)0 ? 0 : 1);
            cons.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            cons.Protocolo = envio.ConsultarLoteRpsEnvio.Protocolo;
            Stream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_abase.ConsultarLoteRpsEnvio));

            serializer.Serialize(stream, cons);
            stream.Seek(0, SeekOrigin.Begin);

            Byte[] bytes = new Byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            string pedidoxml = System.Text.Encoding.UTF8.GetString(bytes);

            Log.WriteLine("ENVIO CONSULTA SITUACAO\r\n" + pedidoxml);

            NFSeWS wsp = new NFSeWS();
            if (url.StartsWith("https"))
                wsp.ClientCertificates.Add(certificado);
            string respostaxml = wsp.ConsultaLoteRps(CABECALHO, pedidoxml).OuterXml;
            Log.WriteLine("RESPOSTA CONSULTA SITUACAO\r\n" + respostaxml);

            return respostaxml;
        }

        /// <summary>
        /// Copies the integrator's lot into the service's classes, one declaration per RPS. Most
        /// fields map one to one. The differences are: the Id moves from Rps to the declaration,
        /// the lot gets versao 2.01, unset amounts default to zero, CodigoTributacaoMunicipio
        /// becomes a number, and Intermediario is left empty.
        /// </summary>
        public nfse_abase.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig, BeltaroEnviarLoteRpsEnvio envio)
        {
            nfse_abase.EnviarLoteRpsEnvio dest = new nfse_abase.EnviarLoteRpsEnvio();

            dest.LoteRps = new nfse_abase.tcLoteRps();
            dest.LoteRps.Id = orig.LoteRps.Id;
            dest.LoteRps.versao = "2.01";
            dest.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new nfse_abase.tcCpfCnpj();
            dest.LoteRps.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            dest.LoteRps.CpfCnpj.ItemElementName = (nfse_abase.ItemChoiceType)((orig.LoteRps.CpfCnpj.ItemElementName == (nfsetipos.ItemChoiceType)0) ? 0 : 1);
            dest.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            // The array size and the loop bound come from QuantidadeRps, not from the source list.
            // So QuantidadeRps 2 with three source RPS copies two of them, and QuantidadeRps 2
            // with a single source RPS throws at index 1.
            dest.LoteRps.ListaRps = new nfse_abase.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];

            ///// LISTA DE RPS (PODE SER MAIS DE UM) /////
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_abase.tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_abase.tcInfDeclaracaoPrestacaoServico();

                nfse_abase.tcInfDeclaracaoPrestacaoServico infDest = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfRps rpsOrigin = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico infOrigin = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                infDest.Servico = new nfse_abase.tcDadosServico();
                nfse_abase.tcDadosServico serviDest = infDest.Servico;
                nfsetipos.tcDadosServico serviOrigin = infOrigin.Servico;

                // The declaration's Id comes from the source Rps Id, and the Rps Id is left null.
                // The signature on InfDeclaracaoPrestacaoServico in BeltaroEnviarLoteRps then
                // finds its Id attribute here.
                infDest.Id = rpsOrigin.Id; //Identificador Rps tag<InfDeclaraçãoPrestadorServiço>
                infDest.Competencia = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Competencia;

                ///// Tag <Rps> /////
                infDest.Rps = new nfse_abase.tcInfRps();
                infDest.Rps.Id = null; //Não é usado o campo ID de Rps
                infDest.Rps.IdentificacaoRps = new nfse_abase.tcIdentificacaoRps();
                infDest.Rps.IdentificacaoRps.Numero = rpsOrigin.IdentificacaoRps.Numero;
                infDest.Rps.IdentificacaoRps.Serie = rpsOrigin.IdentificacaoRps.Serie;
                infDest.Rps.IdentificacaoRps.Tipo = rpsOrigin.IdentificacaoRps.Tipo;
                infDest.Rps.DataEmissao = rpsOrigin.DataEmissao;

                // Estão no segundo nivel mas o XML da prefeitura usa:
                infDest.RegimeEspecialTributacaoSpecified = infOrigin.RegimeEspecialTributacaoSpecified;
                infDest.RegimeEspecialTributacao = infOrigin.RegimeEspecialTributacao;
                infDest.OptanteSimplesNacional = infOrigin.OptanteSimplesNacional;
                infDest.IncentivoFiscal = infOrigin.IncentivoFiscal; 

                infDest.Rps.Status = rpsOrigin.Status;

                // A substituted RPS is copied only when the source has one; otherwise the element
                // stays out of the request.
                if (rpsOrigin.RpsSubstituido != null)
                {
                    infDest.Rps.RpsSubstituido = new nfse_abase.tcIdentificacaoRps();
                    infDest.Rps.RpsSubstituido.Numero = rpsOrigin.RpsSubstituido.Numero;
                    infDest.Rps.RpsSubstituido.Serie = rpsOrigin.RpsSubstituido.Serie;
                    infDest.Rps.RpsSubstituido.Tipo = rpsOrigin.RpsSubstituido.Tipo;
                }

                ///// Tag <Servico> /////
                serviDest.Valores = new nfse_abase.tcValoresDeclaracaoServico();
                nfse_abase.tcValoresDeclaracaoServico valDest = serviDest.Valores;
                nfsetipos.tcValoresDeclaracaoServico valOrigin = serviOrigin.Valores;
                // Every optional amount below is marked as specified. It takes the source value
                // when the source set it and 0.00 otherwise, so all ten elements are written; an
                // unset ValorIr, for example, goes out as 0.00.
                valDest.AliquotaSpecified = true;

                if (valOrigin.AliquotaSpecified)
                    valDest.Aliquota = valOrigin.Aliquota;
                else
                    valDest.Aliquota = 0.00m;

                valDest.DescontoCondicionadoSpecified = true;
                if (valOrigin.DescontoCondicionadoSpecified)
                    valDest.DescontoCondicionado = valOrigin.DescontoCondicionado;
                else
                    valDest.DescontoCondicionado = 0.00m;

                valDest.DescontoIncondicionadoSpecified = true;
                if (valOrigin.DescontoIncondicionadoSpecified)
                    valDest.DescontoIncondicionado = valOrigin.DescontoIncondicionado;
                else
                    valDest.DescontoIncondicionado = 0.00m;

                valDest.OutrasRetencoesSpecified = true;
                if (valOrigin.OutrasRetencoesSpecified)
                    valDest.OutrasRetencoes = valOrigin.OutrasRetencoes;
                else
                    valDest.OutrasRetencoes = 0.00m;

                valDest.ValorCofinsSpecified = true;
                if (valOrigin.ValorCofinsSpecified)
                    valDest.ValorCofins = valOrigin.ValorCofins;
                else
                    valDest.ValorCofins = 0.00m;



                valDest.ValorCsllSpecified = true;
                if (valOrigin.ValorCsllSpecified)
                    valDest.ValorCsll = valOrigin.ValorCsll;
                else
                    valDest.ValorCsll = 0.00m;

                valDest.ValorDeducoesSpecified = true;
                if (valOrigin.ValorDeducoesSpecified)
                    valDest.ValorDeducoes = valOrigin.ValorDeducoes;
                else
                    valDest.ValorDeducoes = 0.00m;

                valDest.ValorInssSpecified = true;
                if (valOrigin.ValorInssSpecified)
                    valDest.ValorInss = valOrigin.ValorInss;
                else
                    valDest.ValorInss = 0.00m;

                valDest.ValorIrSpecified = true;
                if (valOrigin.ValorIrSpecified)
                    valDest.ValorIr = valOrigin.ValorIr;
                else
                    valDest.ValorIr = 0.00m;


                valDest.ValorIssSpecified = true;
                if (valOrigin.ValorIssSpecified)
                    valDest.ValorIss = valOrigin.ValorIss;
                else
                    valDest.ValorIss = 0.00m;

                valDest.ValorPisSpecified = true;
                if (valOrigin.ValorPisSpecified)
                    valDest.ValorPis = valOrigin.ValorPis;
                else
                    valDest.ValorPis = 0.00m;

                // ValorServicos has no specified flag and is copied as it is.
                valDest.ValorServicos = valOrigin.ValorServicos;

                serviDest.IssRetido = serviOrigin.IssRetido;
                serviDest.ItemListaServico = serviOrigin.ItemListaServico;
                serviDest.CodigoCnaeSpecified = serviOrigin.CodigoCnaeSpecified;
                serviDest.CodigoCnae = serviOrigin.CodigoCnae;

                // The code arrives as text and is sent as a number, so "0105" becomes 105. Text
                // that int.TryParse rejects, empty text included, leaves the destination at its
                // default.
                int codTributacaoAux;
                if (int.TryParse(serviOrigin.CodigoTributacaoMunicipio, out codTributacaoAux))
                {
                    serviDest.CodigoTributacaoMunicipio = codTributacaoAux;
                }
                serviDest.Discriminacao = serviOrigin.Discriminacao;
                serviDest.CodigoMunicipio = serviOrigin.CodigoMunicipio;

                serviDest.ExigibilidadeISS = serviOrigin.ExigibilidadeISS;
                serviDest.MunicipioIncidencia = serviOrigin.MunicipioIncidencia;
                serviDest.MunicipioIncidenciaSpecified = serviOrigin.MunicipioIncidenciaSpecified;


                ///// Tag Prestadro /////
                infDest.Prestador = new nfse_abase.tcIdentificacaoPrestador();
                // The declaration's Prestador and its CpfCnpj are read without null checks, so
                // each source declaration must carry them.
                infDest.Prestador.CpfCnpj = new nfse_abase.tcCpfCnpj();
                infDest.Prestador.CpfCnpj.Item = infOrigin.Prestador.CpfCnpj.Item;
                infDest.Prestador.CpfCnpj.ItemElementName = (nfse_abase.ItemChoiceType)((infOrigin.Prestador.CpfCnpj.ItemElementName == (nfsetipos.ItemChoiceType)0) ? 0 : 1);
                infDest.Prestador.InscricaoMunicipal = infOrigin.Prestador.InscricaoMunicipal;

                ///// Tag Tomador /////
                if (infOrigin.Tomador != null)
                {
                    infDest.Tomador = new nfse_abase.tcDadosTomador();

                    nfse_abase.tcDadosTomador tomaDest = infDest.Tomador;
                    nfsetipos.tcDadosTomador tomaOrigin = infOrigin.Tomador;

                    // The tomador's identification and its CpfCnpj are copied only when present,
                    // so a tomador given by name and address alone still converts.
                    if (tomaOrigin.IdentificacaoTomador != null)
                    {
                        tomaDest.IdentificacaoTomador = new nfse_abase.tcIdentificacaoTomador();
                        if (tomaOrigin.IdentificacaoTomador.CpfCnpj != null)
                        {
                            tomaDest.IdentificacaoTomador.CpfCnpj = new nfse_abase.tcCpfCnpj();
                            tomaDest.IdentificacaoTomador.CpfCnpj.ItemElementName = (nfse_abase.ItemChoiceType)((tomaOrigin.IdentificacaoTomador.CpfCnpj.ItemElementName == (nfsetipos.ItemChoiceType)0) ? 0 : 1);
                            tomaDest.IdentificacaoTomador.CpfCnpj.Item = tomaOrigin.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        tomaDest.IdentificacaoTomador.InscricaoMunicipal = tomaOrigin.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    tomaDest.RazaoSocial = tomaOrigin.RazaoSocial;
                    if (tomaOrigin.Endereco != null)
                    {
                        tomaDest.Endereco = new nfse_abase.tcEndereco();
                        tomaDest.Endereco.Endereco = tomaOrigin.Endereco.Endereco;
                        tomaDest.Endereco.Numero = tomaOrigin.Endereco.Numero;
                        tomaDest.Endereco.Complemento = tomaOrigin.Endereco.Complemento;
                        tomaDest.Endereco.Bairro = tomaOrigin.Endereco.Bairro;
                        tomaDest.Endereco.CodigoMunicipioSpecified = tomaOrigin.Endereco.CodigoMunicipioSpecified;
                        tomaDest.Endereco.CodigoMunicipio = tomaOrigin.Endereco.CodigoMunicipio;
                        tomaDest.Endereco.Uf = tomaOrigin.Endereco.Uf;
                        tomaDest.Endereco.Cep = tomaOrigin.Endereco.Cep;
                    }

                    if (tomaOrigin.Contato != null)
                    {
                        tomaDest.Contato = new nfse_abase.tcContato();
                        tomaDest.Contato.Telefone = tomaOrigin.Contato.Telefone;
                        tomaDest.Contato.Email = tomaOrigin.Contato.Email;
                    }
                }

                ///// Tag Intermediario /////
                infDest.Intermediario = null;
            }

            return dest;
        }

        /// <summary>
        /// Maps the service's send answer, element by element, into the integrator type while
        /// keeping the order of the choice arrays. At a position whose element name is none of the
        /// four handled, Items stays null.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_abase.EnviarLoteRpsResposta orig, string protocolo)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();

            // Both arrays get the source length, so Items and ItemsElementName stay index-aligned,
            // which XmlSerializer relies on for a choice list.
            dest.Items = new object[orig.Items.Length];
            dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[orig.Items.Length];

            for (int i = 0; i < orig.Items.Length; i++)
            {
                if (orig.ItemsElementName[i] == nfse_abase.ItemsChoiceType3.NumeroLote)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_abase.ItemsChoiceType3.DataRecebimento)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_abase.ItemsChoiceType3.Protocolo)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                    // The service's own protocol is dropped here. Later queries therefore reach
                    // the RPS path of BeltaroConsultarLoteRps through the dot in this value.
                    dest.Items[i] = protocolo;
                }
                else if (orig.ItemsElementName[i] == nfse_abase.ItemsChoiceType3.ListaMensagemRetorno)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                    dest.Items[i] = new nfsetipos.ListaMensagemRetorno();
                    ConverteListaMensagemRetorno((nfse_abase.ListaMensagemRetorno)(orig.Items[i]), (nfsetipos.ListaMensagemRetorno)(dest.Items[i]));
                }
            }
            return dest;
        }


        /// <summary>
        /// Turns a GerarNfse answer into a send answer of the integrator type. The invoice number
        /// is handed back through NumeroNfse and also used as the protocol, so a later lot query
        /// with that protocol reads the "CpfCnpj.NumeroNfse" file.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteGerarNfseResposta(nfse_abase.GerarNfseResposta orig, string NumeroLote, ref string NumeroNfse)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();

            // The two type checks are separate ifs on the runtime type of Item. When Item is
            // neither type, dest comes back with no items.
            if (orig.Item.GetType() == typeof(nfse_abase.ListaMensagemRetorno))
            {
                dest.Items = new nfsetipos.ListaMensagemRetorno[1];
                dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[1];
                dest.Items[0] = new nfsetipos.ListaMensagemRetorno();
                dest.ItemsElementName[0] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                ConverteListaMensagemRetorno((nfse_abase.ListaMensagemRetorno)(orig.Item), (nfsetipos.ListaMensagemRetorno)(dest.Items[0]));
            }
            // DataRecebimento is the local time of the conversion, not a value from the answer.
            // When CompNfse, Nfse or InfNfse is missing, NumeroNfse keeps the caller's value, "?"
            // from BeltaroEnviarLoteRps, and that value becomes the Protocolo.
            if (orig.Item.GetType() == typeof(nfse_abase.GerarNfseRespostaListaNfse))
            {
                nfse_abase.GerarNfseRespostaListaNfse gera = (nfse_abase.GerarNfseRespostaListaNfse)orig.Item;
                if (gera.CompNfse != null && gera.CompNfse.Nfse != null && gera.CompNfse.Nfse.InfNfse != null)
                    NumeroNfse = gera.CompNfse.Nfse.InfNfse.Numero;
                dest.Items = new object[3];
                dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[3];
                dest.ItemsElementName[0] = nfsetipos.ItemsChoiceType3.NumeroLote;
                dest.Items[0] = NumeroLote;
                dest.ItemsElementName[1] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                dest.Items[1] = DateTime.Now;
                dest.ItemsElementName[2] = nfsetipos.ItemsChoiceType3.Protocolo;
                dest.Items[2] = NumeroNfse;
            }
            return dest;
        }

        /// <summary>
        /// Builds the service's lot query from the integrator's. The protocol passes through
        /// unchanged, unlike the RPS number in ConverteConsultarNfseRpsEnvio.
        /// </summary>
        public nfse_abase.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.ConsultarLoteRpsEnvio orig)
        {
            nfse_abase.ConsultarLoteRpsEnvio dest = new nfse_abase.ConsultarLoteRpsEnvio();
            dest.Prestador = new nfse_abase.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_abase.tcCpfCnpj();
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.CpfCnpj.ItemElementName = orig.Prestador.CpfCnpj.ItemElementName == (nfsetipos.ItemChoiceType)0 ? (nfse_abase.ItemChoiceType)0 : (nfse_abase.ItemChoiceType)1;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.Protocolo;
            return dest;
        }

        /// <summary>
        /// Converts a lot query answer. Situacao is kept, and Item is mapped by its runtime type to
        /// a message list, a per-RPS message list or an invoice list; any other type leaves Item
        /// null.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_abase.ConsultarLoteRpsResposta orig)
        {
            // Logs the runtime type of Item, which decides the branch below.
            nfsecomum.Log.WriteLine("LOG " + orig.Item.GetType());
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();

            dest.Situacao = orig.Situacao;

            if (orig.Item.GetType() == typeof(nfse_abase.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_abase.ListaMensagemRetorno)(orig.Item), (nfsetipos.ListaMensagemRetorno)(dest.Item));
            }
            else if (orig.Item.GetType() == typeof(nfse_abase.ListaMensagemRetornoLote))
            {
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((nfse_abase.ListaMensagemRetornoLote)(orig.Item), (nfsetipos.ListaMensagemRetornoLote)(dest.Item));
            }
            else if (orig.Item.GetType() == typeof(nfse_abase.ConsultarLoteRpsRespostaListaNfse))
            {
                // Only CompNfse[0] is converted, so a lot answer holding several invoices comes
                // back with just the first one, marked versao 2.00.
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                nfsetipos.tcCompNfse[] v = new nfsetipos.tcCompNfse[1];
                v[0] = new nfsetipos.tcCompNfse();
                nfse_abase.ConsultarLoteRpsRespostaListaNfse nfseOrigin = (nfse_abase.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                v[0].Nfse = new nfsetipos.tcNfse();
                v[0].Nfse.versao = "2.00";
                v[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_abase.tcInfNfse nfseOrig = nfseOrigin.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = v[0].Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDest);
                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = v;
            }

            return dest;
        }

        /// <summary>
        /// Builds the service's RPS query, copying the prestador and the RPS series and type as
        /// given.
        /// </summary>
        public nfse_abase.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.ConsultarNfseRpsEnvio orig)
        {
            nfse_abase.ConsultarNfseRpsEnvio dest = new nfse_abase.ConsultarNfseRpsEnvio();
            dest.Prestador = new nfse_abase.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_abase.tcCpfCnpj();
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.CpfCnpj.ItemElementName = (nfse_abase.ItemChoiceType)(orig.Prestador.CpfCnpj.ItemElementName == (nfsetipos.ItemChoiceType)0 ? 0 : 1);
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_abase.tcIdentificacaoRps();
            // The number is normalized by retornaNumeroNfse. Leading zeros are dropped, and a
            // value longer than 11 characters loses its first four characters before parsing.
            dest.IdentificacaoRps.Numero = retornaNumeroNfse(orig.IdentificacaoRps.Numero);
            dest.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;
            return dest;
        }

        /// <summary>
        /// Builds an RPS query from a send request. The prestador comes from
        /// ComplementoLote.DadosPrestador and the RPS identity from ComplementoRps[0]. The
        /// request's Credenciais object is shared rather than copied.
        /// </summary>
        public nfsetipos.BeltaroConsultarNfseRpsEnvio ConverteEnvioConsultaNfseRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            nfsetipos.BeltaroConsultarNfseRpsEnvio dest = new nfsetipos.BeltaroConsultarNfseRpsEnvio();
            dest.Ambiente = orig.Ambiente;
            dest.Credenciais = orig.Credenciais;
            dest.ConsultarNfseRpsEnvio = new nfsetipos.ConsultarNfseRpsEnvio();
            dest.ConsultarNfseRpsEnvio.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
            dest.ConsultarNfseRpsEnvio.Prestador = new nfsetipos.tcIdentificacaoPrestador();
            dest.ConsultarNfseRpsEnvio.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
            // Both sides of this choice use the integrator's enum, so the 0-or-1 mapping only
            // folds any other value into 1.
            dest.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName = orig.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.ItemElementName == (nfsetipos.ItemChoiceType)0 ? (nfsetipos.ItemChoiceType)0 : (nfsetipos.ItemChoiceType)1;
            dest.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item = orig.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item;
            dest.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal = orig.ComplementoLote.DadosPrestador.IdentificacaoPrestador.InscricaoMunicipal;
            dest.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = orig.ComplementoRps[0].IdentificacaoRps.Numero;
            dest.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = orig.ComplementoRps[0].IdentificacaoRps.Serie;
            dest.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = orig.ComplementoRps[0].IdentificacaoRps.Tipo;
            return dest;
        }

        /// <summary>
        /// Maps an RPS query answer by the runtime type of Item. It is either a message list or a
        /// single CompNfse, converted through ConverteNfse and marked versao 2.00. Any other type
        /// leaves Item null.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_abase.ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();

            if (orig.Item.GetType() == typeof(nfse_abase.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_abase.ListaMensagemRetorno)(orig.Item), (nfsetipos.ListaMensagemRetorno)(dest.Item));
            }
            else if (orig.Item.GetType() == typeof(nfse_abase.tcCompNfse))
            {
                nfsetipos.tcCompNfse c = new nfsetipos.tcCompNfse();
                c.Nfse = new nfsetipos.tcNfse();
                c.Nfse.versao = "2.00";
                c.Nfse.InfNfse = new nfsetipos.tcInfNfse();

                nfse_abase.tcInfNfse nfseOrig = ((nfse_abase.tcCompNfse)(orig.Item)).Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = c.Nfse.InfNfse;

                ConverteNfse(nfseOrig, nfseDest);
                dest.Item = c;
            }

            return dest;
        }

        /// <summary>
        /// Maps a range query request. The prestador, the first and last invoice numbers and the
        /// page are copied as given.
        /// </summary>
        public nfse_abase.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.BeltaroConsultarNfseEnvio orig)
        {
            nfse_abase.ConsultarNfseFaixaEnvio dest = new nfse_abase.ConsultarNfseFaixaEnvio();
            dest.Prestador = new nfse_abase.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_abase.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (nfse_abase.ItemChoiceType)(orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == (nfsetipos.ItemChoiceType)0 ? 0 : 1);
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
            dest.Faixa = new nfse_abase.ConsultarNfseFaixaEnvioFaixa();
            dest.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
            dest.Faixa.NumeroNfseFinal = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal;
            dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;
            return dest;
        }

        /// <summary>
        /// Maps a range query answer. As in ConverteConsultarLoteRpsResposta, only the first
        /// CompNfse of a list is kept.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_abase.ConsultarNfseFaixaResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();

            if (orig.Item.GetType() == typeof(nfse_abase.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_abase.ListaMensagemRetorno)(orig.Item), (nfsetipos.ListaMensagemRetorno)(dest.Item));
            }
            else if (orig.Item.GetType() == typeof(nfse_abase.ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                nfsetipos.tcCompNfse[] v = new nfsetipos.tcCompNfse[1];
                v[0] = new nfsetipos.tcCompNfse();
                nfse_abase.ConsultarNfseFaixaRespostaListaNfse nfseOrigin = (nfse_abase.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                v[0].Nfse = new nfsetipos.tcNfse();
                v[0].Nfse.versao = "2.00";
                v[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_abase.tcInfNfse nfseOrig = nfseOrigin.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = v[0].Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDest);
                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = v;
            }

            return dest;
        }

        /// <summary>
        /// Builds the cancellation request. The Id is carried over for the InfPedidoCancelamento
        /// signature in BeltaroCancelarNfse, and the invoice number goes through retornaNumeroNfse,
        /// so "000123" is sent as 123.
        /// </summary>
        public nfse_abase.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            nfse_abase.CancelarNfseEnvio dest = new nfse_abase.CancelarNfseEnvio();
            dest.Pedido = new nfse_abase.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_abase.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_abase.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_abase.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = (nfse_abase.ItemChoiceType)(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == (nfsetipos.ItemChoiceType)0 ? 0 : 1);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = retornaNumeroNfse(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            // Must match the check in BeltaroCancelarNfse. With "sim", CodigoCancelamento is
            // marked as specified so XmlSerializer writes it. Otherwise it is left out of the
            // request.
            string buscaSeEnviaComplemento = FunGenericas.BuscaComplementosConfigurador(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item,"EnviarCodigoCancelamento").ToLower();
            if (buscaSeEnviaComplemento.Equals("sim")){
                dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            }
            return dest;
        }

        /// <summary>
        /// erros becomes true for a message list and false for a cancellation record. For any other
        /// Item type, it keeps whatever value the caller passed in.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_abase.CancelarNfseResposta orig, string xmlresp, ref bool erros)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();

            if (orig.Item.GetType() == typeof(nfse_abase.ListaMensagemRetorno))
            { 
                erros = true;
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_abase.ListaMensagemRetorno)(orig.Item), (nfsetipos.ListaMensagemRetorno)(dest.Item));
            }
            else if (orig.Item.GetType() == typeof(nfse_abase.tcCancelamentoNfse))
            {
                erros = false;
                nfsetipos.tcCancelamentoNfse[] v = new nfsetipos.tcCancelamentoNfse[1];
                v[0] = new nfsetipos.tcCancelamentoNfse();
                // The cancellation record is returned with only its version set.
                // BeltaroCancelarNfse builds the text answer on its own in that case.
                v[0].versao = "2.00";
                dest.Item = v;
            }

            return dest;
        }


        /// <summary>
        /// Copies each message's Codigo, Mensagem and Correcao into a new array of the same length.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_abase.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            // A null or empty source list leaves dest as the caller created it, with no
            // MensagemRetorno array.
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Per-RPS variant of the message copy. Only each message's IdentificacaoRps, Codigo and
        /// Mensagem are copied, and the RPS identity gets a new object.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_abase.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();

                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;

                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }

        /// <summary>
        /// Copies one invoice from the service's classes into the integrator's. NfseSubstituida and
        /// OutrasInformacoes are set to null. Amounts that carry a specified flag keep the source's
        /// flag here, unlike the zero defaults used when sending.
        /// </summary>
        private void ConverteNfse(nfse_abase.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;
            if (nfseOrig.ValoresNfse != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }
            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;

            // PrestadorServico is read without a null check. Only its Endereco is optional.
            if (nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                // Int32.Parse throws on a missing or non-numeric country code, so a provider
                // address without a numeric CodigoPais stops the conversion.
                nfseDest.EnderecoPrestadorServico.CodigoPais = Int32.Parse(nfseOrig.PrestadorServico.Endereco.CodigoPais);
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = true;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
            }

            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            // Without a declaration, the invoice keeps only the header values, amounts, provider
            // address and issuing body. The RPS, service, parties and tax flags below are skipped.
            if (nfseOrig.DeclaracaoPrestacaoServico == null)
                return;


            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();

            nfsetipos.tcInfDeclaracaoPrestacaoServico infDest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            nfse_abase.tcInfDeclaracaoPrestacaoServico infOrigin = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            infDest.Rps = new nfsetipos.tcInfRps();
            infDest.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
            infDest.Rps.IdentificacaoRps.Numero = infOrigin.Rps.IdentificacaoRps.Numero;
            infDest.Rps.IdentificacaoRps.Serie = infOrigin.Rps.IdentificacaoRps.Serie;
            infDest.Rps.IdentificacaoRps.Tipo = infOrigin.Rps.IdentificacaoRps.Tipo;
            infDest.Rps.DataEmissao = infOrigin.Rps.DataEmissao;
            infDest.Rps.Status = 1; // Status Normal.
            infDest.Rps.RpsSubstituido = null; // Prefeitura não devolve este campo

            infDest.Competencia = infOrigin.Competencia;
            if (infOrigin.Servico != null)
            {
                infDest.Servico = new nfsetipos.tcDadosServico();
                nfse_abase.tcDadosServico servOrigin = infOrigin.Servico;
                nfsetipos.tcDadosServico servDest = infDest.Servico;

                if (servOrigin.Valores != null)
                {
                    infDest.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();

                    nfse_abase.tcValoresDeclaracaoServico valOrigin = servOrigin.Valores;
                    nfsetipos.tcValoresDeclaracaoServico valDest = servDest.Valores;

                    valDest.ValorServicos = valOrigin.ValorServicos;
                    valDest.ValorDeducoesSpecified = valOrigin.ValorDeducoesSpecified;
                    valDest.ValorDeducoes = valOrigin.ValorDeducoes;
                    valDest.ValorPisSpecified = valOrigin.ValorPisSpecified;
                    valDest.ValorPis = valOrigin.ValorPis;
                    valDest.ValorCofinsSpecified = valOrigin.ValorCofinsSpecified;
                    valDest.ValorCofins = valOrigin.ValorCofins;
                    valDest.ValorInssSpecified = valOrigin.ValorInssSpecified;
                    valDest.ValorInss = valOrigin.ValorInss;
                    valDest.ValorIrSpecified = valOrigin.ValorIrSpecified;
                    valDest.ValorIr = valOrigin.ValorIr;
                    valDest.ValorCsllSpecified = valOrigin.ValorCsllSpecified;
                    valDest.ValorCsll = valOrigin.ValorCsll;
                    valDest.OutrasRetencoesSpecified = valOrigin.OutrasRetencoesSpecified;
                    valDest.OutrasRetencoes = valOrigin.OutrasRetencoes;
                    valDest.ValorIssSpecified = valOrigin.ValorIssSpecified;
                    valDest.ValorIss = valOrigin.ValorIss;
                    valDest.AliquotaSpecified = valOrigin.AliquotaSpecified;
                    valDest.Aliquota = valOrigin.Aliquota;
                    valDest.DescontoIncondicionadoSpecified = valOrigin.DescontoIncondicionadoSpecified;
                    valDest.DescontoIncondicionado = valOrigin.DescontoIncondicionado;
                    valDest.DescontoCondicionadoSpecified = valOrigin.DescontoCondicionadoSpecified;
                    valDest.DescontoCondicionado = valOrigin.DescontoCondicionado;
                }

                servDest.IssRetido = servOrigin.IssRetido;
                servDest.ResponsavelRetencaoSpecified = servOrigin.ResponsavelRetencaoSpecified;
                servDest.ResponsavelRetencao = servOrigin.ResponsavelRetencao;
                servDest.ItemListaServico = servOrigin.ItemListaServico;
                servDest.CodigoCnaeSpecified = servOrigin.CodigoCnaeSpecified;
                servDest.CodigoCnae = servOrigin.CodigoCnae;
                // The tax code is a number on the service side and text on the integrator side,
                // the reverse of ConverteEnviarLoteRpsEnvio. So a "0105" sent earlier comes back
                // as "105".
                servDest.CodigoTributacaoMunicipio = servOrigin.CodigoTributacaoMunicipio.ToString();
                servDest.Discriminacao = servOrigin.Discriminacao;
                servDest.CodigoMunicipio = servOrigin.CodigoMunicipio;
                servDest.CodigoPais = servOrigin.CodigoPais;
                servDest.ExigibilidadeISS = servOrigin.ExigibilidadeISS;
                servDest.MunicipioIncidenciaSpecified = servOrigin.MunicipioIncidenciaSpecified;
                servDest.MunicipioIncidencia = servOrigin.MunicipioIncidencia;
                servDest.NumeroProcesso = servOrigin.NumeroProcesso;
            }

            if (infOrigin.Prestador != null)
            {
                infDest.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                infDest.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                infDest.Prestador.CpfCnpj.ItemElementName = (int)infOrigin.Prestador.CpfCnpj.ItemElementName == 0 ? (nfsetipos.ItemChoiceType)0 : (nfsetipos.ItemChoiceType)1;
                infDest.Prestador.CpfCnpj.Item = infOrigin.Prestador.CpfCnpj.Item;
                infDest.Prestador.InscricaoMunicipal = infOrigin.Prestador.InscricaoMunicipal;
            }

            if (infOrigin.Tomador != null)
            {
                infDest.Tomador = new nfsetipos.tcDadosTomador();
                // IdentificacaoTomador and its CpfCnpj are read without null checks here, so the
                // service's tomador must carry both.
                infDest.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                infDest.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                infDest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (int)infOrigin.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == 0 ? (nfsetipos.ItemChoiceType)0 : (nfsetipos.ItemChoiceType)1;
                infDest.Tomador.IdentificacaoTomador.CpfCnpj.Item = infOrigin.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                infDest.Tomador.IdentificacaoTomador.InscricaoMunicipal = infOrigin.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                infDest.Tomador.RazaoSocial = infOrigin.Tomador.RazaoSocial;
                if (infOrigin.Tomador.Endereco != null)
                {
                    infDest.Tomador.Endereco = new nfsetipos.tcEndereco();
                    infDest.Tomador.Endereco.Endereco = infOrigin.Tomador.Endereco.Endereco;
                    infDest.Tomador.Endereco.Numero = infOrigin.Tomador.Endereco.Numero;
                    infDest.Tomador.Endereco.Complemento = infOrigin.Tomador.Endereco.Complemento;
                    infDest.Tomador.Endereco.Bairro = infOrigin.Tomador.Endereco.Bairro;
                    infDest.Tomador.Endereco.CodigoMunicipioSpecified = infOrigin.Tomador.Endereco.CodigoMunicipioSpecified;
                    infDest.Tomador.Endereco.CodigoMunicipio = infOrigin.Tomador.Endereco.CodigoMunicipio;
                    infDest.Tomador.Endereco.Uf = infOrigin.Tomador.Endereco.Uf;
                    infDest.Tomador.Endereco.CodigoPaisSpecified = true;
                    // The country code is parsed as in the provider address, with the same failure
                    // on non-numeric text. Cep is turned into text with ToString.
                    infDest.Tomador.Endereco.CodigoPais = Int32.Parse(infOrigin.Tomador.Endereco.CodigoPais);
                    infDest.Tomador.Endereco.Cep = infOrigin.Tomador.Endereco.Cep.ToString();
                }
                if (infOrigin.Tomador.Contato != null)
                {
                    infDest.Tomador.Contato = new nfsetipos.tcContato();
                    infDest.Tomador.Contato.Email = infOrigin.Tomador.Contato.Email;
                    infDest.Tomador.Contato.Telefone = infOrigin.Tomador.Contato.Telefone;
                }

            }


            // ao que parece a prefeitura não preenche este campo
            infDest.Intermediario = null;
            infDest.ConstrucaoCivil = null;
            infDest.RegimeEspecialTributacaoSpecified = infOrigin.RegimeEspecialTributacaoSpecified;
            infDest.RegimeEspecialTributacao = infOrigin.RegimeEspecialTributacao;
            infDest.OptanteSimplesNacional = infOrigin.OptanteSimplesNacional;
            infDest.IncentivoFiscal = infOrigin.IncentivoFiscal;
        }

        /// <summary>
        /// Normalizes a number to digits without leading zeros. A value whose trimmed length is
        /// over 11 characters loses its first four characters before parsing: "123400000056" gives
        /// "00000056", then 56. Shorter values go straight to int.Parse, so "00045" gives 45. An
        /// empty string gives "0". Non-numeric text throws FormatException, and a value above int's
        /// range throws OverflowException.
        /// </summary>
        public string retornaNumeroNfse(string numeroNfse)
        {
            int numberInt = 0;
            if (numeroNfse.Trim().Length > 11)
                numeroNfse = Int64.Parse(numeroNfse.Substring(4)).ToString();
            if (numeroNfse != null && numeroNfse != "")
                numberInt = int.Parse(numeroNfse);
            
            return numberInt.ToString();
        }
        
    }
}
