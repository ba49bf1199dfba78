/*
 * Gathers the field names used in the extended-information XML under the root name held in Root,
 * so that code building or reading that XML refers to one constant per field instead of repeating
 * literals. Each name is a public const, so its value is compiled into every referencing assembly,
 * and those assemblies must be rebuilt before a changed value takes effect there.
 */
namespace SevenAuthComponente
{
    /// <summary>
    /// Contantes para FLD en el XML
    /// </summary>
    public static class ConstantesXMLPM
    {

        // Constante para el Nodo Padre del XML
        public const string Root = "InformacionAmpliada";

        /// <summary>
        /// The values are short keys that do not repeat the constant names, so look each one up
        /// here rather than inferring it from the name.
        /// </summary>
        public const string NombreEmpersa = "Empre";
        public const string DirectorioControl = "Cdir";
        public const string EstudioContable = "Estud";
        public const string EsSBS = "Sbs";
        public const string CodigosyCuentasAuxiliares = "Cont2";
        public const string Traduccion = "Tradu";
        public const string Financiero = "Finan";
        public const string Documentos = "Docum";
        public const string Demostracion = "Demo";
        public const string StockFisico = "Stockf"; 
        public const string StockValorado = "Stockv";
        public const string Facturacion = "Factu";
        public const string Cheques = "Chequ";
        public const string ActivoFijo = "Afijo";
        public const string Caja = "Caja";
        public const string ControlPresupuestal = "Cpres";
        public const string Conciliaciones = "Conc";
        public const string Produccion = "Pp";
        public const string AjustePorInflacion = "Ajinf";
        public const string ControlMes = "Ctlm";
        public const string MesTope = "Mestop";
        public const string UsuariosHabilitados = "Cuser";
        public const string MediosDePago = "MedPag";
        public const string Actualizadores = "Actualizadores";
        public const string VistasContables = "VistaCont";
        public const string VistasStock = "VistaStock";

        /// <summary>
        /// Like the names above, this value is matched case-sensitively, because XML element and
        /// attribute names are case-sensitive.
        /// </summary>
        public const string EsEnRed = "Red";




    }
}
