// Stand-in for the integrator's utility functions (the integrator is the host program that loads the
// plug-in), which can't be had: XML-DSig signing, schema validation and each company's settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Schema;

namespace Funcoes
{
    public static class AssinadorXml
    {
        /// <summary>
        /// Signs every element named tag with an enveloped signature whose reference is "#" plus the
        /// element's atributoId attribute, with the certificate in KeyInfo. The Signature goes right
        /// after the element, in its parent.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagPai, ref XmlDocument doc)
        {
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag, "*").Cast<XmlElement>().ToList())
            {
                SignedXml assinador = new SignedXml(doc);
                assinador.SigningKey = certificado.PrivateKey;
                Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId));
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinador.AddReference(referencia);
                assinador.KeyInfo = new KeyInfo();
                assinador.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinador.ComputeSignature();

                XmlNode assinatura = doc.ImportNode(assinador.GetXml(), true);
                elemento.ParentNode.InsertAfter(assinatura, elemento);
            }
        }
    }

    public static class ValidadorXml
    {
        /// <summary>
        /// Validates doc against the schema file arquivoXsd, found beside the calling assembly (the
        /// plug-in). Throws one exception that lists every error.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ValidaXML(string nameSpace, string arquivoXsd, XmlDocument doc)
        {
            string pasta = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            XmlReaderSettings configuracao = new XmlReaderSettings();
            configuracao.ValidationType = ValidationType.Schema;
            configuracao.Schemas.Add(nameSpace, Path.Combine(pasta, arquivoXsd));
            List<string> erros = new List<string>();
            configuracao.ValidationEventHandler += (s, e) => erros.Add(e.Message);
            using (XmlReader leitor = XmlReader.Create(new XmlNodeReader(doc), configuracao))
                while (leitor.Read()) { }
            if (erros.Count > 0)
                throw new XmlSchemaValidationException("XML inválido pelo esquema " + arquivoXsd + ": " + string.Join(" | ", erros));
        }
    }

    public static class FunGenericas
    {
        public const string ARQUIVO = "configurador.ini";

        /// <summary>
        /// Reads the setting chave of the company cpfCnpj from configurador.ini in the working
        /// folder: one section [cpfCnpj] per company, with lines chave=valor. Gives "" where there
        /// is no file, section or key.
        /// </summary>
        public static string BuscaComplementosConfigurador(string cpfCnpj, string chave)
        {
            if (!File.Exists(ARQUIVO))
                return "";
            string secao = null;
            foreach (string linha in File.ReadAllLines(ARQUIVO).Select(l => l.Trim()))
            {
                if (linha.StartsWith("[") && linha.EndsWith("]"))
                    secao = linha.Substring(1, linha.Length - 2).Trim();
                else if (secao == cpfCnpj && linha.Contains("=") && linha.Substring(0, linha.IndexOf('=')).Trim() == chave)
                    return linha.Substring(linha.IndexOf('=') + 1).Trim();
            }
            return "";
        }
    }
}
