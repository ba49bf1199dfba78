/*
 * Gives shared string keys for the fields of a message, so every reader and writer of those fields
 * uses one spelling.
 */
namespace SevenAuthComponente.ComponenteConstantes
{
    public class CteMensajeTags
    {
        public const string IdEmpresa = "IdEmpresa";
        public const string TipoDeMensaje = "TipoDeMensaje";
        /// <summary>
        /// Some values differ from their constant names, such as "TextoMensaje" here and the full
        /// "CodigoComplementario..." spellings below, so match on the value, not the name.
        /// </summary>
        public const string TextoDeMensaje = "TextoMensaje";
        public const string FechaHora = "FechaHora";
        public const string IdUsuario = "IdUsuario";
        public const string PuestoDeTrabajo = "PuestoDeTrabajo";
        public const string Origen = "Origen";
        public const string CodigoCompPrincipal = "CodigoComplementarioPrincipal";
        public const string CodigoCompSecundario = "CodigoComplementarioSecundario";
        public const string DatosEspecificos = "DatosEspecificos";
        public const string IdProceso = "IdProceso";
        public const string IdSesion = "IdSesion";
    }
}
