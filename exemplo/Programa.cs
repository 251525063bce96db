// Example host: it does the integrator's part and no more. It loads plugin_abase.dll by its file,
// creates the class through IPluginSolucao, reads one request envelope from an XML file, calls the
// operation named on the command line and prints the plug-in's answer.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace exemplo
{
    public static class Programa
    {
        /// <summary>
        /// Usage text, printed when no argument is given and appended to the message for an unknown
        /// operation.
        /// </summary>
        private const string USO = "uso: exemplo <versao|urls|enviar|enviar-sincrono|consultar-lote|consultar-rps|consultar-nfse|cancelar> [pedido.xml] [--url URL] [--certificado arquivo.pfx senha]";

        public static int Main(string[] args)
        {
            // With no arguments the program prints usage and returns 2. Exit code 1 is kept for
            // any exception and 0 for success.
            if (args.Length == 0)
            {
                Console.WriteLine(USO);
                return 2;
            }
            try
            {
                // The plug-in is looked for in the program's own folder, not in the working
                // folder.
                Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin_abase.dll"));
                // First throws when no concrete type implements IPluginSolucao, and the catch
                // below turns that into exit code 1.
                Type tipo = assembly.GetTypes().First(t => typeof(IPluginSolucao).IsAssignableFrom(t) && !t.IsAbstract);
                IPluginSolucao plugin = (IPluginSolucao)Activator.CreateInstance(tipo);

                string producao = "", homologacao = "";
                // The URLs are asked for before the switch, so every operation, versao included,
                // calls RetornaURLs first.
                plugin.RetornaURLs(ref producao, ref homologacao);
                // A flag at index 0 is not honoured, since that slot holds the operation. A flag
                // given as the last argument makes args[opcao + 1] throw and exit with 1. Without
                // --url the plug-in's homologation URL is used.
                int opcao = Array.IndexOf(args, "--url");
                string url = opcao > 0 ? args[opcao + 1] : homologacao;
                opcao = Array.IndexOf(args, "--certificado");
                // The certificate is built from a .pfx path and its password. Without the option,
                // null is handed to the plug-in.
                X509Certificate2 certificado = opcao > 0 ? new X509Certificate2(args[opcao + 1], args[opcao + 2]) : null;
                // The request file is taken only from the second argument, so it must come before
                // any option.
                string arquivo = args.Length > 1 ? args[1] : null;

                string resposta = null;
                switch (args[0])
                {
                    case "versao": plugin.Versao(ref resposta); break;
                    case "urls": resposta = "producao: " + producao + Environment.NewLine + "homologacao: " + homologacao; break;
                    case "enviar": plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, ref resposta); break;
                    // The number of tries and the interval between them are the host's choice.
                    case "enviar-sincrono": plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, 3, 5, ref resposta); break;
                    case "consultar-lote": plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(arquivo), url, certificado, ref resposta); break;
                    case "consultar-rps": plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(arquivo), url, certificado, ref resposta); break;
                    case "consultar-nfse": plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(arquivo), url, certificado, ref resposta); break;
                    case "cancelar": plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(arquivo), url, certificado, ref resposta); break;
                    // Unknown operations throw, so they share the error path and exit code 1.
                    default: throw new ArgumentException("operação desconhecida: " + args[0] + "; " + USO);
                }
                Console.WriteLine(resposta);
                return 0;
            }
            catch (Exception e)
            {
                // Joins the messages of the whole InnerException chain and flattens line breaks,
                // so the error prints on one line. An outer "A" with an inner "B" prints "Erro: A
                // B".
                string mensagem = e.Message;
                for (Exception interna = e.InnerException; interna != null; interna = interna.InnerException)
                    mensagem += " " + interna.Message;
                Console.WriteLine("Erro: " + mensagem.Replace(Environment.NewLine, " ").Replace("\n", " "));
                return 1;
            }
        }

        /// <summary>
        /// Deserializes the file as T. The root element must match T's XmlRoot name and namespace,
        /// and a null path (no second argument) makes StreamReader throw.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }
    }
}
