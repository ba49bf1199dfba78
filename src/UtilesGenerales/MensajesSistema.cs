/*
 * Looks up system message texts by catalog and numeric code, falling back to a generated sentence
 * when a pair is missing. The first lookup loads the embedded XML once, keying each Mensaje by its
 * Catalogo name and code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace UtilesGenerales
{
    /// <summary>
    /// Textos de los mensajes del sistema, por catálogo y código, leídos del archivo SevenResources/MensajesSistema.xml
    /// embebido en la biblioteca.
    /// </summary>
    public static class MensajesSistema
    {
        /// <summary>
        /// Cargar runs only on the first GetDescripcion, and just once even across threads.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string>> mTextos = new Lazy<Dictionary<string, string>>(Cargar);

        public static string GetDescripcion(string pCatalogo, int pCodigo)
        {
            string vTexto;
            // For example, catalog "General" with code 100 gives the key "General/100", the same
            // form Cargar builds.
            if (mTextos.Value.TryGetValue(pCatalogo + "/" + pCodigo, out vTexto))
                return vTexto;
            return String.Format("Mensaje {0} del catálogo {1} sin descripción.", pCodigo, pCatalogo);
        }

        private static Dictionary<string, string> Cargar()
        {
            using (var vStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SevenResources.MensajesSistema.xml"))
            {
                // ToDictionary throws if a catalog repeats a code.
                return XDocument.Load(vStream).Root.Elements("Catalogo")
                    .SelectMany(c => c.Elements("Mensaje").Select(m => new { Clave = (string)c.Attribute("Nombre") + "/" + (string)m.Attribute("Codigo"), Texto = m.Value }))
                    .ToDictionary(x => x.Clave, x => x.Texto);
            }
        }
    }
}
