/*
 * Reads values from an XML document stored encrypted for each installation, and saves new or
 * changed documents as encrypted Instalacion rows. The first two constructors fetch the encrypted
 * text for a generic company id through ComponenteParametroGlobalEmpresaUsuario, decrypt it and
 * parse it once into a cached XmlDocument. The single-string constructor leaves that cache empty,
 * so SetPM or AddXmlPM has to fill it. Every public reader goes through GetElementValue, which
 * takes the first element with a given tag anywhere in the document. Failures are rethrown as
 * PsigException with codes in the 700 range, whose text comes from Constantes.GetDescripcion.
 */
using SevenDatos;
using System;
using System.Collections.Generic;
using System.Text;
using UtilesGenerales.Excepciones;
using System.Xml;
using UtilesGenerales;
using UtilesGenerales.Encriptar;
using System.ComponentModel.DataAnnotations;
using System.Resources;
using Recursos;

namespace SevenAuthComponente
{
    /// <summary>
    /// Once the document is loaded, readers never reload it, so a document saved elsewhere is not
    /// seen until a new instance is built.
    /// </summary>
    public class XMLPM
    {
        /// <summary>
        /// Se utiliza SevenAuthEntities porque la tabla com_mestop no existe en SevenSistemaEntities
        /// </summary>
        protected SevenDatos.SevenAuthEntities mContexto;
        /// <summary>
        /// Id passed to GetPMEncriptada to find the encrypted document; the single-string
        /// constructor sets it to -1 and loads nothing.
        /// </summary>
        protected Int64 mIdEmpresaGenericaInstalacion;
        protected String mConnectionStringSistema;

        /// <summary>
        /// Parsed document shared by all readers. It stays null until GetPM, SetPM, AddXmlPM or
        /// UpdateInstalacion assigns it, and once it is set GetPM returns it without querying
        /// again.
        /// </summary>
        private XmlDocument XmlPM;

        public XMLPM(SevenDatos.SevenAuthEntities pContext, Int64 pIdEmpresaGenericaInstalacion, String pConnectionStringSistema)
        {
            mContexto = pContext;
            mIdEmpresaGenericaInstalacion = pIdEmpresaGenericaInstalacion;
            mConnectionStringSistema = pConnectionStringSistema;

            // Loads eagerly, so a missing or undecryptable document makes construction fail with
            // code 701 instead of failing on the first read.
            GetPM();
        }

        public XMLPM(String pConnectionStringSistema, Int64 pIdEmpresaGenericaInstalacion)
        {
            // Builds its own context from the same connection string that GetPM later uses.
            mContexto = SevenDatos.SevenAuthEntities.GetSevenAuthEntities(pConnectionStringSistema);
            mIdEmpresaGenericaInstalacion = pIdEmpresaGenericaInstalacion;
            mConnectionStringSistema = pConnectionStringSistema;

            GetPM();
        }

        /// <summary>
        /// Usar solo para armar la PM
        /// </summary>
        /// <param name="pConnectionString"></param>
        public XMLPM(String pConnectionString)
        {
            // -1 marks that no stored document is to be loaded, and GetPM is not called here.
            mIdEmpresaGenericaInstalacion = -1;
            mConnectionStringSistema = pConnectionString;
        }

        /// <summary>
        /// Usar solo para guardar nueva PM
        /// </summary>
        /// <param name="xml"></param>
        public void SetPM(XmlDocument xml)
        {
            // Because GetPM only loads while the cache is null, later reads use this document and
            // do not query the database.
            this.XmlPM = xml;
        }

        [Display(Name = "XMLPM_NombreEmpresa_Display", ResourceType = typeof(Entidades))]
        public String NombreEmpresa
        {
            get
            {
                try
                {
                    // Item2 is null when no Empre element exists, so this returns null instead of
                    // throwing.
                    return GetElementValue("Empre").Item2;
                }
                catch (Exception ex)
                {
                    throw new PsigException(Constantes.GetDescripcion(703), ex, 703);
                }
            }
        }
        [Display(Name = "XMLPM_CantidadSesionesActivas_Display", ResourceType = typeof(Entidades))]
        public Int32 CantidadSesionesActivas
        {
            get
            {
                try
                {
                    // A missing Cuser element gives null text, and non-numeric text fails parsing;
                    // both reach the caller as code 704 wrapping the parse error.
                    return Int32.Parse(GetElementValue("Cuser").Item2);
                }
                catch (Exception ex)
                {
                    throw new PsigException(Constantes.GetDescripcion(704), ex, 704);
                }
            }
        }

        /// <summary>
        /// Retorna los Modulos de la entidad XMLPM
        /// </summary>
        /// <returns></returns>
        public List<ModuloInstalado> GetModulosInstalados()
        {
            try
            {
                List<ModuloInstalado> lista = new List<ModuloInstalado>();
                // Keys come from a fixed list. A key whose element is absent or blank yields null
                // and is left out, so the result keeps the list's order.
                foreach (string item in this.GetClavesModulos())
                {
                    ModuloInstalado mod = this.GetModulo(item);

                    if (mod != null)
                        lista.Add(mod);
                }
                return lista;
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(705), ex, 705);
            }
        }

        public Int64 GetIdEmpresaGenericaInstalacion()
        {
            return this.mIdEmpresaGenericaInstalacion;
        }

        /// <summary>
        /// Retorna los Parametros de la entidad XMLPM
        /// </summary>
        /// <returns></returns>
        public List<ParametroPM> GetParametrosPM()
        {
            try
            {
                List<ParametroPM> lista = new List<ParametroPM>();

                // Only Cdir and Cuser are checked; Cdir is also a module key, so it can appear in
                // both results.
                foreach (string item in this.GetClavesParametros())
                {
                    ParametroPM par = this.GetParametros(item);

                    if (par != null)
                        lista.Add(par);
                }
                return lista;
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(705), ex, 705);
            }
        }

        /// <summary>
        /// Item1 tells whether the tag exists, and Item2 holds its text or null.
        /// </summary>
        public Tuple<bool, String> GetModuloString(String pConstante)
        {
            return GetElementValue(pConstante);
        }

        public List<ActusPM> GetActualizadoresPM()
        {
            // Returns an empty list when the document has no Actualizadores element.
            return GetElementValueLista("Actualizadores");
        }

        public void AddXmlPM(String pXmlPM, ComponenteInstalacion pComponenteInstalacion, ComponenteParametroGlobalEmpresaUsuario pComponenteParametroGlobalEmpresaUsuario, ComponenteParametroGlobal pComponenteParametroGlobal, String pPrograma)
        {
            try
            {
                // The cache is replaced before saving, so if a later step fails, this instance
                // still reads the new document.
                this.XmlPM = new XmlDocument();
                // With no resolver, the parser does not fetch external DTDs or entities referenced
                // by the incoming text.
                this.XmlPM.XmlResolver = null;
                this.XmlPM.LoadXml(pXmlPM);

                String NombreEmpresa;
                try
                {
                    // A missing Empre element turns the null into an ArgumentNullException, so it
                    // is reported as code 703.
                    NombreEmpresa = GetElementValue("Empre", this.XmlPM).Item2 ?? throw new ArgumentNullException("Empre");
                }
                catch (Exception ex)
                {
                    throw new PsigException(Constantes.GetDescripcion(703), ex, 703);
                }
                // The original string, not the parsed document, is what gets encrypted and stored.
                String EncriptadoPM = new CEncriptador().Encrypt(pXmlPM);
                Instalacion dato = new Instalacion() { Descripcion = NombreEmpresa, EncriptadoPM = EncriptadoPM, VersionFila = 0 };

                List<Tuple<String, Exception>> errores = new List<Tuple<string, Exception>>();
                // Validation problems are collected in errores instead of being thrown, so they
                // are checked right after the insert.
                pComponenteInstalacion.Insert(dato, errores, pPrograma, null);

                if (UtilesGral.ExistenErroresDeValidacion(errores))
                {
                    throw new PsigException(UtilesGral.GetMensajeValidacion(errores), 700);
                }
            }
            catch (Exception ex)
            {
                // This catch also wraps the 703 and 700 exceptions raised above, so callers always
                // get code 700, with the specific cause as the inner exception.
                throw new PsigException(Constantes.GetDescripcion(700), ex, 700);
            }
        }

        public void UpdateInstalacion(String pXmlPM, ComponenteInstalacion pComponenteInstalacion, ComponenteParametroGlobalEmpresaUsuario pComponenteParametroGlobalEmpresaUsuario, ComponenteParametroGlobal pComponenteParametroGlobal, String pPrograma, Int64 pIdInstalacion)
        {
            try
            {
                this.XmlPM = new XmlDocument();
                this.XmlPM.XmlResolver = null;
                this.XmlPM.LoadXml(pXmlPM);

                String NombreEmpresa;
                try
                {
                    NombreEmpresa = GetElementValue("Empre", this.XmlPM).Item2 ?? throw new ArgumentNullException("Empre");
                }
                catch (Exception ex)
                {
                    throw new PsigException(Constantes.GetDescripcion(703), ex, 703);
                }
                String EncriptadoPM = new CEncriptador().Encrypt(pXmlPM);
                // Loads the existing row for pIdInstalacion and overwrites only its description
                // and encrypted text; every other column keeps its stored value.
                var XmlPMold = pComponenteInstalacion.InstalacionGet(pIdInstalacion);
                XmlPMold.Descripcion = NombreEmpresa;
                XmlPMold.EncriptadoPM = EncriptadoPM;

                List<Tuple<String, Exception>> errores = new List<Tuple<string, Exception>>();
                pComponenteInstalacion.Detach(XmlPMold);
                pComponenteInstalacion.Update(XmlPMold, errores, "ModificarInstalacion");

                if (UtilesGral.ExistenErroresDeValidacion(errores))
                {
                    throw new PsigException(UtilesGral.GetMensajeValidacion(errores), 707);
                }
            }
            catch (Exception ex)
            {
                // As in AddXmlPM, every failure, including the 703 and 707 raised inside, reaches
                // the caller as code 707.
                throw new PsigException(Constantes.GetDescripcion(707), ex, 707);
            }
        }


        #region Metodos Privados

        /// <summary>
        /// Descifra la PM del campo EncriptadoPM de com_mestop,
        /// y luego la carga en el atributo XmlPM
        /// </summary>
        /// <returns></returns>
        private XmlDocument GetPM()
        {
            // Lazy load: the query and decryption run only while the cache is empty.
            if (this.XmlPM == null)
            {
                try
                {
                    ComponenteParametroGlobalEmpresaUsuario componenteParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(this.mConnectionStringSistema);
                    String EncriptadoPM = componenteParametroGlobalEmpresaUsuario.GetPMEncriptada(this.mIdEmpresaGenericaInstalacion);

                    if (EncriptadoPM != null)
                    {

                        this.XmlPM = new XmlDocument();
                        this.XmlPM.XmlResolver = null;
                        CEncriptador desencriptador = new CEncriptador();
                        this.XmlPM.LoadXml(desencriptador.Decrypt(EncriptadoPM));
                    }
                    else
                    {
                        // A null result becomes an exception, so it is reported as code 701 in the
                        // same way as decryption or parse failures.
                        throw new Exception();
                    }
                }
                catch (Exception ex)
                {
                    throw new PsigException(Constantes.GetDescripcion(701), ex, 701);
                }
            }
            return this.XmlPM;
        }

        /// <summary>
        /// Retorna el valor del tag pTagName si este existe, y null en caso contrario.
        /// </summary>
        /// <param name="pTagName"></param>
        /// <returns></returns>
        private Tuple<bool, String> GetElementValue(String pTagName)
        {
            try
            {
                XmlDocument XmlPM = this.GetPM();
                // Any failure, including the 701 from GetPM, is rewrapped as code 702 with the tag
                // name formatted into the message.
                return GetElementValue(pTagName, XmlPM);
            }
            catch (Exception ex)
            {
                throw new PsigException(String.Format(Constantes.GetDescripcion(702), pTagName), ex, 702);
            }
        }
        private Tuple<bool, String> GetElementValue(String pTagName, XmlDocument pXml)
        {
            try
            {
                // GetElementsByTagName searches the whole tree, so the tag may sit at any depth
                // and only the first match counts. For example, with two Cuser elements the first
                // one's InnerText is returned, which joins all text nested inside it.
                XmlNodeList lista = pXml.GetElementsByTagName(pTagName);
                if (lista.Item(0) != null)
                {
                    return new Tuple<bool, string>(true, lista.Item(0).InnerText);
                }
                return new Tuple<bool, string>(false, null);
            }
            catch (Exception ex)
            {
                throw new PsigException(String.Format(Constantes.GetDescripcion(702), pTagName), ex, 702);
            }
        }

        private List<ActusPM> GetElementValueLista(String pTagName)
        {
            try
            {
                List<ActusPM> lista = new List<ActusPM>();
                XmlNodeList xmlNodeList = this.GetPM().GetElementsByTagName(pTagName);
                if (xmlNodeList.Count > 0)
                {
                    // Each child of the first Actualizadores element must be an element with at
                    // least two children. The first child's text becomes Actus, and the second is
                    // converted to Int64 for Pasad: children with text abc and 12 give Actus abc
                    // and Pasad 12. A non-element child or a non-numeric second value ends in code
                    // 702.
                    foreach (XmlElement item in xmlNodeList.Item(0).ChildNodes)
                    {
                        ActusPM obj = new ActusPM();
                        obj.Actus = item.ChildNodes.Item(0).InnerText;
                        obj.Pasad = Convert.ToInt64(item.ChildNodes.Item(1).InnerText);
                        lista.Add(obj);
                    }
                }
                return lista;
            }
            catch (Exception ex)
            {
                throw new PsigException(String.Format(Constantes.GetDescripcion(702), pTagName), ex, 702);
            }
        }

        private String[] GetClavesModulos()
        {
            // The order of this array is the order of the GetModulosInstalados result.
            return new String[] { "Cdir", "Estud", "Sbs", "Cont2", "Tradu" , "Finan" , "Docum" , "Demo", "Stockf" , "Stockv" , "Factu" , "Chequ" , "Afijo", "Caja", "Cpres", "Conc", "Pp", "Ajinf", "Ctlm", "Mestop", "MedPag", "VistaCont", "VistaStock", "Red" };
        }

        private String[] GetClavesParametros()
        {
            return new string[] { "Cdir", "Cuser" };
        }

        /// <summary>
        /// Retorna los Parametros de una entidad XMLPM
        /// </summary>
        /// <param name="pConstante"></param>
        /// <returns></returns>
        private ParametroPM GetParametros(String pConstante)
        {
            Tuple<bool, String> atributo = GetElementValue(pConstante);
            // An absent tag and a tag whose text is empty or whitespace are treated the same way
            // and yield null.
            if (atributo.Item1 && !string.IsNullOrWhiteSpace(atributo.Item2))
            {
                ParametroPM par = new ParametroPM();
                par.Clave = pConstante;
                par.Valor = atributo.Item2;

                // The caption key is built from the tag: Cuser looks up XMLPM_ModuloCuser_Display
                // in the Entidades resources.
                ResourceManager m = new System.Resources.ResourceManager(typeof(Entidades));
                par.Caption = m.GetString("XMLPM_Modulo" + pConstante + "_Display");

                return par;
            }
            return null;
        }

        /// <summary>
        /// Retorna los Modulos de una entidad XMLPM
        /// </summary>
        /// <param name="pConstante"></param>
        /// <returns></returns>
        private ModuloInstalado GetModulo(String pConstante)
        {
            Tuple<bool, String> atributo = GetElementValue(pConstante);
            if (atributo.Item1 && !string.IsNullOrWhiteSpace(atributo.Item2))
            {

                ModuloInstalado mod = new ModuloInstalado() { Clave = pConstante };

                bool instalado;
                String valor = null;

                // Text true or false, in any case, is used directly and leaves Valor null.
                // Otherwise only Mestop and Cdir carry a value. Mestop 0000 means not installed,
                // with Valor N/A. Any other Mestop text, or any Cdir text, means installed, with
                // that text as Valor. Any other unparsable text means not installed.
                if (!bool.TryParse(atributo.Item2, out instalado))
                {
                    if (pConstante.Equals("Mestop"))
                    {
                        if (atributo.Item2.Equals("0000"))
                        {
                            instalado = false;
                            valor = "N/A";
                        }
                        else
                        {
                            instalado = true;
                            valor = atributo.Item2;
                        }
                    }
                    else
                        if (pConstante.Equals("Cdir"))
                    {
                        instalado = true;
                        valor = atributo.Item2;
                    }
                    else
                        instalado = false;
                }
                mod.Valor = valor;
                mod.Instalado = instalado;
                ResourceManager m = new System.Resources.ResourceManager(typeof(Entidades));
                mod.Caption = m.GetString("XMLPM_Modulo" + pConstante + "_Display");
                return mod;
            }
            return null;
        }
        #endregion
    }

    /// <summary>
    /// Result for one module key: Instalado comes from the tag's boolean or special-case text, and
    /// Valor is set only for non-boolean Mestop and Cdir text.
    /// </summary>
    public class ModuloInstalado
    {
        public String Caption { get; set; }
        public String Clave { get; set; }
        public bool Instalado { get; set; }
        public String Valor { get; set; }
    }

    /// <summary>
    /// One child of the Actualizadores element: Actus is its first child's text, and Pasad is its
    /// second child read as a number.
    /// </summary>
    public class ActusPM
    {
        public String Actus;
        public Int64 Pasad;
    }

    /// <summary>
    /// One parameter key with its raw text and resource caption; it is built only when the tag has
    /// non-blank text.
    /// </summary>
    public class ParametroPM
    {
        public String Caption { get; set; }
        public String Clave { get; set; }
        public String Valor { get; set; }
    }
}
